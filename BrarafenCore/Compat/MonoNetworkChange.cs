using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Brarafen.Core;

/// <summary>
/// Mono's NetworkChange closes its netlink socket when the last NetworkAddressChanged handler is
/// removed, and later closes the same descriptor once more from a finalizer, when it may already
/// belong to another socket of this process (a live connection then ends for no reason). One
/// handler that is never removed keeps that socket open for the life of the process.
/// </summary>
internal static class MonoNetworkChange
{
    [ModuleInitializer]
    internal static void KeepOpen()
    {
        if (Type.GetType("Mono.Runtime") == null) return;
        try { NetworkChange.NetworkAddressChanged += (_, _) => { }; }
        catch { }
    }
}
