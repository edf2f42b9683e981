namespace Brarafen.Platform;

/// <summary>Why the viewer's input would not reach this PC right now.</summary>
public static class InputDiagnosis
{
    public enum Problem { None, SecureDesktop }

    /// <summary>
    /// When Windows shows a secure desktop (the sign-in or lock screen, or an administrator prompt),
    /// the input desktop can't be opened, and input sent now goes nowhere.
    /// </summary>
    public static Problem Check()
    {
        var desktop = Native.OpenInputDesktop(0, false, 0x0100 /* DESKTOP_SWITCHDESKTOP */);
        if (desktop == IntPtr.Zero) return Problem.SecureDesktop;
        Native.CloseDesktop(desktop);
        return Problem.None;
    }

    /// <summary>What to tell the viewer; null when input works.</summary>
    public static string? Message(Problem problem) => problem switch
    {
        Problem.SecureDesktop => "Windows is showing a secure screen (sign-in, lock or an administrator prompt), which remote input can't reach until it's dismissed on this PC.",
        _ => null,
    };
}
