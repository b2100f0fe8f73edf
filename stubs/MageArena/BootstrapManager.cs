/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: the bootstrap object that
 * starts Steam when the game starts and runs Steam's callbacks every frame.
 */
using Steamworks;
using UnityEngine;

public partial class BootstrapManager : MonoBehaviour
{
    public static BootstrapManager instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        SteamAPI.Init();
        Debug.Log("Steam started.");
        new GameObject("MainMenu").AddComponent<MainMenuController>();
    }

    private void Update()
    {
        SteamAPI.RunCallbacks();
    }
}
