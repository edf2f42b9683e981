/*
 * Stand-in for ole32.dll's CoCreateInstance, which Mono calls to create a COM class by its CLSID
 * (Activator.CreateInstance on Type.GetTypeFromCLSID). There is no COM on this machine: the
 * object made here is a bare IUnknown that remembers its CLSID. The managed Media Foundation
 * stand-in (stubs/Vortice) reads the CLSID back when code wraps the pointer, and supplies the
 * transform that CLSID names; it also gives its own objects one of these as their native
 * pointer. An object the managed side gives a SetValue callback also answers for ICodecAPI,
 * whose SetValue is handed to that callback (the encoder's keyframe and bitrate settings).
 * Built with gcc into the program's folder as libole32.so.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint8_t bytes[16]; } GUID;
typedef struct Unknown Unknown;
typedef int32_t (*SetValueCallback)(Unknown *object, const GUID *api, void *variant);

typedef struct {
    int32_t (*QueryInterface)(Unknown *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(Unknown *self);
    uint32_t (*Release)(Unknown *self);
} UnknownVtbl;

/* ICodecAPI's vtable: IUnknown's three, then IsSupported ... SetValue in strmif.h order. */
typedef struct {
    int32_t (*QueryInterface)(void *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(void *self);
    uint32_t (*Release)(void *self);
    int32_t (*Unsupported[6])(void);
    int32_t (*SetValue)(void *self, const GUID *api, void *variant);
} CodecVtbl;

/* Layout read by the managed side: vtable pointer, reference count, then the CLSID at offset 16. */
struct Unknown {
    const UnknownVtbl *vtbl;
    int32_t refs;
    int32_t reserved;
    GUID clsid;
    const CodecVtbl *codec;         /* the ICodecAPI interface pointer is &codec */
    SetValueCallback setValue;
};

static Unknown *FromCodec(void *codec) { return (Unknown *)((char *)codec - offsetof(Unknown, codec)); }

static uint32_t AddRef(Unknown *self) { return (uint32_t)__atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Unknown *self)
{
    int32_t left = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) free(self);
    return (uint32_t)left;
}

/* IUnknown and IMFTransform are this one object (the managed side does the work); nothing else
 * is offered, so a caller probing for another interface (ICodecAPI, say) is told so. */
static const uint8_t IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
static const uint8_t IID_IMFTransform[16] = { 0x21, 0xC1, 0x94, 0xBF, 0x05, 0x5B, 0x6F, 0x4E, 0x80, 0x00, 0xBA, 0x59, 0x89, 0x61, 0x41, 0x4D };
static const uint8_t IID_ICodecAPI[16] = { 0xC7, 0xB4, 0x1D, 0x90, 0xCE, 0x31, 0xA2, 0x41, 0x85, 0xDC, 0x8F, 0xA0, 0xBF, 0x41, 0xB8, 0xDA };

static int32_t QueryInterface(Unknown *self, const GUID *iid, void **out)
{
    if (!out) return (int32_t)0x80004003; /* E_POINTER */
    if (self->setValue && memcmp(iid, IID_ICodecAPI, 16) == 0) {
        AddRef(self);
        *out = &self->codec;
        return 0;
    }
    if (memcmp(iid, IID_IUnknown, 16) != 0 && memcmp(iid, IID_IMFTransform, 16) != 0) {
        *out = NULL;
        return (int32_t)0x80004002; /* E_NOINTERFACE */
    }
    AddRef(self);
    *out = self;
    return 0;
}

static const UnknownVtbl vtbl = { QueryInterface, AddRef, Release };

static int32_t CodecQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(FromCodec(self), iid, out); }
static uint32_t CodecAddRef(void *self) { return AddRef(FromCodec(self)); }
static uint32_t CodecRelease(void *self) { return Release(FromCodec(self)); }
static int32_t NotImplemented(void) { return (int32_t)0x80004001; /* E_NOTIMPL */ }
static int32_t CodecSetValue(void *self, const GUID *api, void *variant)
{
    Unknown *o = FromCodec(self);
    return o->setValue(o, api, variant);
}

static const CodecVtbl codecVtbl = {
    CodecQueryInterface, CodecAddRef, CodecRelease,
    { NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented },
    CodecSetValue,
};

/* The managed side gives an object its ICodecAPI by passing the SetValue callback. */
void StandInSetCodecApi(Unknown *o, SetValueCallback callback)
{
    o->setValue = callback;
}

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (!out) return (int32_t)0x80004003;
    if (outer) return (int32_t)0x80040110; /* CLASS_E_NOAGGREGATION */
    Unknown *o = calloc(1, sizeof(Unknown));
    if (!o) return (int32_t)0x8007000E; /* E_OUTOFMEMORY */
    o->vtbl = &vtbl;
    o->codec = &codecVtbl;
    o->refs = 1;
    o->clsid = *clsid;
    *out = o;
    return 0;
}
