// Stand-in for the Photon network behind PUN (namespace StandIn, host side): the room this client is
// in, its players, copies for PhotonNetwork.Instantiate, view ids, and the RPC outbox and delivery.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StandIn
{
    /// <summary>An RPC meant for other clients: the view, the method, the target (or target player) and the arguments.</summary>
    public sealed class RpcMessage
    {
        public int ViewId { get; internal set; }
        public string Method { get; internal set; }

        /// <summary>The group target, or null when the RPC went to one player.</summary>
        public RpcTarget? Target { get; internal set; }

        /// <summary>The one player the RPC went to, or null for a group target.</summary>
        public Player TargetPlayer { get; internal set; }

        public object[] Args { get; internal set; }

        public override string ToString() =>
            $"{Method}({string.Join(", ", Args)}) on view {ViewId} to {(object)Target ?? TargetPlayer}";
    }

    /// <summary>
    /// Host side of the Photon stand-in. By default (Reset) an offline room as the game runs solo:
    /// this client is actor 1 and master, and nothing goes to the outbox. SetGuest and SetMaster put
    /// it in an online room; AddRemotePlayer brings in another player; Deliver runs an RPC as if
    /// another player had sent it.
    /// </summary>
    public static partial class Network
    {
        private static readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
        private static readonly Dictionary<int, PhotonView> viewsById = new Dictionary<int, PhotonView>();
        private static int lastViewId;

        static Network()
        {
            Reset();
        }

        /// <summary>What this client sent to other clients since the last Reset, in order.</summary>
        public static List<RpcMessage> Outbox { get; } = new List<RpcMessage>();

        internal static bool InRoom { get; private set; }
        internal static bool Offline { get; private set; }
        internal static int LocalActor { get; private set; }
        internal static int MasterActor { get; private set; }
        internal static IEnumerable<Player> Players => players.Values;

        /// <summary>An offline room with this client alone (actor 1, master); empties the outbox and view ids.</summary>
        public static void Reset()
        {
            players.Clear();
            viewsById.Clear();
            lastViewId = 0;
            Outbox.Clear();
            InRoom = true;
            Offline = true;
            LocalActor = 1;
            MasterActor = 1;
            players[LocalActor] = new Player(LocalActor);
        }

        /// <summary>Makes this client a guest in an online room whose master is another player (masterActor).</summary>
        public static void SetGuest(int masterActor = 2)
        {
            if (masterActor == LocalActor)
            {
                throw new ArgumentException("The master of a guest's room is another player.", nameof(masterActor));
            }
            Offline = false;
            if (!players.ContainsKey(masterActor))
            {
                players[masterActor] = new Player(masterActor);
            }
            MasterActor = masterActor;
        }

        /// <summary>Makes this client the master of an online room (the players already in it stay).</summary>
        public static void SetMaster()
        {
            Offline = false;
            MasterActor = LocalActor;
        }

        /// <summary>
        /// Brings another player into the room (online from then on) and calls OnPlayerEnteredRoom on
        /// every active and enabled MonoBehaviourPunCallbacks. Returns that player.
        /// </summary>
        public static Player AddRemotePlayer(int actor)
        {
            if (players.TryGetValue(actor, out Player existing))
            {
                return existing;
            }
            Offline = false;
            var player = new Player(actor);
            players[actor] = player;
            foreach (MonoBehaviourPunCallbacks callbacks in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
            {
                if (callbacks != null && callbacks.isActiveAndEnabled)
                {
                    callbacks.OnPlayerEnteredRoom(player);
                }
            }
            return player;
        }

        /// <summary>Runs an RPC on this client as if sender had sent it (PhotonMessageInfo.Sender = sender).</summary>
        public static void Deliver(int viewId, string method, Player sender, params object[] args)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view == null)
            {
                throw new ArgumentException($"No PhotonView with id {viewId}.", nameof(viewId));
            }
            Invoke(view, method, sender, args ?? new object[0]);
        }

        internal static Player GetPlayer(int actor) => players.TryGetValue(actor, out Player player) ? player : null;

        /// <summary>Gives the view a fresh id if it has none or holds one that another live view has.</summary>
        internal static void EnsureViewId(PhotonView view, ref int id)
        {
            PhotonView holder = null;
            if (id != 0 && viewsById.TryGetValue(id, out holder) && ReferenceEquals(holder, view))
            {
                return;
            }
            if (id == 0 || (holder != null && !ReferenceEquals(holder, view)))
            {
                id = NewViewId();
            }
            viewsById[id] = view;
        }

        /// <summary>The next id that no live view holds.</summary>
        private static int NewViewId()
        {
            do
            {
                lastViewId++;
            }
            while (viewsById.TryGetValue(lastViewId, out PhotonView taken) && taken != null);
            return lastViewId;
        }

        internal static void ClaimViewId(PhotonView view, int id)
        {
            viewsById[id] = view;
        }

        /// <summary>
        /// Copies the prefab that Resources.Load finds at path (or else at fallbackPath) at the
        /// position and rotation; its views get fresh ids and the owner. The copy is active, as
        /// a copy of a prefab asset is.
        /// </summary>
        internal static GameObject Spawn(string path, string fallbackPath, Vector3 position, Quaternion rotation, int ownerActor)
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>(fallbackPath);
            }
            if (prefab == null)
            {
                Debug.LogError($"PhotonNetwork: no prefab \"{path}\" to instantiate.");
                return null;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.OwnerActorNr = ownerActor;
                view.ViewID = NewViewId();
            }
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }
            return copy;
        }

        /// <summary>Sends an RPC: to the outbox for other clients, then to this client's receivers.</summary>
        internal static void Send(PhotonView view, string method, RpcTarget? target, Player targetPlayer, object[] args)
        {
            bool master = PhotonNetwork.IsMasterClient;
            bool local;
            bool remote;
            if (targetPlayer != null)
            {
                local = targetPlayer.IsLocal;
                remote = !local;
            }
            else
            {
                switch (target.Value)
                {
                    case RpcTarget.Others:
                        local = false;
                        remote = true;
                        break;
                    case RpcTarget.MasterClient:
                        local = master;
                        remote = !master;
                        break;
                    default:
                        local = true;
                        remote = true;
                        break;
                }
            }
            if (remote && !Offline)
            {
                Outbox.Add(new RpcMessage
                {
                    ViewId = view.ViewID,
                    Method = method,
                    Target = target,
                    TargetPlayer = targetPlayer,
                    Args = (object[])args.Clone(),
                });
            }
            if (local)
            {
                Invoke(view, method, GetPlayer(LocalActor), args);
            }
        }

        /// <summary>
        /// Calls the [PunRPC] method of that name whose parameters take the arguments (and, if it asks,
        /// a trailing PhotonMessageInfo) on each MonoBehaviour of the view's GameObject. A method that
        /// returns IEnumerator runs as a coroutine.
        /// </summary>
        private static void Invoke(PhotonView view, string method, Player sender, object[] args)
        {
            var info = new PhotonMessageInfo(sender);
            bool found = false;
            foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
            {
                MethodInfo receiver = FindReceiver(behaviour.GetType(), method, args, out bool wantsInfo);
                if (receiver == null)
                {
                    continue;
                }
                found = true;
                object[] callArgs = wantsInfo ? args.Concat(new object[] { info }).ToArray() : args;
                object result;
                try
                {
                    result = receiver.Invoke(behaviour, callArgs);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                if (result is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            if (!found)
            {
                Debug.LogError($"PhotonView {view.ViewID} ({view.gameObject.name}) has no [PunRPC] method \"{method}\" taking {args.Length} argument(s).");
            }
        }

        private static MethodInfo FindReceiver(Type type, string method, object[] args, out bool wantsInfo)
        {
            wantsInfo = false;
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name != method || !candidate.IsDefined(typeof(PunRPC), true))
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = candidate.GetParameters();
                    bool withInfo = parameters.Length == args.Length + 1 && parameters[args.Length].ParameterType == typeof(PhotonMessageInfo);
                    if ((parameters.Length != args.Length && !withInfo) || !ArgumentsFit(parameters, args))
                    {
                        continue;
                    }
                    wantsInfo = withInfo;
                    return candidate;
                }
            }
            return null;
        }

        private static bool ArgumentsFit(ParameterInfo[] parameters, object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                bool fits = args[i] == null
                    ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null
                    : type.IsInstanceOfType(args[i]);
                if (!fits)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
