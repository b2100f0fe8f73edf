/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: a player's networked
 * object.
 */
using System.Runtime.CompilerServices;
using FishNet.Object;

public class PlayerMovement : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    /// <summary>FishNet calls it when the player's client side starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
    }
}
