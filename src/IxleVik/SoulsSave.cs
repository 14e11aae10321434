/*
 * Keeps one persistent object that saves the local character's profile, both as a delayed one-shot
 * checkpoint requested through Soon and every configured number of minutes while Dirty is set. It
 * also runs coroutines for other code and ticks SealTuning each frame. A spawn patch asks for a
 * checkpoint five seconds after the local player spawns if changes are pending. Saves are skipped
 * while dead, teleporting or behind a loading screen.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    public class SoulsSave : MonoBehaviour
    {
        private static SoulsSave instance;
        /// <summary>
        /// Cleared only after a save goes through, so skipped saves leave it set for the next
        /// periodic check.
        /// </summary>
        public static bool Dirty;
        private float nextPeriodic;
        /// <summary>
        /// Negative means no checkpoint is pending; each Soon call replaces the time, so repeated
        /// requests push the save later.
        /// </summary>
        private float pendingAt = -1f;

        public static void Create()
        {
            if (instance != null)
            {
                return;
            }
            GameObject go = new GameObject("IxleVik_Save");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SoulsSave>();
        }

        /// <summary>
        /// Does nothing before Create, so the routine is silently dropped.
        /// </summary>
        public static void Run(IEnumerator routine)
        {
            if (instance != null)
            {
                instance.StartCoroutine(routine);
            }
        }

        public static void Soon(float delay = 1f)
        {
            if (instance != null)
            {
                instance.pendingAt = Time.time + delay;
            }
        }

        private void Update()
        {
            SealTuning.Update();
            // The request is cleared before saving, so a checkpoint skipped by SaveNow's guards is
            // not retried.
            if (pendingAt > 0f && Time.time >= pendingAt)
            {
                pendingAt = -1f;
                SaveNow("checkpoint");
            }
            // Zero or less turns periodic saving off; a value of 5 gives a 300-second interval,
            // and the first pass only sets the timer.
            float minutes = Plugin.AutoSaveMinutes.Value;
            if (minutes <= 0f)
            {
                return;
            }
            float interval = minutes * 60f;
            if (nextPeriodic <= 0f)
            {
                nextPeriodic = Time.time + interval;
            }
            if (Time.time < nextPeriodic)
            {
                return;
            }
            // The timer restarts even when nothing is dirty, so a change waits up to one full
            // interval.
            nextPeriodic = Time.time + interval;
            if (!Dirty)
            {
                return;
            }
            SaveNow("periodic");
        }

        private static void SaveNow(string why)
        {
            try
            {
                Player p = Player.m_localPlayer;
                // Any early return here leaves Dirty set.
                if (Game.instance == null || p == null || p.IsDead() || p.IsTeleporting() || ZNet.instance == null)
                {
                    return;
                }
                if (Hud.instance != null && Hud.instance.m_loadingScreen != null && Hud.instance.m_loadingScreen.alpha > 0.01f)
                {
                    return;
                }
                Game.instance.SavePlayerProfile(false, false);
                Dirty = false;
                Plugin.Log.LogInfo("Character saved (" + why + ").");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Save: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                if (Dirty)
                {
                    Soon(5f);
                }
            }
        }
    }
}
