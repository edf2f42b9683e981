using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Brarafen.Core;

/// <summary>
/// Receiver side of the media plane: packets in, frames out. It repairs losses from
/// parity and requests retransmissions (NACKs).
/// Pull-based and clock-free: <see cref="Receive"/> delivers frames synchronously,
/// <see cref="Tick"/> is driven by the caller on a timer.
///
/// Media packet body: frame(u32) size(u32) index(u16) count(u16) parityCount(u16)
/// flags(u8: bit0 keyframe · bit1 recovery) + payload.
/// </summary>
public sealed class FrameAssembler
{
    /// <summary>uint32 comparison: is <paramref name="a"/> newer than <paramref name="b"/>? (serial arithmetic, wraps.)</summary>
    private static bool After(uint a, uint b) => unchecked((int)(a - b)) > 0;

    public uint? Next { get; private set; }
    Dictionary<uint, Assembly> _frames = new();

    public Action<uint, byte[]>? OnFrame;    // delivered in order
    public bool WaitingForKeyframe { get; private set; } = true;
    // Armed once a frame has been delivered; cleared on reset. While armed, a recovery
    // frame counts as a restart point.
    public bool CanRecover { get; private set; } = false;
    public int RecoveredByParity { get; private set; } = 0;
    public int Abandoned { get; private set; } = 0;

    public void Reset()
    {
        _frames.Clear();
        _gaps.Clear();
        Next = null;
        _newest = null;
        _stallSince = null;
        WaitingForKeyframe = true;
        CanRecover = false;
    }

    /// <summary>
    /// Moves the frontier past frame <paramref name="n"/>: forgets all receiver state and
    /// resumes play-out at the frame after it, without waiting for a keyframe.
    /// Ignored when the frontier is already past <paramref name="n"/>.
    /// </summary>
    public void Skip(uint n)
    {
        // Skipping to the current frontier itself still resets, since a frame is not After itself.
        if (Next is { } cur && After(cur, n)) return;   // already past it
        Reset();
        Next = n + 1;
        WaitingForKeyframe = false;
    }

    /// <summary>A frame can restart play-out if it's a keyframe, or - once frames have been
    /// delivered - a recovery frame.</summary>
    bool RestartPoint(Assembly a) => a.Keyframe || (a.Recovery && CanRecover);

    public void Receive(MediaKind kind, byte[] body, ulong now)
    {
        // Anything shorter than the 15-byte header is ignored.
        if (body.Length < 15) return;
        uint frame = BinaryPrimitives.ReadUInt32BigEndian(body);
        uint size = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(4));
        ushort index = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(8));
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(10));
        ushort parityCount = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(12));
        byte flags = body[14];

        // Each packet holds at most 1100 payload bytes, so size must fit in count packets. For
        // example, size 2500 needs count of at least 3.
        if (count == 0 || parityCount > count || size > count * 1100u || count > 65000) return;
        // Discard anything below the frontier.
        if (Next is { } nn && !After(frame, nn) && frame != nn) return;

        byte[] payload = body[15..];
        if (_newest is not { } nw || After(frame, nw)) { _newest = frame; _newestAt = now; }   // for gap detection
        // Any packet of a frame ends its whole-frame gap tracking, and per-packet NACKs take over.
        _gaps.Remove(frame);

        // The recovery flag holds only when the keyframe bit is clear.
        if (!_frames.TryGetValue(frame, out var a))
            _frames[frame] = a = new Assembly { FrameSize = (int)size, Data = new byte[count][], Parity = new byte[parityCount][],
                                                Keyframe = (flags & 1) != 0, Recovery = (flags & 3) == 2, LastAt = now };
        // A packet whose header disagrees with the frame's first packet is dropped, as is any
        // packet arriving after the frame completed.
        if (a.Complete != null || a.Data.Length != count || a.Parity.Length != parityCount || a.FrameSize != (int)size) return;
        if (a.Arrivals == 0) a.FirstAt = now;
        else a.TrainBytes += body.Length + 13 + 16;
        a.Arrivals++;
        a.LastAt = now;
        if (kind == MediaKind.Video)
        {
            // Have counts data packets only. Parity never makes a frame complete except through
            // Recover.
            if (index >= a.Data.Length || a.Data[index] != null) return;      // out-of-range / duplicate
            a.Data[index] = payload; a.Have++;
        }
        else
        {
            if (index >= a.Parity.Length || a.Parity[index] != null) return;  // bad parity index
            a.Parity[index] = payload;
        }

        Recover(a);

        if (a.Have == a.Data.Length)
        {
            var frameData = new byte[a.FrameSize];
            int off = 0;
            foreach (var d in a.Data) { int c = Math.Min(d.Length, a.FrameSize - off); if (c <= 0) break; Buffer.BlockCopy(d, 0, frameData, off, c); off += c; }
            a.Complete = frameData;
            // Later packets for this frame stop at the Complete check, so the emptied arrays are
            // never indexed.
            a.Data = Array.Empty<byte[]>()!; a.Parity = Array.Empty<byte[]>()!;   // release the packet bytes
            OnComplete?.Invoke(frame);
            // now > FirstAt keeps the division nonzero. For example, 60,000 bytes over 300,000 µs
            // is reported as 1.6e6 bits per second.
            if (a.Nacks == 0 && a.Arrivals >= 16 && now > a.FirstAt && now - a.FirstAt >= 300)
                OnDispersion?.Invoke(a.TrainBytes * 8e6 / (now - a.FirstAt));
        }
        Drain();
    }

    public Action<uint>? OnComplete;     // frame fully assembled (possibly by parity recovery) - ack it
    /// <summary>
    /// Receive train dispersion: whenever a frame assembles without any NACK and with enough
    /// packets over a long enough span, its arrival rate (bits per second) is reported.
    /// </summary>
    public Action<double>? OnDispersion;

    /// <summary>XOR parity recovery: for each parity packet, if exactly one member is missing, rebuild it.</summary>
    void Recover(Assembly a)
    {
        int G = a.Parity.Length;
        if (G == 0 || a.Have >= a.Data.Length) return;
        const int maxPayload = 1100;
        for (int j = 0; j < G; j++)
        {
            var par = a.Parity[j];
            if (par == null) continue;
            int miss = -1, cnt = 0;
            // Parity packet j covers data positions j, j+G, j+2G and so on. For example, with G=2
            // and 5 data packets, parity 0 covers 0, 2, 4 and parity 1 covers 1, 3. Only a group
            // missing exactly one member can be rebuilt.
            for (int pos = j; pos < a.Data.Length; pos += G) if (a.Data[pos] == null) { miss = pos; cnt++; }
            if (cnt != 1) continue;
            // Shorter members are XORed in as if zero-padded, so the buffer starts at full payload
            // size and grows if any member is longer.
            var rec = new byte[Math.Max(par.Length, maxPayload)];
            Buffer.BlockCopy(par, 0, rec, 0, par.Length);
            for (int pos = j; pos < a.Data.Length; pos += G)
            {
                if (pos == miss) continue;
                var m = a.Data[pos];
                if (m == null) continue;
                if (m.Length > rec.Length) Array.Resize(ref rec, m.Length);
                for (int k = 0; k < m.Length; k++) rec[k] ^= m[k];
            }
            // Every data packet but the last carries exactly 1100 bytes, so a rebuilt last packet
            // is the remainder. For example, FrameSize 2500 with 3 packets gives 2500 - 2*1100 =
            // 300 bytes.
            int len = miss == a.Data.Length - 1 ? a.FrameSize - miss * maxPayload : maxPayload;
            if (len <= 0 || len > rec.Length) continue;
            a.Data[miss] = rec[..len];
            a.Have++;
            RecoveredByParity++;
        }
    }

    // Contiguous play-out from the frontier. An incomplete frame just parks until parity or a
    // retransmission completes it.
    void Drain()
    {
        if (WaitingForKeyframe)
        {
            // Wait for a complete restart point - a keyframe, or (when armed) a recovery frame -
            // and jump to the newest one, dropping everything before it.
            uint? st = null;
            // This keeps the newest complete restart point under wraparound ordering.
            foreach (var (f, fa) in _frames) if (RestartPoint(fa) && fa.Complete != null) st = st is { } cur && !After(f, cur) ? cur : f;
            if (st is not { } start) return;
            WaitingForKeyframe = false; Next = start;
            foreach (var f in _frames.Keys.ToList()) if (After(start, f)) _frames.Remove(f);
            // Gap entries at or below the new frontier would never be cleared by an arrival.
            _gaps = _gaps.Where(g => After(g.Key, start)).ToDictionary(g => g.Key, g => g.Value);
        }
        while (Next is { } next)
        {
            // The frontier parks on the first missing or incomplete frame. Nothing later is
            // delivered out of order.
            if (!_frames.TryGetValue(next, out var f) || f.Complete == null) break;

            _frames.Remove(next);
            Next = next + 1;
            _stallSince = null;
            // Once anything has played, a recovery frame is enough to restart.
            CanRecover = true;
            OnFrame?.Invoke(next, f.Complete);
        }
    }
    /// <param name="Frame">Frame requested</param>
    /// <param name="Indices">Missing packet indices, or null = all</param>
    public readonly record struct Nack(uint Frame, ushort[]? Indices);
    Dictionary<uint, (int Attempts, ulong SentAt)> _gaps = new();
    sealed class Assembly
    {
        public int FrameSize; public int Have;
        public bool Keyframe, Recovery;
        /// <summary>Receipt time in μs of this frame's most recent packet.</summary>
        public ulong LastAt;
        /// <summary>Receipt time in μs of the frame's FIRST packet (dispersion window start).</summary>
        public ulong FirstAt;
        public int Arrivals;
        public long TrainBytes;
        public int Nacks; public ulong LastNack;     // NACK retries sent / last sent (µs)
        public byte[][] Data = Array.Empty<byte[]>(), Parity = Array.Empty<byte[]>();
        public byte[]? Complete;
    }

    /// <summary>
    /// Consumer progress. Returns NACKs to send, and whether a full keyframe refresh is needed.
    /// Priorities: (1) retransmit  (2) abandon a frontier stalled too long  (3) last resort: keyframe.
    /// </summary>
    public (List<Nack> Nacks, bool NeedKeyframe) Tick(ulong now, double rtt)
    {
        var rq = new List<Nack>();
        // rtt is in seconds, floored at 5 ms. For example, rtt 0.05 gives patience 50,000 µs,
        // reorder 62,500 µs and patience2 190,000 µs.
        ulong patience = (ulong)(Math.Max(0.005, rtt) * 1e6);
        // Retransmit cool-down: a known-missing packet is re-requested at most ~once per
        // RTT (+25% slack) instead of every tick.
        ulong reorder = Math.Max(patience + patience / 4, 12_000UL);
        // How long the frontier may stay stalled before it is abandoned.
        ulong patience2 = Math.Min(Math.Max(patience * 3 + 40_000UL, 90_000UL), 400_000UL);
        bool stall = false;
        if (Next is { } next && _newest is { } nw)
        {
            // A newer frame beyond the frontier means the frontier is holding play-out back.
            if (After(nw, next))
                stall = true;
            // Wedged-frontier detection: the frontier frame is incomplete and has received
            // nothing for a while.
            else if (_frames.TryGetValue(next, out var oldest) && oldest.Complete == null)
                stall = now - oldest.LastAt > 6_000;
        }
        if (!stall) _stallSince = null;

        if (stall && Next is { } sNext && _newest is { } sNw) NackGaps(sNext, sNw, now, reorder, rq);
        MissingParts(now, reorder, rq);

        // Stalled past patience: give up on the frontier and wait for a restart point.
        if (!WaitingForKeyframe && _stallSince is { } since && now - since > patience2)
        {
            Abandoned++;
            WaitingForKeyframe = true;
            _stallSince = null;
            // Non-restart frames are useless once waiting for a restart point, so only restart
            // points survive.
            _frames = _frames.Where(kv => RestartPoint(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
            _gaps.Clear();
            Drain();
        }

        // Keyframe request only as LAST RESORT: waiting for a restart point and none is
        // still arriving.
        bool recoverable = _frames.Values.Any(v => RestartPoint(v) && v.Complete == null && now - v.LastAt < patience2);

        bool needKeyframe = false;
        // Requests need something to have been received first, and are spaced at least
        // max(3×patience, 300 ms) apart.
        if (WaitingForKeyframe && !recoverable && (Next != null || _newest != null)
            && now - _lastKeyframeRequest > Math.Max(patience * 3, 300_000UL))
        { _lastKeyframeRequest = now; needKeyframe = true; }
        // Keeps the map bounded by dropping frames more than 300 behind the newest. The
        // subtraction wraps like the serial comparison.
        if (_frames.Count > 300 && _newest is { } nw2)
            _frames = _frames.Where(kv => !After(nw2 - 300, kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        return (rq, needKeyframe);
    }

    // Find frames below the newest one that we have nothing of at all, and ask for them.
    void NackGaps(uint next, uint nw, ulong now, ulong reorder, List<Nack> rq)
    {
        _stallSince ??= now;
        uint k = next;
        // At most 64 frames are scanned per tick, bounding the NACK burst after a long outage.
        for (int scanned = 0; After(nw, k) && scanned < 64; k++, scanned++) {
            if (_frames.ContainsKey(k)) continue;
            var g = _gaps.TryGetValue(k, out var gv) ? gv : (Attempts: 0, SentAt: 0UL);
            // !After(nw, k+1) holds only for the frame just before the newest. It gets 3 ms after
            // the newest arrival to show up reordered before being NACKed.
            if (now - _newestAt <= 3_000 && !After(nw, k + 1)) continue;   // grace only applies to the youngest gap
            if (g.Attempts >= 3) continue;
            if (g.SentAt != 0 && now - g.SentAt < reorder) continue;
            // Null indices ask for the whole frame, since nothing of it has arrived.
            rq.Add(new Nack { Frame = k, Indices = null });
            _gaps[k] = (g.Attempts + 1, now);
        }
    }
    // Ask for the missing pieces of frames we're holding.
    void MissingParts(ulong now, ulong reorder, List<Nack> rq)
    {
        foreach (var (f, a) in _frames)
        {
            if (a.Complete != null) continue;
            if (WaitingForKeyframe && !RestartPoint(a)) continue;   // don't ask to re-deliver frames we're going to discard
            if (Next is { } nx && After(nx, f)) continue;
            bool behind = _newest is { } nw && After(nw, f);
            // A frame at the newest edge may still be receiving, so it is asked about only after 6
            // ms of silence.
            if (!behind && now - a.LastAt <= 6_000) continue;
            // Per-frame retransmit cool-down + finite retries.
            if (a.Nacks >= 4) continue;
            if (a.LastNack != 0 && now - a.LastNack < reorder) continue;
            const int max = 500;
            var idx = new List<ushort>();
            // At most 500 indices per NACK, which stays below the 0xFFFF whole-frame marker.
            for (int i = 0; i < a.Data.Length; i++) if (a.Data[i] == null) { idx.Add((ushort)i); if (idx.Count == max) break; }
            if (idx.Count == 0) continue;
            rq.Add(new Nack { Frame = f, Indices = idx.ToArray() });
            a.Nacks++;
            a.LastNack = now;
        }
    }
    ulong _lastKeyframeRequest;

    ulong? _stallSince;

    ulong _newestAt;  // µs - when we last received a packet of the newest frame

    /// <summary>Highest frame id seen.</summary>
    uint? _newest;
}

/// <summary>Receiver → sender media feedback.</summary>
public sealed class MediaFeedback
{
    public List<uint> Acks = new();
    public List<FrameAssembler.Nack> Nacks = new();
    public bool Keyframe;
    // Receiver wire stats over the report interval.
    public (uint Bytes, uint Count)? Stats;
    // Receiver's own delivery window over the interval: its duration and the bytes delivered.
    public (uint MicroSeconds, uint Bytes)? Delivery;
    public uint? BurstKbps;
    /// <summary>Sent alongside a keyframe request when the receiver can restart from a recovery frame.</summary>
    public bool Recoverable;
    public bool IsEmpty => Acks.Count == 0 && Nacks.Count == 0 && !Keyframe && Stats == null && Delivery == null && BurstKbps == null;

    public byte[] Encode()
    {
        var w = new ByteWriter(64);
        foreach (var f in Acks) w.U8(1).U32(f);
        foreach (var n in Nacks)
        {
            w.U8(2).U32(n.Frame);
            // 0xFFFF marks a whole-frame request, so an index list must be shorter than that.
            if (n.Indices is { } ix) { w.U16((ushort)ix.Length); foreach (var i in ix) w.U16(i); }
            else w.U16(0xFFFF);
        }
        if (Keyframe) w.U8(3);
        if (Stats is { } stats) w.U8(4).U32(stats.Bytes).U32(stats.Count);
        if (Delivery is { } delivery) w.U8(5).U32(delivery.MicroSeconds).U32(delivery.Bytes);
        if (BurstKbps is { } rax) w.U8(6).U32(rax);
        // Recoverable is only meaningful with a keyframe request, which is also why IsEmpty
        // ignores it.
        if (Keyframe && Recoverable) w.U8(7);
        return w.ToArray();
    }

    public static MediaFeedback Decode(byte[] d)
    {
        var r = new ByteReader(d);
        var f = new MediaFeedback();
        // Fields decoded before a WireException are kept.
        try
        {
            while (r.Remaining > 0)
            {
                switch (r.U8())
                {
                    case 1: f.Acks.Add(r.U32()); break;
                    case 2:
                        var frame = r.U32(); var c = r.U16();
                        if (c == 0xFFFF) f.Nacks.Add(new() { Frame = frame });
                        else { var ix = new ushort[c]; for (int i = 0; i < c; i++) ix[i] = r.U16(); f.Nacks.Add(new() { Frame = frame, Indices = ix }); }
                        break;
                    case 3: f.Keyframe = true; break;
                    case 4: f.Stats = (r.U32(), r.U32()); break;
                    case 5: f.Delivery = (r.U32(), r.U32()); break;
                    case 6: f.BurstKbps = r.U32(); break;
                    case 7: f.Recoverable = true; break;
                    // An unknown tag's field length cannot be known, so decoding stops and the
                    // fields already read are kept.
                    default: return f;
                }
            }
        }
        catch (WireException) { /* drop the damaged tail */ }
        return f;
    }
}
