// Stand-in for the armory mod com.y4ngz.betterarmory, under the names the plug-in looks up at run time:
// its flamethrower driver with the static guard around the registration of its network handlers, its
// weapon item, and its Harmony prefix for a click on the shotgun. No flame is drawn and no message is sent.
using System;
using Unity.Netcode;
using UnityEngine;

namespace Y4NGZUpgrades.Weapons
{
    public class FlamethrowerStreamDriver : MonoBehaviour
    {
        private static CustomMessagingManager _registeredManager;

        private ShotgunItem _shotgun;
        private bool _localReloading = false; // set by the mod's reload, which the stand-in doesn't play

        private void Awake()
        {
            _shotgun = GetComponent<ShotgunItem>();
            RegisterNetworkHandlers();
        }

        // The guard: handlers are registered once, on the messaging manager of the connection then current.
        private static void RegisterNetworkHandlers()
        {
            if (_registeredManager != null) return;
            _registeredManager = NetworkManager.Singleton.CustomMessagingManager;
        }

        public bool IsEquippedAndAlive() => _shotgun != null && _shotgun.playerHeldBy != null;

        public bool IsLocalHolder() => IsEquippedAndAlive() && _shotgun.playerHeldBy == GameNetworkManager.Instance?.localPlayerController;

        public void SetLocalUse(bool firing)
        {
            if (firing && _localReloading) return;
            SendUse(firing);
        }

        private void SendUse(bool firing) { }
    }

    public class Y4NGZWeaponItem
    {
        private readonly ShotgunItem _shotgun;
        private readonly CustomMessagingManager _connection;

        public Y4NGZWeaponItem(ShotgunItem shotgun)
        {
            _shotgun = shotgun;
            _connection = NetworkManager.Singleton?.CustomMessagingManager;
        }

        // The reference belongs to the connection it was taken on, and is stale after a reconnect.
        public ShotgunItem Shotgun => _connection == NetworkManager.Singleton?.CustomMessagingManager
            ? _shotgun
            : throw new InvalidOperationException("Shotgun reference is stale after a reconnect.");
    }
}

namespace Y4NGZUpgrades.Weapons.Patches
{
    public static class FlamethrowerPatches
    {
        public static void ItemActivate_Prefix(ShotgunItem __instance, bool buttonDown)
        {
            __instance.GetComponent<FlamethrowerStreamDriver>()?.SetLocalUse(buttonDown);
        }
    }
}
