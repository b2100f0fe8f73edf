/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the spell book of a game.
 * Its two canvases show while the book is open; isSettingPage is set while spells are being
 * chosen and can stay set after the book closes.
 */
using UnityEngine;

public class SpellChooser : MonoBehaviour
{
    public static SpellChooser instance { get; private set; }
    public bool isSettingPage;
    public GameObject blackbackgrounnd;
    public GameObject spellselectcanvas;

    private void Awake()
    {
        instance = this;
    }
}
