namespace Brarafen.Core;

/// <summary>Where a connection is headed once the user has typed or picked it.</summary>
/// <remarks>
/// There is deliberately no "typed IP or domain" case of its own: <see cref="Direct"/> carries
/// either.
/// </remarks>
public abstract record ConnectTarget
{
    /// <summary>Reads what the user typed.</summary>
    /// <remarks>
    /// Three forms, told apart without guessing: nine digits, spaces and dashes aside, is a skylight ID;
    /// an address in brackets may carry a port after the bracket; anything else is an IPv6
    /// address if it has several colons, otherwise an IPv4 or domain with an optional port.
    /// </remarks>
    /// <param name="text">what the user typed</param>
    /// <returns>where to connect, or nothing if the text is not a valid form</returns>
    public static ConnectTarget Parse(string text)
    {
        // Digits are taken as an ID first, so they are never read as a host name.
        var trimmed = text.Trim();
        var digits = new string([.. trimmed.Where(c => !char.IsWhiteSpace(c) && c != '-')]);
        if (digits.Length == 9 && digits.All(char.IsAsciiDigit))
        {
            return new ById(digits);
        }

        if (trimmed.Length == 0 || trimmed.Contains(' '))
        {
            return null;
        }

        var host = trimmed;
        int port = Skylight.DefaultPort;
        var inBrackets = false;
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            if (close > 0)
            {
                var rest = host[(close + 1)..];
                if (rest.StartsWith(':') && ushort.TryParse(rest[1..], out var bracketed))
                {
                    port = bracketed;
                }

                host = host[1..close];
                inBrackets = true;
            }
        }

        if (!inBrackets && host.Count(c => c == ':') == 1)
        {
            var colon = host.LastIndexOf(':');
            if (!ushort.TryParse(host[(colon + 1)..], out var direct))
            {
                return null;
            }

            port = direct;
            host = host[..colon];
        }

        if (host.Length == 0)
        {
            return null;
        }

        return new Direct(host, port);
    }

    /// <summary>A session reached by its ID.</summary>
    /// <param name="Id">nine digits, told in three triples</param>
    public sealed record ById(string Id) : ConnectTarget
    {
        public override string ToString() => SkylightID.Format(Id);
    }

    /// <summary>An address typed by the user.</summary>
    /// <param name="Host">an IP address or a domain name</param>
    /// <param name="Port">the port, 47800 by default</param>
    public sealed record Direct(string Host, int Port) : ConnectTarget
    {
        /// <summary>``host`` or ``host:port``, as a user would read it back.</summary>
        public override string ToString() =>
            Port == Skylight.DefaultPort ? Host :
            $"{(Host.Contains(':') ? $"[{Host}]" : Host)}:{Port}";
    }

    /// <summary>A device on the current network.</summary>
    /// <param name="Label">the name shown for the device</param>
    public sealed record Nearby(string Host, int Port, string Label) : ConnectTarget
    {
        public override string ToString() => Label;
    }

    /// <summary>A peer on a private virtual network, with the bridge that reaches it.</summary>
    public sealed record PrivateNetwork(string Host, int Port, VpnBridgeEndpoint Bridge) : ConnectTarget
    {
        public override string ToString() => Host;
    }
}
