// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): one local client, by default in an offline
// room as the game runs solo. RPCs run the [PunRPC] receivers on this client for targets that include
// it; what is meant for other clients goes to StandIn.Network.Outbox (see Network.cs).
using System;
using System.Linq;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>A player in the room, known by its actor number (two Players are equal if their actors are).</summary>
    public partial class Player
    {
        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
            NickName = "Player " + actorNumber;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }

        /// <summary>Whether this is the player of this client.</summary>
        public bool IsLocal => ActorNumber == StandIn.Network.LocalActor;

        public override bool Equals(object obj) => obj is Player other && other.ActorNumber == ActorNumber;
        public override int GetHashCode() => ActorNumber;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    /// <summary>Who receives an RPC.</summary>
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public partial class PunRPC : Attribute
    {
    }

    /// <summary>Passed as the last parameter of an RPC receiver that asks for it: who sent it.</summary>
    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public Player Sender { get; }
    }

    /// <summary>The network as this client sees it; the state lives in StandIn.Network.</summary>
    public static partial class PhotonNetwork
    {
        public static bool InRoom => StandIn.Network.InRoom;
        public static bool IsMasterClient => InRoom && StandIn.Network.MasterActor == StandIn.Network.LocalActor;
        public static Player LocalPlayer => StandIn.Network.GetPlayer(StandIn.Network.LocalActor);
        public static Player MasterClient => StandIn.Network.GetPlayer(StandIn.Network.MasterActor);

        /// <summary>The players in the room, by actor number.</summary>
        public static Player[] PlayerList => StandIn.Network.Players.ToArray();

        public static Player[] PlayerListOthers => StandIn.Network.Players.Where(p => !p.IsLocal).ToArray();

        /// <summary>Creates a copy of the prefab that Resources.Load finds at prefabName, owned by this client.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            return StandIn.Network.Spawn(prefabName, prefabName, position, rotation, StandIn.Network.LocalActor);
        }

        /// <summary>
        /// The game's room instantiation of an item (master client only): a copy of the item prefab
        /// "0_Items/&lt;prefabName&gt;" (or, if none, of prefabName), owned by the room. What the
        /// bool does is not in the calls; it is accepted and not used.
        /// </summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool flag)
        {
            if (!IsMasterClient)
            {
                Debug.LogError($"PhotonNetwork.InstantiateItemRoom({prefabName}) is for the master client only.");
                return null;
            }
            return StandIn.Network.Spawn("0_Items/" + prefabName, prefabName, position, rotation, 0);
        }

        /// <summary>Destroys a networked object if this client owns it or is the master client.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null)
            {
                return;
            }
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view != null && !view.IsMine && !IsMasterClient)
            {
                Debug.LogError($"PhotonNetwork.Destroy({targetGo.name}): not the owner nor the master client.");
                return;
            }
            UnityEngine.Object.Destroy(targetGo);
        }
    }

    /// <summary>
    /// Identifies an object on the network (ViewID, fresh and unique when the view is created or
    /// copied) and its owner (OwnerActorNr; 0 for a room object, which the master client controls).
    /// </summary>
    public partial class PhotonView : MonoBehaviour
    {
        private int viewId;

        /// <summary>The owner's actor number; 0 for a room object. PhotonNetwork.Instantiate sets it to this client's.</summary>
        public int OwnerActorNr { get; set; }

        /// <summary>
        /// The view's network id. A view created or copied without an id of its own (for example
        /// one that still holds the id of the prefab it was copied from) gets a fresh one.
        /// </summary>
        public int ViewID
        {
            get
            {
                StandIn.Network.EnsureViewId(this, ref viewId);
                return viewId;
            }
            set
            {
                viewId = value;
                StandIn.Network.ClaimViewId(this, value);
            }
        }

        public bool IsRoomView => OwnerActorNr == 0;

        /// <summary>The owning player, or null for a room object or an owner not in the room.</summary>
        public Player Owner => OwnerActorNr == 0 ? null : StandIn.Network.GetPlayer(OwnerActorNr);

        /// <summary>This client's view: it owns it, or it is the master client and the view is a room object.</summary>
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == StandIn.Network.LocalActor;

        /// <summary>The live view with that id, or null.</summary>
        public static PhotonView Find(int viewID)
        {
            foreach (PhotonView view in FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (view != null && view.ViewID == viewID)
                {
                    return view;
                }
            }
            return null;
        }

        /// <summary>
        /// Calls the [PunRPC] method methodName on this view's GameObject for each receiver the target
        /// includes: this client at once (All, or MasterClient while master); other clients
        /// through StandIn.Network.Outbox.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            StandIn.Network.Send(this, methodName, target, null, parameters ?? new object[0]);
        }

        /// <summary>Calls methodName for one player: at once if it is this client's, else through the outbox.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null)
            {
                throw new ArgumentNullException(nameof(targetPlayer));
            }
            StandIn.Network.Send(this, methodName, null, targetPlayer, parameters ?? new object[0]);
        }

        private void Awake()
        {
            StandIn.Network.EnsureViewId(this, ref viewId);
        }
    }

    /// <summary>A MonoBehaviour with the PhotonView of its GameObject.</summary>
    public partial class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    /// <summary>A MonoBehaviourPun that hears room events while it is active and enabled.</summary>
    public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        /// <summary>Called when another player joins the room.</summary>
        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }
    }
}
