namespace Brarafen.Core;

/// The command line an update relaunches the app with: the install directory
/// and the old process id, optionally followed by a package name, its build,
/// hash and signature, plus `--background` for a quiet relaunch.
public sealed record UpdateArguments(
    string Install, int Pid, string? Zip, long Build, string? Sha256,
    string? Signature, bool Background)
{
    public const string Flag = "--finish-update";

    public static UpdateArguments? Parse(string[] args)
    {
        // The flag, a non-empty install directory and an integer pid are required.
        if (args.Length < 3 || args[0] != Flag || args[1].Length == 0
            || !int.TryParse(args[2], out var pid)) return null;
        // "--background" may appear anywhere after the pid.
        var background = args.Skip(3).Contains("--background");
        var positional = args.Skip(3).Where(a => a != "--background").ToArray();
        // No package arguments: the legacy form, with build 0.
        if (positional.Length == 0)
            return new UpdateArguments(args[1], pid, null, 0, null, null,
                background);
        // Exactly four values are needed: package, build above 0, hash and signature. For example
        // "pkg.zip 57 h s". Any other count returns null.
        return positional.Length == 4 && long.TryParse(positional[1], out var build) && build > 0
            ? new UpdateArguments(args[1], pid, positional[0], build,
                positional[2], positional[3], background)
            : null;
    }

    public bool IsLegacy => Zip is null;
}

/// One downloadable update package and its expected integrity values.
public sealed record UpdatePackage(string Url, long Length, string Sha256, string EdSignature);
