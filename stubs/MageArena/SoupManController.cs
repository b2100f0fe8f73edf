/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the soup man, who turns
 * ingredients into soups. This game build's controller has an Awake but no Start.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SoupManController : MonoBehaviour
{
    /// <summary>Ingredient name to the soup it makes.</summary>
    public Dictionary<string, string> soups = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        soups["mushroom"] = "mushroom soup";
    }
}
