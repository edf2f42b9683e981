/*
 * Stand-in for the oleaut32.dll functions Mono calls when it marshals an object as a VARIANT to
 * a COM method (ICodecAPI.SetValue's `ref object`): the values passed are numbers and booleans,
 * which own no memory, so clearing a VARIANT only resets its type. Built with gcc into the
 * program's folder as liboleaut32.so.
 */
#include <stdint.h>
#include <string.h>

typedef struct { uint16_t vt; uint16_t reserved[3]; uint64_t value[2]; } VARIANT;

void VariantInit(VARIANT *v) { memset(v, 0, sizeof *v); }

int32_t VariantClear(VARIANT *v)
{
    if (v) v->vt = 0; /* VT_EMPTY */
    return 0;
}
