// Stand-in for Unity.Netcode, the engine's networking: the session's network manager, its messaging
// manager (a new one for each connection) and the ids and ownership of networked objects. Nothing is
// sent over a network.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }

        public CustomMessagingManager CustomMessagingManager { get; set; }

        public ulong LocalClientId { get; set; }
    }

    public class CustomMessagingManager { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton?.LocalClientId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }

        public ulong OwnerClientId { get; set; }
    }
}
