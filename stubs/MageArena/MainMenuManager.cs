/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the menu script, present in
 * the title scene and in a game. Its Update opens the in-game menu on Escape only while a spell
 * book is there, hidden and not choosing spells, so a book left in its choosing state, or no book
 * at all, keeps the menu shut.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class MainMenuManager : MonoBehaviour
{
    public static MainMenuManager instance;
    public GameObject InGameMenu;
    public bool GameHasStarted;

    // Mods patch Awake and Update, so the JIT must not inline them away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        SpellChooser book = SpellChooser.instance;
        if (Input.GetKeyDown(KeyCode.Escape) && book != null && !book.isSettingPage
            && !book.blackbackgrounnd.activeSelf && !book.spellselectcanvas.activeSelf)
        {
            ToggleInGameMenu();
        }
    }

    public void ToggleInGameMenu()
    {
        InGameMenu.SetActive(!InGameMenu.activeSelf);
    }
}
