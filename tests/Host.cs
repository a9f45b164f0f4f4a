using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Y4NGZUpgrades.Weapons;

// Harmony's patches and the console are process-wide, so the plug-in starts once and no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlamethrowerReconnectFix.Tests
{
    /// <summary>
    /// Does the host's part as the example does: starts the plug-in once, connects, hands the local
    /// player a flamethrower, and reads what the plug-in logs.
    /// </summary>
    internal static class Host
    {
        internal static readonly PlayerController Player = new PlayerController { playerUsername = "Lucía" };
        internal static readonly string StartLog;

        static Host()
        {
            GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = Player };
            StartLog = Capture(() => new GameObject().AddComponent<Plugin>());
        }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        internal static void Connect(ulong clientId)
        {
            NetworkManager.Singleton = new NetworkManager { CustomMessagingManager = new CustomMessagingManager(), LocalClientId = clientId };
        }

        internal static ShotgunItem Flamethrower(bool withDriver = true)
        {
            ulong clientId = NetworkManager.Singleton.LocalClientId;
            GameObject flamethrower = new GameObject();
            NetworkObject networkObject = flamethrower.AddComponent<NetworkObject>();
            networkObject.NetworkObjectId = clientId * 10;
            networkObject.OwnerClientId = clientId;
            ShotgunItem shotgun = flamethrower.AddComponent<ShotgunItem>();
            shotgun.shellsLoaded = 3;
            shotgun.playerHeldBy = Player;
            if (withDriver) flamethrower.AddComponent<FlamethrowerStreamDriver>();
            return shotgun;
        }

        internal static int Count(string log, string text) => log.Split(text).Length - 1;
    }
}
