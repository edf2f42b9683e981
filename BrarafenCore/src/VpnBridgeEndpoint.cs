/*
 * Loopback bridge port and the token sent in each hello.
 */
namespace Brarafen.Core;

public sealed record VpnBridgeEndpoint(int Port, string Token);
