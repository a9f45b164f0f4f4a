/*
 * Each test starts its own connection through Host, because the network manager and the driver's
 * registration field are static and outlive a test. The tests check that the plug-in patches each
 * of its five targets. They check that handler registration starts again only on a new messaging
 * manager, and that a stale Shotgun read gives null with one notice. The rest read the diagnostic
 * lines it logs on a click, on a fire and on a send.
 */
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Y4NGZUpgrades.Weapons;
using Y4NGZUpgrades.Weapons.Patches;

namespace FlamethrowerReconnectFix.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartLogsLoadedAndPatchesEveryTarget()
        {
            // The start log comes from Host's static constructor, which runs once for all tests.
            Assert.Contains("FlamethrowerReconnectFix cargado. Vigilando reconexiones de red...", Host.StartLog);
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(FlamethrowerStreamDriver), "RegisterNetworkHandlers"),
                AccessTools.PropertyGetter(typeof(Y4NGZWeaponItem), "Shotgun"),
                AccessTools.Method(typeof(FlamethrowerStreamDriver), "SetLocalUse"),
                AccessTools.Method(typeof(FlamethrowerPatches), "ItemActivate_Prefix"),
                AccessTools.Method(typeof(FlamethrowerStreamDriver), "SendUse"),
            };
            // Owners lists the Harmony ids that patched a method, so each target must name the
            // plug-in's id.
            foreach (MethodBase target in targets)
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
        }

        [Fact]
        public void OnlyNewMessagingManagerResetsRegistration()
        {
            // The guard field is private and static, so it is read by reflection.
            FieldInfo registered = AccessTools.Field(typeof(FlamethrowerStreamDriver), "_registeredManager");
            Host.Connect(1);
            // Both drivers wake on the same manager, so only the first may log the new-manager
            // notice.
            string sameConnection = Host.Capture(() => { Host.Flamethrower(); Host.Flamethrower(); });
            Assert.Equal(1, Host.Count(sameConnection, "Nuevo CustomMessagingManager detectado"));

            // A new manager here must undo the guard, which would otherwise keep the earlier
            // connection's manager and skip registration.
            Host.Connect(2);
            string reconnect = Host.Capture(() => Host.Flamethrower());
            Assert.Contains("Nuevo CustomMessagingManager detectado (reconexión)", reconnect);
            CustomMessagingManager current = NetworkManager.Singleton.CustomMessagingManager;
            Assert.Same(current, registered.GetValue(null));

            // With no network manager, nothing is logged and the field keeps the last manager.
            NetworkManager.Singleton = null;
            string offline = Host.Capture(() => new GameObject().AddComponent<FlamethrowerStreamDriver>());
            Assert.Equal("", offline);
            Assert.Same(current, registered.GetValue(null));
        }

        [Fact]
        public void StaleShotgunGetterGivesNullWithOneNotice()
        {
            Host.Connect(1);
            ShotgunItem shotgun = Host.Flamethrower();
            Y4NGZWeaponItem item = new Y4NGZWeaponItem(shotgun);
            // Starting stale and staleAgain as the shotgun means a null can only come from the
            // getter.
            ShotgunItem good = null, stale = shotgun, staleAgain = shotgun;
            string log = Host.Capture(() =>
            {
                good = item.Shotgun;
                // Reconnecting inside the capture makes the next two reads stale; the armory
                // getter would throw here.
                Host.Connect(2);
                stale = item.Shotgun;
                staleAgain = item.Shotgun;
            });
            Assert.Same(shotgun, good);
            Assert.Null(stale);
            Assert.Null(staleAgain);
            // Two stale reads, one notice.
            Assert.Equal(1, Host.Count(log, "Contuve un crash en Y4NGZWeaponItem.get_Shotgun()"));
        }

        [Fact]
        public void FireLogsDriverStateOnlyWhenFiring()
        {
            Host.Connect(7);
            FlamethrowerStreamDriver driver = Host.Flamethrower().GetComponent<FlamethrowerStreamDriver>();
            // This driver's object has no ShotgunItem, so its shotgun stays null.
            FlamethrowerStreamDriver unarmed = new GameObject().AddComponent<FlamethrowerStreamDriver>();

            // Connect(7) gives NetworkObjectId 7 × 10 = 70, owner 7 and IsOwner true; Host loads 3
            // shells.
            Assert.Contains("[DIAG] Intento de disparo -> shellsLoaded=3, IsEquippedAndAlive=True, IsLocalHolder=True, playerHeldBy=Lucía, localPlayer=Lucía, _localReloading=False, NetworkObjectId=70, IsOwner=True, OwnerClientId=7",
                Host.Capture(() => driver.SetLocalUse(true)));
            Assert.DoesNotContain("[DIAG]", Host.Capture(() => driver.SetLocalUse(false)));
            Assert.Contains("[DIAG] Intento de disparo con _shotgun == null", Host.Capture(() => unarmed.SetLocalUse(true)));
        }

        [Fact]
        public void ClickLooksForDriverOnClickedShotgun()
        {
            Host.Connect(3);
            ShotgunItem armed = Host.Flamethrower();
            // No driver is added, so a lookup on this shotgun finds nothing.
            ShotgunItem bare = Host.Flamethrower(withDriver: false);

            Assert.Contains("GetComponent<FlamethrowerStreamDriver>() encontrado (OK)", Host.Capture(() => FlamethrowerPatches.ItemActivate_Prefix(armed, true)));
            Assert.Contains("GetComponent<FlamethrowerStreamDriver>() devolvió NULL (bug probable)", Host.Capture(() => FlamethrowerPatches.ItemActivate_Prefix(bare, true)));
            Assert.DoesNotContain("[DIAG2]", Host.Capture(() => FlamethrowerPatches.ItemActivate_Prefix(armed, false)));
        }

        [Fact]
        public void SendLogsMessagingManagerState()
        {
            Host.Connect(5);
            FlamethrowerStreamDriver driver = Host.Flamethrower().GetComponent<FlamethrowerStreamDriver>();
            // The hash of the current manager is taken first so the expected line can hold it.
            int hash = NetworkManager.Singleton.CustomMessagingManager.GetHashCode();

            Assert.Contains($"[DIAG3] SendUse(firing=False) -> NetworkManager.Singleton=OK, CustomMessagingManager=OK (hash={hash}), LocalClientId=5",
                Host.Capture(() => driver.SetLocalUse(false)));
            // A release skips the reload check and reaches SendUse, which still logs with the
            // singleton gone.
            NetworkManager.Singleton = null;
            Assert.Contains("NetworkManager.Singleton=null, CustomMessagingManager=null (¡acá estaría el problema!), LocalClientId=N/A",
                Host.Capture(() => driver.SetLocalUse(false)));
        }
    }
}
