namespace Brarafen.Core;

/// <summary>
/// Did every frame arrive, in order? A lost delta frame is not a pixel glitch: every delta after it
/// predicts from a reference the decoder no longer has, so the picture slides until the next keyframe.
/// Sequence numbers make that visible instead of leaving the viewer to guess. A receiver passes
/// `recovery: true` to keep one frame that arrived and merely didn't decode, so the next delta can
/// still use it as a reference and the keyframe that follows leaves no picture behind.
/// </summary>
public sealed class VideoContinuity
{
    private uint? _last;

    /// <summary>Forget the chain, for a seek or a dropped connection where the next frame starts fresh.</summary>
    public void Reset() => _last = null;

    /// <summary>
    /// True if `number` continues the chain. A keyframe always starts a chain of its own. Everything
    /// else must be exactly last+1, unless it is a recovery with a chain already running; anything
    /// else breaks the chain.
    /// </summary>
    public bool Accept(uint number, bool keyframe, bool recovery = false)
    {
        // A keyframe is always accepted. A delta is accepted when it is exactly last+1, or with
        // any number when it is a recovery and a chain exists. For example, after 7 a plain 8
        // passes and a plain 9 fails.
        if (!keyframe && !(_last is { } last && number == last + 1)
            && (!recovery || _last is null))
        {
            // Once the chain breaks, every later delta fails until a keyframe arrives, even a
            // recovery.
            Reset();
            return false;
        }

        _last = number;
        return true;
    }
}
