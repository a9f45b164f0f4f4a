// Stand-in for the game the armory mod extends: its network manager with the local player, its players
// and its shotgun item, with the fields the plug-in reads by name.
using Unity.Netcode;

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; }

    public PlayerController localPlayerController;
}

public class PlayerController
{
    public string playerUsername;
}

public class ShotgunItem : NetworkBehaviour
{
    public int shellsLoaded;

    public PlayerController playerHeldBy;
}
