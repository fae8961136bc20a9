/*
 * Makes the local player blink on a timer in a BepInEx plugin. A PlayerControllerB Update postfix
 * runs each blink as a closing phase and then an opening phase, fading the player screen texture
 * out and back in. It then schedules the next blink from config ranges that shift with insanity.
 * While either phase runs, HasLineOfSightToPosition for the local player reports false. A
 * HUDManager postfix draws a ten-cell text meter from the shared last and next blink times. Awake
 * binds the config entries before patching, because the patches read them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DontBlink
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    internal class DontBlink_Main : BaseUnityPlugin
    {
        private const string PLUGIN_GUID = "Dravonix.DontBlink";
        private const string PLUGIN_NAME = "Don't Blink";
        private const string PLUGIN_VERSION = "1.0.3";

        /// <summary>
        /// The Harmony instance is keyed by the plugin GUID, so its patches are grouped under that
        /// id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PLUGIN_GUID);
        public static DontBlink_Main Instance;
        private bool is_plugin_awake = false;

        private void Awake()
        {
            if (!is_plugin_awake)
                is_plugin_awake = true;

            // Only the first plugin instance is kept as the static Instance.
            if (Instance == null)
                Instance = this;

            // The logger and config entries are created before PatchAll, so any patched method
            // that runs afterwards finds ConfigSettings already bound.
            BlinkLogger.CreateLogger(PLUGIN_GUID);
            ConfigSettings.Update(Instance);

            harmony.PatchAll(typeof(DontBlink_Main));
            harmony.PatchAll(typeof(PlayerControllerBPatch));
            harmony.PatchAll(typeof(HUDManagerPatch));
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB))]
    internal class PlayerControllerBPatch
    {
        /// <summary>
        /// Time.time of the most recent blink; the HUD meter reads it as the start of the current
        /// interval.
        /// </summary>
        public static float last_blink_time;
        /// <summary>
        /// Time.time at which the next automatic blink fires; the HUD meter treats it as the end of
        /// the interval.
        /// </summary>
        public static float next_blink_time;
        /// <summary>
        /// Grows with forced blinks and decays while idle; each unit adds 0.05 seconds to the next
        /// interval.
        /// </summary>
        public static float next_blink_time_buffer;
        /// <summary>
        /// Seconds left in the closing phase; the opening phase waits until this reaches zero.
        /// </summary>
        private static float blink_in_duration_buffer;
        /// <summary>
        /// Seconds left in the opening phase.
        /// </summary>
        private static float blink_out_duration_buffer;
        /// <summary>
        /// Ensures the fade-in call is issued once per blink rather than every frame of the opening
        /// phase.
        /// </summary>
        private static bool blinking_out_state;

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePatch()
        {
            // This postfix runs for every PlayerControllerB that wakes, and each one resets the
            // shared schedule using the calm interval only. With defaults, the first blink lands 4
            // to 20 seconds later.
            last_blink_time = Time.time;
            
            next_blink_time = Time.time + 
                              UnityEngine.Random.Range(ConfigSettings.blink_interval_calm_min.Value,
                                                       ConfigSettings.blink_interval_calm_max.Value);
        }
        
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePatch(ref PlayerControllerB __instance)
        {
            // Blink state is static and shared, so only the local player's Update may advance it;
            // otherwise the timers would tick once per player each frame.
            if (__instance == null ||
                GameNetworkManager.Instance == null ||
                __instance != GameNetworkManager.Instance.localPlayerController ||
                GameNetworkManager.Instance.localPlayerController == null)
                return;
            
            // While dead, the timers stop counting and no blink fires.
            if (GameNetworkManager.Instance.localPlayerController.isPlayerDead)
                return;

            // Because isPressed also counts, holding the key calls Blink every frame. Each call
            // restarts the closing phase, so the screen stays faded while the key is held, and the
            // forced buffer keeps climbing.
            if (!__instance.inTerminalMenu &&
                !__instance.isTypingChat &&
                !__instance.quickMenuManager.isMenuOpen &&
                (Keyboard.current[ConfigSettings.force_blink_key.Value].wasPressedThisFrame ||
                 Keyboard.current[ConfigSettings.force_blink_key.Value].isPressed))
            {
                Blink(ref __instance, true);
            }
            
            else if (blink_in_duration_buffer > 0f)
            {
                // The else-if chain runs the phases in order: force check, then closing, then
                // opening, then the idle wait.
                blink_in_duration_buffer -= Time.deltaTime;
            }
            
            else if (blink_out_duration_buffer > 0f)
            {
                if (!blinking_out_state)
                {
                    blinking_out_state = true;
                     // The fade back in takes the full opening duration, starting from whatever
                     // alpha the closing fade reached.
                     HUDManager.Instance.playerScreenTexture.CrossFadeAlpha(1f, 
                                                                            blink_out_duration_buffer,
                                                                            false);
                }

                blink_out_duration_buffer -= Time.deltaTime;
            }
            
            else
            {
                if (next_blink_time_buffer > 0f)
                {
                    // Each frame moves the buffer a fraction deltaTime*1.2 toward zero, about 2%
                    // per frame at 60 fps. Lerp only approaches zero, so values under 1 are
                    // snapped to 0.
                    next_blink_time_buffer = Mathf.Lerp(next_blink_time_buffer, 0f, Time.deltaTime * 1.2f);

                    if (next_blink_time_buffer < 1f)
                        next_blink_time_buffer = 0f;
                }

                // The decay above runs on every idle frame, including frames where no blink is
                // due.
                if (Time.time < next_blink_time)
                    return;

                Blink(ref __instance);
            }
        }

        [HarmonyPatch("HasLineOfSightToPosition")]
        [HarmonyPrefix]
        private static bool HasLineOfSightToPositionPatch(ref PlayerControllerB __instance, ref bool __result)
        {
            // Returning false skips the original method and uses __result, so the local player
            // sees nothing during either blink phase. Calls for other players run the original.
            if ((blink_in_duration_buffer > 0f || blink_out_duration_buffer > 0f) &&
                __instance == GameNetworkManager.Instance.localPlayerController)
            {
                __result = false;
                return false;
            }

            return true;
        }
        
        private static void Blink(ref PlayerControllerB player, bool forced = false)
        {
            blinking_out_state = false;

            // 0 when calm and 1 at maximum insanity; Mathf.Lerp clamps it to that range.
            float progression = player.insanityLevel / player.maxInsanityLevel;

            // Each bound is interpolated from calm toward insane before a random pick. With
            // defaults at progression 0.5, the minimum is lerp(0.1, 0.067, 0.5) = 0.0835 and the
            // maximum is lerp(0.3, 0.2, 0.5) = 0.25.
            float duration =
                UnityEngine.Random.Range(Mathf.Lerp(ConfigSettings.blink_duration_calm_min.Value,
                                                    ConfigSettings.blink_duration_insanity_min.Value,
                                                    progression),
                                         Mathf.Lerp(ConfigSettings.blink_duration_calm_max.Value,
                                                    ConfigSettings.blink_duration_insanity_max.Value,
                                                    progression));
            
            // Two thirds of the blink is spent closing and one third opening; for 0.3 s that is
            // 0.2001 s and 0.0999 s.
            blink_in_duration_buffer = duration * 0.667f;
            blink_out_duration_buffer = duration * 0.333f;

            if (forced)
            {
                // Each forced call moves the buffer a fraction deltaTime*0.25 toward 100. At 60
                // fps a buffer at 0 rises to about 0.42 per call, so holding the key delays later
                // blinks more.
                next_blink_time_buffer = Mathf.Lerp(next_blink_time_buffer, 100f, Time.deltaTime * 0.25f);
            }
            
            last_blink_time = Time.time;
            // The interval starts after the blink finishes. For example, a buffer of 20 adds 1 s
            // on top of a random 4–20 s when calm, or 0.6–6 s when fully insane.
            next_blink_time = Time.time + 
                              duration + 
                              next_blink_time_buffer * 0.05f + 
                              UnityEngine.Random.Range(Mathf.Lerp(ConfigSettings.blink_interval_calm_min.Value, 
                                                                  ConfigSettings.blink_interval_insanity_min.Value, 
                                                                  progression),
                                                       Mathf.Lerp(ConfigSettings.blink_interval_calm_max.Value, 
                                                                  ConfigSettings.blink_interval_insanity_max.Value, 
                                                                  progression));

            // Fades the player screen texture to alpha zero over the closing time; the opening
            // fade in Update restores it.
            HUDManager.Instance.playerScreenTexture.CrossFadeAlpha(0f, 
                                                                   blink_in_duration_buffer,
                                                                   false);
        }
    }
    
    [HarmonyPatch(typeof(HUDManager))]
    internal class HUDManagerPatch
    {
        private static readonly string blinking_meter_prefix = "[";
        private static readonly string blinking_meter_full = "▓";
        private static readonly string blinking_meter_empty = "░";
        private static readonly Color blink_color_full = new Color(0.0f, 1f, 0.0f, 0.8f);
        private static readonly Color blink_color_empty = new Color(1f, 0.0f, 0.0f, 0.8f);
        /// <summary>
        /// The text is rebuilt only when the bar count changes, which avoids allocating strings
        /// every frame.
        /// </summary>
        private static int blinking_meter_bars = 0;
        private static int blinking_meter_bars_old = 10;
        private static TextMeshProUGUI blinking_meter_text;

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start(ref HUDManager __instance)
        {
            // Creates the meter as a TextMeshPro object under the push-to-talk icon, offset by
            // (10, -105), borrowing the font of the first control tip line.
            GameObject gameObject = new GameObject("BlinkingHUDDisplay");
            gameObject.AddComponent<RectTransform>();
            TextMeshProUGUI textMeshProUgui = gameObject.AddComponent<TextMeshProUGUI>();
            RectTransform rectTransform = textMeshProUgui.rectTransform;
            rectTransform.SetParent(__instance.PTTIcon.transform, false);
            rectTransform.anchoredPosition = new Vector2(10f, -105f);
            textMeshProUgui.font = __instance.controlTipLines[0].font;
            textMeshProUgui.fontSize = 10f;
            textMeshProUgui.text = "";
            textMeshProUgui.color = blink_color_full;
            textMeshProUgui.overflowMode = TextOverflowModes.Overflow;
            textMeshProUgui.enabled = true;
            blinking_meter_text = textMeshProUgui;
        }
        
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update()
        {
            // While dead, the meter keeps its last text and colour.
            if (GameNetworkManager.Instance.localPlayerController.isPlayerDead)
                return;
            
            // Runs from 0 just after a blink to 1 at the next scheduled blink. For example, with
            // last 100, next 110 and a current time of 105, progress is 0.5.
            float progress = (Time.time - PlayerControllerBPatch.last_blink_time) / (PlayerControllerBPatch.next_blink_time - PlayerControllerBPatch.last_blink_time);
            // Colour.Lerp clamps progress, so the colour goes from green to red and stays red past
            // 1.
            blinking_meter_text.color = Color.Lerp(blink_color_full, blink_color_empty, progress);

            // The bar count is the share of the interval still left, out of 10; progress 0.26
            // gives round(7.4) = 7 bars.
            blinking_meter_bars = (int)Mathf.Round((1f - progress) * 10f);
            
            if (blinking_meter_bars_old != blinking_meter_bars)
            {
                blinking_meter_bars_old = blinking_meter_bars;
                // Full cells plus empty cells always total 10, so the meter width stays fixed, for
                // example "[▓▓▓▓▓▓▓░░░]".
                blinking_meter_text.text = blinking_meter_prefix + 
                                           string.Concat(Enumerable.Repeat(blinking_meter_full, blinking_meter_bars)) + 
                                           string.Concat(Enumerable.Repeat(blinking_meter_empty, 10 - blinking_meter_bars)) +
                                           "]";
            }
        }
    }
    
    internal static class BlinkLogger
    {
        /// <summary>
        /// Stays null until CreateLogger runs, so Log must not be called earlier; Awake creates it
        /// first.
        /// </summary>
        internal static ManualLogSource mls;

        public static void CreateLogger(string source)
        {
            mls = BepInEx.Logging.Logger.CreateLogSource(source);
        }
        
        public static void Log(object message)
        {
            mls.LogInfo(message);
        }
    }
    
    internal static class ConfigSettings
    {
        public static ConfigEntry<float> blink_interval_calm_min;
        public static ConfigEntry<float> blink_interval_calm_max;
        public static ConfigEntry<float> blink_interval_insanity_min;
        public static ConfigEntry<float> blink_interval_insanity_max;
        
        public static ConfigEntry<float> blink_duration_calm_min;
        public static ConfigEntry<float> blink_duration_calm_max;
        public static ConfigEntry<float> blink_duration_insanity_min;
        public static ConfigEntry<float> blink_duration_insanity_max;
        
        /// <summary>
        /// An Input System Key used to index Keyboard.current in the Update patch.
        /// </summary>
        public static ConfigEntry<Key> force_blink_key;

        /// <summary>
        /// Bind returns the value stored in the config file when an entry already exists, and
        /// otherwise writes the given default. All entries share the section "DontBlink".
        /// </summary>
        public static void Update(BaseUnityPlugin Instance)
        {
            blink_interval_calm_min =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Interval Calm Min"),
                                     4f,
                                     new ConfigDescription("Minimum interval at which the player blinks when calm.\n" +
                                                           "Notes:\n" +
                                                           "1) Values are chosen at random between 'min' and 'max'.\n" +
                                                           "2) All 'calm' values gradually scale to 'insane' values as the player goes insane."));
            
            blink_interval_calm_max =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Interval Calm Max"),
                                     20f,
                                     new ConfigDescription("Maximum interval at which the player blinks when calm."));
            
            blink_interval_insanity_min =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Interval Insanity Min"),
                                     0.6f,
                                     new ConfigDescription("Minimum interval at which the player blinks when insane."));
            
            blink_interval_insanity_max =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Interval Insanity Max"),
                                     6f,
                                     new ConfigDescription("Maximum interval at which the player blinks when insane."));
            
            blink_duration_calm_min =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Duration Calm Min"),
                                     0.1f,
                                     new ConfigDescription("Minimum duration of a blink when calm."));
            
            blink_duration_calm_max =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Duration Calm Max"),
                                     0.3f,
                                     new ConfigDescription("Maximum duration of a blink when calm."));
            
            blink_duration_insanity_min =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Duration Insanity Min"),
                                     0.067f,
                                     new ConfigDescription("Minimum duration of a blink when insane."));
            
            blink_duration_insanity_max =
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Duration Insanity Max"),
                                     0.2f,
                                     new ConfigDescription("Maximum duration of a blink when insane."));
       
            force_blink_key = 
                Instance.Config.Bind(new ConfigDefinition("DontBlink", "Blink Force Key"), 
                                     Key.C, new ConfigDescription("Default key to forcefully blink."));
        }
    }
}
