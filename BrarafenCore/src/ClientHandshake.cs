using System.Security.Cryptography;

namespace Brarafen.Core;

/// <summary>
/// The viewer's half of signing in. Both halves (this and the host's in HostServer) speak the same
/// exchange, each record a <see cref="SecureChannel.PlainRecord"/> on the bare transport:
/// <list type="number">
/// <item>viewer → ClientHello: protocol version, ephemeral X25519 key, 32-byte nonce, name;</item>
/// <item>host → HostHello, signed with the host's identity over <see cref="HostHello.Core"/>; or an
/// AuthResult refusal (version, locked out) with no hello;</item>
/// <item>viewer → ClientAuth: the 32-byte <see cref="SessionKeys.ClientMAC"/>, or for a trusted
/// device <see cref="TrustedDeviceList.BuildAuth"/> (MAC, device key, signature: 128 bytes);</item>
/// <item>host → AuthResult: U8 <see cref="AuthCode"/>, U8 flags (1 signed in by trust, 2 trusted
/// device refused, 4 waiting for approval: another AuthResult follows), then on Ok without flag 4
/// the 32-byte <see cref="SessionKeys.HostMAC"/>.</item>
/// </list>
/// The keys come from <see cref="SessionKeys.Derive"/> with the X25519 secret, the effective
/// password (<see cref="Totp.EffectivePassword"/>: the code rides with the password), the hello's
/// salt and the transcript <see cref="Transcript"/>. After AuthResult Ok both sides switch to a
/// <see cref="SecureChannel"/>: viewer to host under ClientToHost, host to viewer under HostToClient.
/// </summary>
public sealed class ClientHandshake
{
    public abstract record Outcome;
    public sealed record Success(HostHello Hello, SecureChannel Channel) : Outcome;
    public sealed record Failure(AuthCode? Code, string Message, bool TrustRejected = false) : Outcome;

    internal const byte SignedInByTrustFlag = 1, TrustRefusedFlag = 2, AwaitingApprovalFlag = 4;

    /// <summary>Asked once the host's identity is known; answering false ends the attempt.</summary>
    public Action<HostHello, Action<bool>>? VerifyHost;
    /// <summary>Asked for the six-digit code when the host requires one; null cancels.</summary>
    public Action<HostHello, Action<string?>>? RequestCode;
    public Ed25519Key? DeviceKey;
    /// <summary>The identity key of the host that trusts <see cref="DeviceKey"/>, if any.</summary>
    public byte[]? TrustedBy;
    public Action? OnAwaitingApproval;
    public bool SignedInByTrust { get; private set; }
    public bool HeardFromHost { get; private set; }

    readonly ITransport _transport;
    readonly SerialQueue _queue;
    readonly string _password;
    readonly string _clientName;
    readonly X25519Key _ephemeral = new();
    byte[] _clientHello = [];
    HostHello? _hello;
    SessionKeys? _keys;
    bool _triedTrust, _done;
    Action<Outcome>? _finish;

    public ClientHandshake(ITransport transport, SerialQueue queue, string password, string clientName)
    {
        _transport = transport; _queue = queue; _password = password; _clientName = clientName;
    }

    /// <summary>The bytes both sides bind the keys to: both hellos exactly as they were sent.</summary>
    internal static byte[] Transcript(byte[] clientHello, byte[] hostHello) =>
        SHA256.HashData(new ByteWriter(clientHello.Length + hostHello.Length + 32)
            .String("skylight-handshake-v1").Bytes(clientHello).Bytes(hostHello).ToArray());

    /// <summary>Runs on the queue; <paramref name="finish"/> is called there exactly once.</summary>
    public void Begin(Action<Outcome> finish)
    {
        _finish = finish;
        _transport.OnReceive = Receive;
        _clientHello = new ClientHello(Skylight.ProtocolVersion, _ephemeral.PublicKey, Rand.Bytes(32), _clientName).Encode();
        _transport.Send(SecureChannel.PlainRecord(MsgType.ClientHello, _clientHello));
    }

    void Receive(byte[] data)
    {
        if (_done) return;
        HeardFromHost = true;
        try
        {
            switch (SecureChannel.SplitRecord(data))
            {
                case (MsgType.HostHello, var body) when _hello is null: ReceiveHello(body); break;
                case (MsgType.AuthResult, var body): ReceiveResult(body); break;
                default: Finish(new Failure(null, "The remote computer answered with something unexpected.")); break;
            }
        }
        catch (WireException) { Finish(new Failure(null, "The remote computer sent a malformed reply.")); }
    }

    void ReceiveHello(byte[] body)
    {
        var hello = HostHello.Decode(body);
        if (!Ed25519Key.Verify(hello.IdentityKey, hello.Core(), hello.Signature))
        {
            Finish(new Failure(null, CryptoException.BadSignature));
            return;
        }
        if (hello.Version != Skylight.ProtocolVersion)
        {
            Finish(new Failure(AuthCode.VersionMismatch, AuthCode.VersionMismatch.Message()));
            return;
        }
        _hello = hello;
        var transcript = Transcript(_clientHello, body);
        var shared = _ephemeral.SharedSecret(hello.EphemeralKey);
        (VerifyHost ?? ((_, decide) => decide(true)))(hello, ok => _queue.Async(() =>
        {
            if (_done) return;
            if (!ok) { Finish(new Failure(null, "The connection was cancelled.")); return; }
            // A device this host trusts proves its key instead of typing the code.
            if (hello.TrustedDevices && DeviceKey is not null && TrustedBy is not null && TrustedBy.AsSpan().SequenceEqual(hello.IdentityKey))
            {
                _triedTrust = true;
                SendAuth(shared, transcript, null);
            }
            else if (hello.RequiresCode)
                (RequestCode ?? ((_, answer) => answer(null)))(hello, code => _queue.Async(() =>
                {
                    if (_done) return;
                    if (code is null) Finish(new Failure(null, "A verification code is needed to connect."));
                    else SendAuth(shared, transcript, code);
                }));
            else SendAuth(shared, transcript, null);
        }));
    }

    void SendAuth(byte[] shared, byte[] transcript, string? code)
    {
        _keys = SessionKeys.Derive(shared, Totp.EffectivePassword(_password, code), _hello!.Salt, transcript);
        var mac = _keys.ClientMAC();
        var auth = _triedTrust ? TrustedDeviceList.BuildAuth(DeviceKey!, transcript, mac) : mac;
        _transport.Send(SecureChannel.PlainRecord(MsgType.ClientAuth, auth));
    }

    void ReceiveResult(byte[] body)
    {
        var r = new ByteReader(body);
        var code = (AuthCode)r.U8();
        byte flags = r.U8();
        if (code != AuthCode.Ok)
        {
            bool trustRejected = (flags & TrustRefusedFlag) != 0;
            string message = code == AuthCode.BadPassword && _hello is { RequiresCode: true } && !trustRejected
                ? Totp.BadCodeMessage
                : trustRejected ? "This device is no longer trusted by the remote computer. Enter the verification code." : code.Message();
            Finish(new Failure(code, message, trustRejected));
            return;
        }
        if ((flags & AwaitingApprovalFlag) != 0) { OnAwaitingApproval?.Invoke(); return; }
        if (_keys is null || !Fingerprints.ConstantTimeEqual(r.Raw(32), _keys.HostMAC()))
        {
            Finish(new Failure(null, CryptoException.BadConfirmation));
            return;
        }
        SignedInByTrust = (flags & SignedInByTrustFlag) != 0;
        Finish(new Success(_hello!, new SecureChannel(_transport, _queue, _keys.ClientToHost, _keys.HostToClient)));
    }

    void Finish(Outcome outcome)
    {
        if (_done) return;
        _done = true;
        // A failed attempt is reported with its own message, not the close that follows it.
        if (outcome is Failure) { _transport.OnReceive = null; _transport.OnClose = null; }
        _finish?.Invoke(outcome);
    }
}
