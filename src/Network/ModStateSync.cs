/*
 * Keeps the two mode flags the same on every client. The master sends its state to everyone
 * whenever it differs from what it last sent (and GameUtilsPatches sends it to each player who
 * joins); a guest applies what it receives through DontTouchTheGroundNetwork.
 */
using Photon.Pun;

namespace DontTouchTheGround.Network;

internal static class ModStateSync
{
    private static bool _sent;
    private static bool _sentEnabled;
    private static bool _sentGroundless;

    public static void Tick()
    {
        // A guest, or a client with no room or no network component yet, sends nothing; a new
        // room or a new master starts a fresh round.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || DontTouchTheGroundNetwork.Instance == null)
        {
            _sent = false;
            return;
        }

        if (_sent && _sentEnabled == ModState.Enabled && _sentGroundless == ModState.GroundlessEnabled) return;
        _sent = true;
        _sentEnabled = ModState.Enabled;
        _sentGroundless = ModState.GroundlessEnabled;
        DontTouchTheGroundNetwork.BroadcastCurrentState();
    }
}
