/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the title scene's column of
 * menu buttons, which exists only in the title scene (not in a lobby or a game).
 */
using System.Collections.Generic;
using UnityEngine;

public class MainMenuLayout : MonoBehaviour
{
    /// <summary>The buttons' labels, top to bottom.</summary>
    public readonly List<string> buttons = new List<string>();
}
