/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: its networked managers.
 * BootstrapNetworkManager keeps the one that woke last; the others only wake.
 */
using System.Runtime.CompilerServices;
using FishNet.Object;

public class BootstrapNetworkManager : NetworkBehaviour
{
    public static BootstrapNetworkManager instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class GamePlayManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class PlayerRespawnManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class NetInteractionManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}
