using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Brarafen.Core;

/// <summary>Static members newer frameworks have and net48 lacks, one block per type.</summary>
internal static class DoubleCompat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}

internal static class ArrayCompat
{
    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}

internal static class NintCompat
{
    extension(nint)
    {
        public static nint Zero => 0;
    }
}

internal static class VolatileCompat
{
    extension(Volatile)
    {
        public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));
    }
}

/// <summary>The Windows values of the TCP keepalive options; a platform that refuses them throws, and the caller keeps plain keepalive.</summary>
internal static class SocketOptionNameCompat
{
    extension(SocketOptionName)
    {
        public static SocketOptionName TcpKeepAliveTime => (SocketOptionName)3;
        public static SocketOptionName TcpKeepAliveInterval => (SocketOptionName)17;
        public static SocketOptionName TcpKeepAliveRetryCount => (SocketOptionName)16;
    }
}

internal static class DnsCompat
{
    extension(Dns)
    {
        /// <summary>net48's lookup cannot be cancelled; the token stops the wait for it instead.</summary>
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken cancel) =>
            Dns.GetHostAddressesAsync(host).WaitAsync(cancel);
    }
}

internal static class FileSystemInfoCompat
{
    /// <summary>net48 cannot read a link's target: a path that is no link resolves to null, and a link throws, so callers keep it as spelled.</summary>
    public static FileSystemInfo? ResolveLinkTarget(this FileSystemInfo info, bool returnFinalTarget) =>
        (info.Attributes & FileAttributes.ReparsePoint) == 0 ? null : throw new IOException("Links can't be resolved on this platform.");
}
