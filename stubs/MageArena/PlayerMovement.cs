/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: a player's networked
 * object.
 */
using FishNet.Object;

public class PlayerMovement : NetworkBehaviour
{
    private void Awake()
    {
    }
}
