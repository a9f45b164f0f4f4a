using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace FlamethrowerReconnectFix
{
    [BepInPlugin(Guid, "Flamethrower Reconnect Fix", Version)]
    [BepInDependency("com.y4ngz.betterarmory")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.flamethrowerreconnectfix";
        public const string Version = "1.1.2";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            var harmony = new Harmony(Guid);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            Log.LogInfo("FlamethrowerReconnectFix cargado. Vigilando reconexiones de red...");
        }
    }

    /// <summary>
    /// Engancha RegisterNetworkHandlers como Prefix: se ejecuta ANTES de que
    /// el método original se fije por su guard, así que podemos detectar la
    /// reconexión y resetear el estado justo a tiempo, sin tocar el método original.
    /// </summary>
    [HarmonyPatch]
    public static class FlamethrowerRegisterHandlersPatch
    {
        private static CustomMessagingManager _lastSeenMessagingManager;
        private static FieldInfo _registeredManagerField;
        private static bool _resolvedOnce;

        public static MethodBase TargetMethod()
        {
            Type driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            if (driverType == null)
            {
                Plugin.Log?.LogWarning("[FlamethrowerReconnectFix] No se encontró FlamethrowerStreamDriver. ¿Cambió BetterArmory de versión? Este punto de enganche no se aplicará.");
                // Returning null from TargetMethod makes Harmony skip this patch instead of
                // failing the whole PatchAll.
                return null;
            }
            return AccessTools.Method(driverType, "RegisterNetworkHandlers");
        }

        public static void Prefix()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // With no NetworkManager or messaging manager there is nothing to compare against, and
            // the cached manager stays as it was.
            if (nm == null) return;

            CustomMessagingManager current = nm.CustomMessagingManager;
            if (current == null) return;

            // Reference comparison: a new CustomMessagingManager instance means a new connection,
            // so registration tied to the old instance is stale; the first call after load also
            // resets, since the cache starts null.
            if (current != _lastSeenMessagingManager)
            {
                // Es una conexión nueva respecto de la última que vimos:
                // esto pasa al re-entrar a la misma timeline/partida.
                ResetFlamethrowerNetworkRegistration();
                // Recorded only after the reset, so later calls on the same connection leave the
                // driver's registration untouched.
                _lastSeenMessagingManager = current;
            }
        }

        private static void ResetFlamethrowerNetworkRegistration()
        {
            // The field is looked up once and cached, even when the lookup fails; a null result
            // then turns every later reset into a no-op.
            if (!_resolvedOnce)
            {
                Type driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
                _registeredManagerField = AccessTools.Field(driverType, "_registeredManager");
                _resolvedOnce = true;
            }

            if (_registeredManagerField == null) return;

            // The field is static, so the target is null; clearing it lets the driver's own guard
            // see no registered manager and register its handlers again on the current one.
            _registeredManagerField.SetValue(null, null);
            Plugin.Log.LogInfo("[FlamethrowerReconnectFix] Nuevo CustomMessagingManager detectado (reconexión). Forzando re-registro de los handlers del lanzallamas.");
        }
    }

    /// <summary>
    /// Safety net: si get_Shotgun() lanza (porque _shotgun quedó wrapper-fake tras
    /// una reconexión), lo contenemos: devolvemos null en vez de dejar propagar la
    /// excepción dentro de IsUnlocked del route (que es lo que baja el Unity player log).
    /// </summary>
    [HarmonyPatch]
    public static class ShotgunGetterSafetyPatch
    {
        private static bool _loggedOnce;

        public static MethodBase TargetMethod()
        {
            Type itemType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.Y4NGZWeaponItem");
            if (itemType == null)
            {
                Plugin.Log?.LogWarning("[FlamethrowerReconnectFix] No se encontró Y4NGZWeaponItem. ¿Cambió BetterArmory de versión? Este punto de enganche no se aplicará.");
                return null;
            }
            return AccessTools.Method(itemType, "get_Shotgun");
        }

        /// <summary>
        /// Runs whether or not the getter threw; returning null from a finalizer tells Harmony to
        /// swallow the exception.
        /// </summary>
        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, ref object __result)
        {
            if (__exception != null)
            {
                // Only overwritten when the getter threw, so normal results pass through
                // unchanged.
                __result = null; // el chequeo "if (shotgun != null)" del route sigue siendo correcto, solo que en null
                // Static flag, so the notice is logged once per process no matter how many times
                // the getter fails.
                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    Plugin.Log.LogInfo("[FlamethrowerReconnectFix] Contuve un crash en Y4NGZWeaponItem.get_Shotgun() (arma con referencia obsoleta tras una reconexión). Devolviendo null de forma segura en vez de dejar que se propague. (Este aviso solo se muestra una vez por sesión.)");
                }
            }
            // Devolver null suprime cualquier excepción del getter
            return null;
        }
    }

    /// <summary>
    /// Diagnóstico: se ejecuta cada vez que se intenta disparar, y deja en el log
    /// qué ve el estado del lado cliente. Si _localReloading queda en true a pesar
    /// de que el reload ya terminó, ahí estaba el stuck.
    /// </summary>
    [HarmonyPatch]
    public static class SetLocalUseDiagnosticPatch
    {
        public static MethodBase TargetMethod()
        {
            Type driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            if (driverType == null) return null;
            return AccessTools.Method(driverType, "SetLocalUse");
        }

        public static void Prefix(object __instance, bool firing)
        {
            // Only attempts to fire are logged; stop calls are ignored to keep the log short.
            if (!firing) return;
            try
            {
                // Fields and methods are looked up by name on the runtime type each call, so any
                // member missing here logs as empty or N/A instead of throwing.
                Type driverType = __instance.GetType();
                FieldInfo shotField = AccessTools.Field(driverType, "_shotgun");
                object shotgun = shotField?.GetValue(__instance);

                if (shotgun == null)
                {
                    Plugin.Log.LogInfo("[FlamethrowerReconnectFix][DIAG] Intento de disparo con _shotgun == null (referencia rota/destruida).");
                    return;
                }

                Type shotType = shotgun.GetType();
                FieldInfo shellsField = AccessTools.Field(shotType, "shellsLoaded");
                object shells = shellsField?.GetValue(shotgun);

                MethodInfo aliveMethod = AccessTools.Method(driverType, "IsEquippedAndAlive");
                // IsEquippedAndAlive and IsLocalHolder are invoked on the live instance, so the
                // log shows what the driver itself decides at this moment.
                object alive = aliveMethod != null ? aliveMethod.Invoke(__instance, null) : "N/A";

                FieldInfo reloadField = AccessTools.Field(driverType, "_localReloading");
                object reloading = reloadField?.GetValue(__instance);

                MethodInfo holderMethod = AccessTools.Method(driverType, "IsLocalHolder");
                object isHolder = holderMethod != null ? holderMethod.Invoke(__instance, null) : "N/A";

                // Quién sostiene el arma y quién es el jugador local
                string heldBy = "N/A";
                string localPlayer = "N/A";
                // Separate try so a failure reading player names still lets the main line be
                // logged with N/A values.
                try
                {
                    FieldInfo heldField = AccessTools.Field(shotType, "playerHeldBy");
                    object held = heldField?.GetValue(shotgun);
                    // Falls back to the object's ToString when playerUsername is absent or null.
                    heldBy = held == null ? "null" : AccessTools.Field(held.GetType(), "playerUsername")?.GetValue(held)?.ToString() ?? held.ToString();

                    Type gnmType = AccessTools.TypeByName("GameNetworkManager");
                    object gnm = AccessTools.PropertyGetter(gnmType, "Instance")?.Invoke(null, null);
                    object lp = gnm != null ? AccessTools.Field(gnmType, "localPlayerController")?.GetValue(gnm) : null;
                    localPlayer = lp == null ? "null" : AccessTools.Field(lp.GetType(), "playerUsername")?.GetValue(lp)?.ToString() ?? lp.ToString();
                }
                catch { }

                // Estado de red del arma (correlaciona con el NetworkObjectId del lado del server)
                string netId = "N/A";
                string isOwner = "N/A";
                string ownerClientId = "N/A";
                // Same isolation for the network state: if this part throws, only the network
                // fields stay N/A.
                try
                {
                    Type nbType = AccessTools.TypeByName("Unity.Netcode.NetworkBehaviour");
                    PropertyInfo noProp = AccessTools.Property(nbType, "NetworkObject");
                    object no = noProp?.GetValue(shotgun);
                    if (no != null)
                    {
                        netId = AccessTools.Property(no.GetType(), "NetworkObjectId")?.GetValue(no)?.ToString() ?? "N/A";
                        ownerClientId = AccessTools.Property(no.GetType(), "OwnerClientId")?.GetValue(no)?.ToString() ?? "N/A";
                    }
                    isOwner = AccessTools.Property(shotType, "IsOwner")?.GetValue(shotgun)?.ToString() ?? "N/A";
                }
                catch { }

                Plugin.Log.LogInfo($"[FlamethrowerReconnectFix][DIAG] Intento de disparo -> shellsLoaded={shells}, IsEquippedAndAlive={alive}, IsLocalHolder={isHolder}, playerHeldBy={heldBy}, localPlayer={localPlayer}, _localReloading={reloading}, NetworkObjectId={netId}, IsOwner={isOwner}, OwnerClientId={ownerClientId}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[FlamethrowerReconnectFix][DIAG] No se pudo leer el diagnóstico: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Diagnóstico del lado CLIENTE: cuando el jugador hace clic izquierdo en el
    /// ShotgunItem, mira si GetComponent&lt;FlamethrowerStreamDriver&gt;() realmente
    /// lo encuentra. Si devuelve null, ahora sabemos cuál es el bug (y no hace falta
    /// pasar al lado del host).
    /// </summary>
    [HarmonyPatch]
    public static class ItemActivateDiagnosticPatch
    {
        public static MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.Patches.FlamethrowerPatches");
            if (type == null) return null;
            return AccessTools.Method(type, "ItemActivate_Prefix");
        }

        public static void Prefix(object __0, bool buttonDown)
        {
            // Only the press is checked, not the release.
            if (!buttonDown) return;
            try
            {
                object driver = null;
                bool threw = false;
                string exMsg = null;
                try
                {
                    // GetComponent<FlamethrowerStreamDriver>() vía reflection
                    Type driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
                    // Component.GetComponent<T>() is built with the driver type because the type
                    // is only known at runtime.
                    MethodInfo getComponentGeneric = typeof(UnityEngine.Component)
                        .GetMethod("GetComponent", Type.EmptyTypes)
                        ?.MakeGenericMethod(driverType);
                    driver = getComponentGeneric?.Invoke(__0, null);
                }
                catch (Exception ex) { threw = true; exMsg = ex.InnerException?.Message ?? ex.Message; }

                bool found = driver != null;
                Plugin.Log.LogInfo($"[FlamethrowerReconnectFix][DIAG2] Clic en ShotgunItem -> GetComponent<FlamethrowerStreamDriver>() {(threw ? $"LANZÓ EXCEPCIÓN: {exMsg}" : found ? "encontrado (OK)" : "devolvió NULL (bug probable)")}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[FlamethrowerReconnectFix][DIAG2] No se pudo leer el diagnóstico: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Diagnóstico de envío: cuando el cliente efectivamente manda SendUse, mira si
    /// NetworkManager.Singleton y su CustomMessagingManager siguen siendo válidos.
    /// Si CustomMessagingManager es null, el SendUuidUnnamedMessage de debajo podría
    /// estar fallando en silencio (sin lanzar excepción visible).
    /// </summary>
    [HarmonyPatch]
    public static class SendUseDiagnosticPatch
    {
        public static MethodBase TargetMethod()
        {
            Type driverType = AccessTools.TypeByName("Y4NGZUpgrades.Weapons.FlamethrowerStreamDriver");
            if (driverType == null) return null;
            return AccessTools.Method(driverType, "SendUse");
        }

        public static void Prefix(bool firing)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                CustomMessagingManager cmm = nm?.CustomMessagingManager;
                // The hash tells messaging manager instances apart between calls, to see whether
                // sends go through the instance seen at reconnect.
                Plugin.Log.LogInfo($"[FlamethrowerReconnectFix][DIAG3] SendUse(firing={firing}) -> NetworkManager.Singleton={(nm == null ? "null" : "OK")}, CustomMessagingManager={(cmm == null ? "null (¡acá estaría el problema!)" : $"OK (hash={cmm.GetHashCode()})")}, LocalClientId={nm?.LocalClientId.ToString() ?? "N/A"}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[FlamethrowerReconnectFix][DIAG3] No se pudo leer el diagnóstico: {ex.Message}");
            }
        }
    }
}
