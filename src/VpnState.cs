/*
 * Lists the five states a VPN connection can be in, Off through Stopping.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

namespace OvpnKlient
{
    public enum VpnState { Off, Connecting, Connected, Reconnecting, Stopping }
}
