/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the crafting forge, which
 * the server asks to craft what lies in its slots.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;

public class CraftingForge : NetworkBehaviour
{
    /// <summary>The item names in the forge's slots.</summary>
    public List<string> slots = new List<string>();
    /// <summary>What the last craft made.</summary>
    public string crafted;
    /// <summary>The player using the forge; only the server knows it, a client's copy has none.</summary>
    public NetworkConnection crafter;

    /// <summary>The game's own recipe: it knows only the game's items and joins their names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerCraft()
    {
        crafted = string.Join("+", slots);
        slots.Clear();
    }
}
