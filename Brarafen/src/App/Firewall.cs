using System.Diagnostics;
using System.Runtime.Versioning;
using Brarafen.Core;

namespace Brarafen.App;

/// <summary>
/// Windows Firewall handling for the stream port: detects inbound block
/// rules for this program and, through one elevated copy of itself,
/// replaces the program's inbound rules with scoped allow rules.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Firewall
{
    private static (DateTime At, bool Blocked) _cache;
    public const int MdnsPort = 5353;
    public const string AllowArgument = "--allow-firewall";
    public const string TailnetRange = "100.64.0.0/10";

    /// <summary>True when an enabled inbound block rule exists for this
    /// program. Cached briefly so repeat checks stay cheap.</summary>
    public static bool IsBlocked()
    {
        // A default cache has At at DateTime.MinValue, so the first call, and the first call after
        // Allow resets it, always queries the firewall.
        if ((DateTime.UtcNow - _cache.At).TotalSeconds < 5) return _cache.Blocked;
        var blocked = false;
        try
        {
            var exe = Environment.ProcessPath ?? "";
            var progType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (progType != null && exe.Length > 0)
            {
                dynamic policy = Activator.CreateInstance(progType)!;
                // In the firewall COM API, Direction 1 is inbound and Action 0 is block.
                foreach (var rule in policy.Rules)
                    if (rule.Direction == 1 && rule.Action == 0 && rule.Enabled
                        && string.Equals((string)rule.ApplicationName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        blocked = true;
                        break;
                    }
            }
        }
        catch (Exception ex) { Log.Error("Firewall: " + ex.Message); }
        // A COM failure is cached as not blocked for five seconds.
        _cache = (DateTime.UtcNow, blocked);
        return blocked;
    }

    /// <summary>
    /// Fixed rule names this app owns for the given port.
    /// </summary>
    public static IReadOnlyList<string> RuleNames(int port) =>
    [
        $"Skylight TCP {port}",
        $"Skylight UDP {port}",
        $"Skylight private network TCP {port}",
        $"Skylight private network UDP {port}",
        $"Skylight mDNS {MdnsPort}",
    ];

    /// <summary>True when an enabled inbound allow rule for this program is
    /// open on every local port (LocalPorts empty or *), or when any of our
    /// named rules is missing. Best-effort only: COM failures return
    /// false.</summary>
    public static bool NeedsScopedRules(int port)
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            var progType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (progType == null || exe.Length == 0) return false;
            dynamic policy = Activator.CreateInstance(progType)!;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var anyMatch = false;
            foreach (var rule in policy.Rules)
            {
                if (rule.Direction != 1 || !rule.Enabled) continue;
                if (!string.Equals((string)rule.ApplicationName, exe, StringComparison.OrdinalIgnoreCase)) continue;

                // Only enabled inbound rules for this path are collected, so a disabled named rule
                // counts as missing.
                names.Add((string)rule.Name);
                var localPorts = (string)rule.LocalPorts;
                // Action 1 is allow; an empty or * LocalPorts opens every port.
                if (rule.Action == 1 && (string.IsNullOrEmpty(localPorts) || localPorts == "*"))
                    anyMatch = true;
            }
            // An unscoped allow rule or an incomplete set of our named rules
            // both call for rewriting.
            return anyMatch || RuleNames(port).Any(n => !names.Contains(n));
        }
        catch (Exception ex) { Log.Error("Firewall check: " + ex.Message); return false; }
    }

    /// <summary>Raises an elevated copy of ourselves to install the rules.
    /// One UAC prompt; the elevated copy replaces this program's inbound
    /// rules, after which IsBlocked() is checked afresh.</summary>
    public static async Task<bool> Allow(int port)
    {
        try
        {
            // The runas verb needs shell execution; a declined UAC prompt throws and yields false.
            var psi = new ProcessStartInfo(Environment.ProcessPath!, $"{AllowArgument} {port}")
            {
                UseShellExecute = true, Verb = "runas",
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            // The exit code is not used; success is judged by the fresh IsBlocked check below.
            await process.WaitForExitAsync();
        }
        catch (Exception ex) { Log.Error("Firewall allow: " + ex.Message); return false; }

        _cache = default;
        return !IsBlocked();
    }

    /// <summary>Runs elevated. Deletes every inbound rule for the program
    /// path, then adds two allow rules per protocol: one on the
    /// domain/private profiles and one limited to the tailnet range on any
    /// profile, plus an mDNS rule on the domain/private profiles.</summary>
    public static bool ApplyAllowRules(int port)
    {
        if (port is < 1 or > 65535) return false;
        var exe = Environment.ProcessPath ?? "";
        // Deleting every inbound rule for this path first clears block rules and unscoped allows,
        // and keeps repeated runs from stacking duplicate rules.
        Netsh($"advfirewall firewall delete rule name=all dir=in program=\"{exe}\"");
        var ok = true;
        foreach (var proto in new[] { "TCP", "UDP" })
        {
            // The &= chain still runs every netsh call after a failure; one nonzero exit makes the
            // result false.
            ok &= Netsh($"advfirewall firewall add rule name=\"Skylight {proto} {port}\" dir=in action=allow program=\"{exe}\" " +
                $"protocol={proto} localport={port} enable=yes profile=private,domain") == 0;
            // With profile=any this rule also works on public networks, but only for remote
            // addresses in the tailnet range.
            ok &= Netsh($"advfirewall firewall add rule name=\"Skylight private network {proto} {port}\" dir=in action=allow program=\"{exe}\" " +
                $"protocol={proto} localport={port} remoteip={TailnetRange} enable=yes profile=any") == 0;
        }
        ok &= Netsh($"advfirewall firewall add rule name=\"Skylight mDNS {MdnsPort}\" dir=in action=allow program=\"{exe}\" " +
            $"protocol=UDP localport={MdnsPort} enable=yes profile=private,domain") == 0;
        return ok;
    }

    private static int Netsh(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh.exe", args)
            { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit(15000);
            // A netsh run still going after 15 seconds, or one that fails to start, counts as -1.
            return p.HasExited ? p.ExitCode : -1;
        }
        catch { return -1; }
    }
}
