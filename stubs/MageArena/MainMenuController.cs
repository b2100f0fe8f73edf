/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the main menu's script,
 * present while the main menu is shown.
 */
using UnityEngine;

public class MainMenuController : MonoBehaviour
{
}
