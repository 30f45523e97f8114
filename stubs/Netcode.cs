// Stand-in for Unity Netcode (Unity.Netcode, Unity.Netcode.Components), not Netcode: only the members that
// src/, the example and the tests call. No network: the host is server and client in one process, an RPC is
// a plain call, and a NetworkVariable or NetworkList is the one copy every side reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : Attribute
    {
    }

    [Serializable]
    public class NetworkVariable<T>
    {
        /// <summary>
        /// Here this is a plain property that any side may write, and no OnValueChanged is raised;
        /// in Netcode, by default only the server writes it, and each change raises OnValueChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public struct NetworkListEvent<T>
    {
    }

    public class NetworkList<T> : IEnumerable<T>
    {
        readonly List<T> items = new();
        // As on a Netcode server, raised after every change.
        public event Action<NetworkListEvent<T>> OnListChanged;

        public int Count => items.Count;
        public bool Contains(T item) => items.Contains(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(T item)
        {
            items.Add(item);
            // The event value carries nothing in this stub, unlike Netcode's NetworkListEvent,
            // which gives the change type, index and value.
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }

        public void Clear()
        {
            items.Clear();
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong lastId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton;
        public GameObject PlayerPrefab;
        public NetworkSpawnManager SpawnManager = new();
        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId => 0;

        void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsHost = IsServer = true;
            foreach (NetworkObject sceneObject in FindObjectsOfType<NetworkObject>()) sceneObject.Spawn();
            NetworkObject player = Instantiate(PlayerPrefab, null).GetComponent<NetworkObject>();
            player.OwnerClientId = LocalClientId;
            player.Spawn();
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId;
        public ulong OwnerClientId;

        public void Spawn()
        {
            NetworkSpawnManager spawnManager = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawnManager.lastId;
            spawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour behaviour in gameObject.components.OfType<NetworkBehaviour>().ToList()) behaviour.OnNetworkSpawn();
        }

        void OnDestroy()
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsHost => NetworkManager.Singleton.IsHost;
        public bool IsServer => NetworkManager.Singleton.IsServer;
        public bool IsOwner => GetComponent<NetworkObject>().OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn()
        {
        }
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}
