// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): one local client, offline room by default.
namespace Photon.Realtime
{
    public class Player { }
}
namespace Photon.Pun
{
    public static class PhotonNetwork { }
    public class PhotonView : UnityEngine.MonoBehaviour { }
}
