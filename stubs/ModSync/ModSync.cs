/*
 * Stand-in for the ModSync mod-check mod (a BepInEx plugin), not the mod itself: its own mod check
 * and its message UI. The check starts from Awake and repeats from Update; each round shows that
 * it checks and fails when no answer comes back in time. Nothing answers here, so every round that
 * runs ends in a failure message, which is how a stopped check can be told from a running one.
 */
using System.Collections;
using BepInEx;
using MageArena_StealthSpells;
using UnityEngine;

namespace ModSync
{
    [BepInPlugin("com.magearena.modsync", "ModSync", "1.1.0")]
    public class ModSyncPlugin : BaseUnityPlugin
    {
        private float nextCheck;

        private void Awake()
        {
            CreateModSyncUI();
            StartCoroutine(InitializeModSync());
        }

        // Repeats the check once the first round, started from Awake, has run.
        private void Update()
        {
            if (nextCheck > 0f && Time.unscaledTime >= nextCheck)
            {
                StartModSync();
            }
        }

        public void CreateModSyncUI()
        {
            new GameObject("ModSyncUI").AddComponent<ModSyncUI>();
        }

        private IEnumerator InitializeModSync()
        {
            // The first round waits a frame for the game to start.
            yield return null;
            StartModSync();
        }

        private void StartModSync()
        {
            nextCheck = Time.unscaledTime + 5f;
            ModSyncUI.ShowMessage("ModSync: checking mods...", ModSyncUI.MessageType.Info);
            StartCoroutine(ModSyncTimeout());
        }

        // No player answers the stand-in's check, so a round that runs to its end fails.
        private IEnumerator ModSyncTimeout()
        {
            yield return new WaitForSeconds(3f);
            HandleModSyncFailure();
        }

        private void HandleModSyncFailure()
        {
            ModSyncUI.ShowMessage("ModSync: no answer from the other players; mod check failed.", ModSyncUI.MessageType.Error);
        }
    }
}

namespace MageArena_StealthSpells
{
    /// <summary>ModSync's on-screen messages; the stand-in shows them in the log.</summary>
    public class ModSyncUI : MonoBehaviour
    {
        public enum MessageType
        {
            Info,
            Success,
            Warning,
            Error
        }

        public static ModSyncUI Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        public static void ShowMessage(string message, MessageType type)
        {
            Debug.Log("[ModSyncUI " + type + "] " + message);
        }
    }
}
