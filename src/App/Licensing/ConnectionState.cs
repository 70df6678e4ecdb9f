/*
 * Names connection states from disconnected through connecting, connected and reconnecting to
 * faulted.
 */
namespace App.Licensing
{
    internal enum ConnectionState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Reconnecting = 3,
        Faulted = 4,
    }
}
