// Stand-in for the Mirror networking library: a dedicated server world and one world per client, joined by
// messages that the host passes between frames. Commands go to the server's copy of an object, ClientRpcs to
// every client's copy (the weaver hands each call to NetworkBehaviour.Route), SyncVars flow from the server to
// the clients with their hooks, and spawned objects, scenes and NetworkTransforms follow the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }

    public class NetworkConnection
    {
        public int connectionId { get; }
        public NetworkIdentity identity { get; internal set; }
        public NetworkConnection(int connectionId) { this.connectionId = connectionId; }
    }

    /// <summary>The server's side of a client's connection; a Command's parameter of this type gets the caller's.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        public NetworkConnectionToClient(int connectionId) : base(connectionId) { }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        [SerializeField] internal string assetId = "";
        public NetworkConnection connectionToClient { get; internal set; }
        public bool isOwned { get; internal set; }
        public bool isLocalPlayer => NetworkClient.localPlayer == this;
        internal readonly Dictionary<string, object> snapshot = new Dictionary<string, object>();
        internal Vector3 sentPosition;
        internal Quaternion sentRotation;

        void OnDestroy() => Network.Forget(this);
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        /// <summary>
        /// In this stub isServer and isClient read the process-wide NetworkServer.active and
        /// NetworkClient.active flags. Mirror answers per object, and only for an object spawned on
        /// that side, so here they are true even on an object that was never spawned.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public bool isOwned => netIdentity.isOwned;
        public NetworkConnection connectionToClient => netIdentity.connectionToClient;

        /// <summary>
        /// The weaver's prologue of every [Command] and [ClientRpc]: true when the call was sent on to the
        /// other side instead of running here.
        /// </summary>
        public static bool Route(NetworkBehaviour behaviour, string method, object[] args) => Network.Route(behaviour, method, args);
    }

    /// <summary>The owner client's position and rotation reach the server and the other clients.</summary>
    public class NetworkTransform : NetworkBehaviour { }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static readonly Dictionary<int, NetworkConnection> connections = new Dictionary<int, NetworkConnection>();

        public static void AddPlayerForConnection(NetworkConnection conn, GameObject player) => ReplacePlayerForConnection(conn, player);

        /// <summary>
        /// keepAuthority is ignored here, and the connection's earlier player is simply
        /// overwritten. Mirror uses the flag to decide whether that old player keeps the
        /// connection's authority.
        /// </summary>
        public static void ReplacePlayerForConnection(NetworkConnection conn, GameObject player, bool keepAuthority = false)
        {
            conn.identity = player.GetComponent<NetworkIdentity>();
            Network.Spawn(conn.identity, conn);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public virtual void Awake()
        {
            singleton = this;
            DontDestroyOnLoad(gameObject);
            // assetId here is the prefab's name, so two registered prefabs with the same name
            // clash on the client. Mirror derives the asset id from the prefab asset instead.
            foreach (GameObject prefab in spawnPrefabs.Append(playerPrefab)) prefab.GetComponent<NetworkIdentity>().assetId = prefab.name;
        }

        /// <summary>
        /// Starting here only sets NetworkServer.active and calls OnStartServer. No transport
        /// starts listening and no start positions are used, unlike Mirror.
        /// </summary>
        public void StartServer()
        {
            NetworkServer.active = true;
            OnStartServer();
        }

        public void StopServer()
        {
            OnStopServer();
            NetworkServer.connections.Clear();
            NetworkServer.active = false;
        }

        /// <summary>
        /// The scene change happens at once: the server loads it and sends the name with a bumped
        /// generation. There is none of Mirror's asynchronous loading or client ready handshake.
        /// </summary>
        public void ServerChangeScene(string newSceneName) => Network.ChangeScene(newSceneName);
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerConnect(NetworkConnection conn) { }

        public virtual void OnServerDisconnect(NetworkConnection conn)
        {
            foreach (NetworkIdentity identity in Network.spawned.Values.Where(i => i.connectionToClient == conn).ToList()) Destroy(identity.gameObject);
        }

        public virtual void OnServerAddPlayer(NetworkConnection conn) => NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
    }

    /// <summary>The host's side of the transport: messages hold only primitives, strings and arrays of them.</summary>
    public static class Transport
    {
        public static void StartServer(string scene)
        {
            Network.Hook();
            NetworkServer.active = true;
            Engine.LoadSceneNow(scene);
            NetworkManager.singleton.StartServer();
        }

        public static void StopServer() => NetworkManager.singleton.StopServer();

        public static void Connect(int connectionId)
        {
            Network.Hook();
            NetworkClient.active = true;
            Network.myId = connectionId;
            Network.Send(0, "connect");
        }

        /// <summary>Each message starts with the connection it goes to (0: the server).</summary>
        public static List<object[]> TakeOutbox()
        {
            List<object[]> messages = Network.outbox.ToList();
            Network.outbox.Clear();
            return messages;
        }

        public static void Deliver(int from, object[] message) => Network.inbox.Add((from, message));
    }

    static class Network
    {
        const uint FirstSpawnedId = 1000000;
        internal static int myId;
        static int generation;
        static uint nextId = FirstSpawnedId;
        static bool hooked, arriving;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly List<object[]> outbox = new List<object[]>();
        internal static readonly List<(int from, object[] message)> inbox = new List<(int, object[])>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.BeforeFrame += () =>
            {
                var messages = inbox.ToList();
                inbox.Clear();
                foreach (var (from, message) in messages) Receive(from, message);
            };
            Engine.AfterFrame += Broadcast;
            Engine.SceneLoaded += AssignSceneIds;
        }

        internal static void Send(int to, params object[] message) => outbox.Add(new object[] { to }.Concat(message).ToArray());

        static void SendAll(params object[] message)
        {
            foreach (int id in NetworkServer.connections.Keys) Send(id, message);
        }

        internal static bool Route(NetworkBehaviour behaviour, string method, object[] args)
        {
            if (arriving)
            {
                arriving = false;
                return false;
            }
            CommandAttribute command = Method(behaviour.GetType(), method, args.Length).GetCustomAttribute<CommandAttribute>();
            // When the side that would send is inactive, Route returns false and the method body
            // runs in place. That covers a Command on a dedicated server or a ClientRpc on a
            // client. Mirror instead logs an error and skips the call.
            if (command != null ? !NetworkClient.active : !NetworkServer.active) return false;
            NetworkIdentity identity = behaviour.netIdentity;
            if (identity.netId == 0 || (command != null && command.requiresAuthority && !identity.isOwned))
            {
                Debug.LogWarning(method + " called on " + behaviour.name + " that is not spawned or not owned");
                return true;
            }
            object[] message = { "call", identity.netId, Array.IndexOf(identity.GetComponents<NetworkBehaviour>(), behaviour), method, args.Select(Encode).ToArray() };
            if (command != null) Send(0, message);
            else SendAll(message);
            return true;
        }

        static MethodInfo Method(Type type, string name, int parameters)
        {
            if (!methods.TryGetValue((type, name, parameters), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters);
                }
                methods[(type, name, parameters)] = info;
            }
            return info;
        }

        static object Encode(object value) =>
            value is Vector3 v ? new[] { v.x, v.y, v.z } : value is Quaternion q ? new[] { q.x, q.y, q.z, q.w } : value;

        static object Decode(object value, Type type) =>
            !(value is float[] f) ? value : type == typeof(Quaternion) ? new Quaternion(f[0], f[1], f[2], f[3]) : (object)new Vector3(f[0], f[1], f[2]);

        static IEnumerable<FieldInfo> SyncFields(Type type)
        {
            for (Type t = type; t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(SyncVarAttribute))) yield return f;
                }
            }
        }

        /// <summary>SyncVar values as (component index, field, value) triples: all of them, or those changed since the last call.</summary>
        static object[] Changes(NetworkIdentity identity, bool all)
        {
            List<object> changes = new List<object>();
            NetworkBehaviour[] behaviours = identity.GetComponents<NetworkBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                foreach (FieldInfo f in SyncFields(behaviours[i].GetType()))
                {
                    object value = f.GetValue(behaviours[i]);
                    string key = i + "." + f.Name;
                    if (!all)
                    {
                        if (identity.snapshot.TryGetValue(key, out object old) && Equals(old, value)) continue;
                        identity.snapshot[key] = value;
                    }
                    changes.AddRange(new[] { i, f.Name, Encode(value) });
                }
            }
            return changes.ToArray();
        }

        static void Apply(NetworkIdentity identity, object[] changes, bool hooks)
        {
            NetworkBehaviour[] behaviours = identity.GetComponents<NetworkBehaviour>();
            for (int n = 0; n < changes.Length; n += 3)
            {
                NetworkBehaviour behaviour = behaviours[(int)changes[n]];
                FieldInfo f = SyncFields(behaviour.GetType()).First(field => field.Name == (string)changes[n + 1]);
                object old = f.GetValue(behaviour), value = Decode(changes[n + 2], f.FieldType);
                f.SetValue(behaviour, value);
                string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
                if (!hooks || string.IsNullOrEmpty(hook) || Equals(old, value)) continue;
                try { Method(behaviour.GetType(), hook, 2).Invoke(behaviour, new[] { old, value }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        internal static void Spawn(NetworkIdentity identity, NetworkConnection owner)
        {
            identity.netId = nextId++;
            identity.connectionToClient = owner;
            spawned[identity.netId] = identity;
            SendAll(SpawnMessage(identity, Changes(identity, false)));
        }

        static object[] SpawnMessage(NetworkIdentity identity, object[] state) => new object[]
        {
            "spawn", identity.netId, identity.assetId, identity.connectionToClient?.connectionId ?? 0,
            identity.connectionToClient?.identity == identity, Encode(identity.transform.position), Encode(identity.transform.rotation), state
        };

        internal static void Forget(NetworkIdentity identity)
        {
            if (identity.netId == 0 || !spawned.Remove(identity.netId)) return;
            if (NetworkServer.active && identity.netId >= FirstSpawnedId) SendAll("destroy", identity.netId);
        }

        internal static void ChangeScene(string scene)
        {
            generation++;
            SendAll("scene", scene, generation);
            SceneManager.LoadScene(scene);
        }

        /// <summary>Scene objects match across worlds by their order in the scene.</summary>
        static void AssignSceneIds()
        {
            int index = 0;
            foreach (NetworkIdentity identity in Engine.objects.Where(go => !go.transform.root.gameObject.asset)
                .SelectMany(go => go.GetComponents<NetworkIdentity>()).Where(i => i.netId == 0).ToList())
            {
                // Scene objects get their ids from their order of appearance. For example, in
                // generation 2 the third one gets 2003. Mirror instead matches scene objects by a
                // sceneId baked at build time, so a different object order between worlds
                // mismatches them here.
                identity.netId = (uint)(generation * 1000 + ++index);
                spawned[identity.netId] = identity;
                if (NetworkServer.active) Changes(identity, false);
            }
        }

        static void Broadcast()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (NetworkServer.active)
                {
                    object[] changes = Changes(identity, false);
                    // Changed SyncVars go out every frame in which they differ by Equals, not at
                    // Mirror's per-component syncInterval.
                    if (changes.Length > 0) SendAll("sync", identity.netId, changes);
                }
                bool mine = NetworkServer.active ? identity.connectionToClient == null : identity.isOwned;
                Transform t = identity.transform;
                if (!mine || identity.GetComponent<NetworkTransform>() == null || (t.position == identity.sentPosition && t.rotation.Equals(identity.sentRotation))) continue;
                identity.sentPosition = t.position;
                identity.sentRotation = t.rotation;
                object[] move = { "tf", identity.netId, Encode(t.position), Encode(t.rotation) };
                if (NetworkServer.active) SendAll(move);
                else Send(0, move);
            }
        }

        static void Receive(int from, object[] m)
        {
            NetworkIdentity identity = m.Length > 1 && m[1] is uint id ? spawned.GetValueOrDefault(id) : null;
            switch ((string)m[0])
            {
                case "connect": Connect(from); break;
                case "disconnect":
                    if (NetworkServer.connections.Remove(from, out NetworkConnection conn)) NetworkManager.singleton.OnServerDisconnect(conn);
                    break;
                case "scene":
                    generation = (int)m[2];
                    Engine.LoadSceneNow((string)m[1]);
                    break;
                case "spawn": ClientSpawn(m); break;
                case "state": if (identity != null) Apply(identity, (object[])m[2], false); break;
                case "sync": if (identity != null) Apply(identity, (object[])m[2], true); break;
                case "destroy": if (identity != null) Object.Destroy(identity.gameObject); break;
                case "call": if (identity != null) Invoke(identity, m, from); break;
                case "tf":
                    if (identity == null || identity.isOwned || (NetworkServer.active && identity.connectionToClient?.connectionId != from)) break;
                    // Positions and rotations are set at once on arrival, with no snapshot
                    // buffering or interpolation as Mirror's NetworkTransform does.
                    identity.transform.position = identity.sentPosition = (Vector3)Decode(m[2], typeof(Vector3));
                    identity.transform.rotation = identity.sentRotation = (Quaternion)Decode(m[3], typeof(Quaternion));
                    foreach (int other in NetworkServer.connections.Keys.Where(c => c != from)) Send(other, m);
                    break;
            }
        }

        static void Connect(int id)
        {
            NetworkConnection conn = new NetworkConnectionToClient(id);
            NetworkServer.connections[id] = conn;
            Send(id, "scene", SceneManager.GetActiveScene().name, generation);
            foreach (NetworkIdentity identity in spawned.Values.ToList())
            {
                if (identity.netId >= FirstSpawnedId) Send(id, SpawnMessage(identity, Changes(identity, true)));
                else Send(id, "state", identity.netId, Changes(identity, true));
            }
            NetworkManager.singleton.OnServerConnect(conn);
            NetworkManager.singleton.OnServerAddPlayer(conn);
        }

        static void ClientSpawn(object[] m)
        {
            NetworkManager manager = NetworkManager.singleton;
            GameObject prefab = manager.spawnPrefabs.Append(manager.playerPrefab).FirstOrDefault(p => p.GetComponent<NetworkIdentity>().assetId == (string)m[2]);
            if (prefab == null)
            {
                Debug.LogError("No registered prefab " + m[2]);
                return;
            }
            GameObject go = Object.Instantiate(prefab, (Vector3)Decode(m[5], typeof(Vector3)), (Quaternion)Decode(m[6], typeof(Quaternion)));
            NetworkIdentity identity = go.GetComponent<NetworkIdentity>();
            identity.netId = (uint)m[1];
            identity.isOwned = (int)m[3] == myId;
            if (identity.isOwned && (bool)m[4]) NetworkClient.localPlayer = identity;
            spawned[identity.netId] = identity;
            Apply(identity, (object[])m[7], false);
        }

        static void Invoke(NetworkIdentity identity, object[] m, int from)
        {
            NetworkBehaviour behaviour = identity.GetComponents<NetworkBehaviour>()[(int)m[2]];
            object[] args = (object[])m[4];
            MethodInfo info = Method(behaviour.GetType(), (string)m[3], args.Length);
            ParameterInfo[] parameters = info.GetParameters();
            arriving = true;
            try { info.Invoke(behaviour, args.Select((a, i) => parameters[i].ParameterType == typeof(NetworkConnectionToClient)
                ? NetworkServer.connections.GetValueOrDefault(from) : Decode(a, parameters[i].ParameterType)).ToArray()); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { arriving = false; }
        }
    }
}
