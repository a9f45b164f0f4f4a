// The host's part, and no more: the loader starts the plug-in with the armory mod loaded, then one short
// session plays through the mod's classes. What shows is what the plug-in logs.
using FlamethrowerReconnectFix;
using Unity.Netcode;
using UnityEngine;
using Y4NGZUpgrades.Weapons;
using Y4NGZUpgrades.Weapons.Patches;

new GameObject().AddComponent<Plugin>();

PlayerController player = new PlayerController { playerUsername = "Lucía" };
GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = player };

// First connection: the mod registers its handlers as the flamethrower wakes; a click fires, then releases.
ShotgunItem shotgun = Join(1);
Y4NGZWeaponItem item = new Y4NGZWeaponItem(shotgun);

// Reconnect: a new messaging manager, a new flamethrower, and the mod registers again.
Join(2);

// The weapon item still holds the shotgun of the first connection, now stale: read twice.
_ = item.Shotgun;
_ = item.Shotgun;

ShotgunItem Join(ulong clientId)
{
    NetworkManager.Singleton = new NetworkManager { CustomMessagingManager = new CustomMessagingManager(), LocalClientId = clientId };
    GameObject flamethrower = new GameObject();
    NetworkObject networkObject = flamethrower.AddComponent<NetworkObject>();
    networkObject.NetworkObjectId = 40 + clientId;
    networkObject.OwnerClientId = clientId;
    ShotgunItem held = flamethrower.AddComponent<ShotgunItem>();
    held.shellsLoaded = 4;
    held.playerHeldBy = player;
    flamethrower.AddComponent<FlamethrowerStreamDriver>();
    FlamethrowerPatches.ItemActivate_Prefix(held, true);
    FlamethrowerPatches.ItemActivate_Prefix(held, false);
    return held;
}
