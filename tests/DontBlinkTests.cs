/*
 * Drives the DontBlink plugin through the stubbed game and Program's scene and frame helpers,
 * checking its config file, patches, logging, blink timing, key handling, line of sight and HUD
 * meter. The static constructor writes a config file with three values and loads the plugin once
 * for all tests. Each test's constructor then clears the static fields of PlayerControllerBPatch
 * and builds a fresh scene, so no test inherits blink state. Parallel runs are disabled because
 * Time, the manager instances and the keyboard are shared statics.
 */
using BepInEx;
using DontBlink;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DontBlinkTests
{
    private static readonly string config_path = Path.Combine("BepInEx", "config", "Dravonix.DontBlink.cfg");
    private readonly PlayerControllerB player;
    private readonly RawImage screen;

    static DontBlinkTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config_path));
        // Force key V and a calm interval of 8 to 9 seconds replace the defaults, and the timing
        // tests below rely on them.
        File.WriteAllText(config_path, "[DontBlink]\nBlink Force Key = V\nBlink Interval Calm Min = 8\nBlink Interval Calm Max = 9\n");
        Program.LoadPlugin();
    }

    public DontBlinkTests()
    {
        // Float fields go back to 0 and every other field is set to false, so this reset expects
        // only float and bool statics.
        foreach (FieldInfo field in typeof(PlayerControllerBPatch).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            field.SetValue(null, field.FieldType == typeof(float) ? 0f : false);

        player = Program.BuildScene();
        screen = HUDManager.Instance.playerScreenTexture;
    }

    private void RunUntil(Func<bool> done, bool keyDown = false)
    {
        // Capped at 3600 frames, one minute of game time; at the cap it returns quietly and the
        // caller's asserts catch the miss.
        for (int frame = 0; frame < 3600 && !done(); frame++)
            Program.RunFrame(player, keyDown);
    }

    [Fact]
    public void LoadingWritesTheSettingsPatchesTheGameAndLogs()
    {
        string file = File.ReadAllText(config_path);
        // Three of these key lines came from the static constructor, and Bind appended the rest.
        Assert.Equal(9, file.Split('\n').Count(line => line.StartsWith("Blink ")));
        Assert.Contains("## Minimum duration of a blink when insane.\n# Default value: 0.067\nBlink Duration Insanity Min = 0.067\n", file);

        Assert.Equal(new[] { "HUDManager.Start", "HUDManager.Update", "PlayerControllerB.Awake", "PlayerControllerB.HasLineOfSightToPosition", "PlayerControllerB.Update" },
                     Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("Dravonix.DontBlink"))
                                                   .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name));

        StringWriter output = new StringWriter();
        Console.SetOut(output);
        BlinkLogger.Log("eyes open");
        Assert.Equal("[Info   :Dravonix.DontBlink] eyes open", output.ToString().Trim());
    }

    [Fact]
    public void ValuesWrittenInTheFileAreTheOnesUsed()
    {
        Assert.Equal(Key.V, ConfigSettings.force_blink_key.Value);
        Assert.Equal(8f, ConfigSettings.blink_interval_calm_min.Value);
        Assert.Equal(6f, ConfigSettings.blink_interval_insanity_max.Value);
    }

    [Fact]
    public void BlinksWhenTheNextBlinkTimeComes()
    {
        RunUntil(() => screen.fadeAlpha == 0f);
        float blink_time = Time.time;
        // The shutting fade lasts 0.667 of the blink and the reopening fade 0.333 of it, so a 0.2
        // s blink gives fades of 0.1334 s and 0.0666 s.
        float duration = screen.fadeDuration / 0.667f;
        // The calm interval is 8 to 9 s, plus one frame because the fade is seen at the end of the
        // frame that starts it.
        Assert.InRange(blink_time, 8f, 9f + Program.Step);
        Assert.InRange(duration, 0.1f, 0.3f);
        // The next blink is timed from the end of this one.
        Assert.InRange(PlayerControllerBPatch.next_blink_time - blink_time - duration, 8f, 9f);

        RunUntil(() => screen.fadeAlpha == 1f);
        Assert.Equal(duration * 0.333f, screen.fadeDuration, 0.0001f);
        // Reopening starts once the shutting fade has run, within two frames.
        Assert.InRange(Time.time - blink_time, duration * 0.667f, duration * 0.667f + 2 * Program.Step);
    }

    [Fact]
    public void AtFullInsanityBlinksComeInTheInsaneRange()
    {
        player.insanityLevel = player.maxInsanityLevel;
        RunUntil(() => screen.fadeAlpha == 0f);
        float duration = screen.fadeDuration / 0.667f;
        Assert.InRange(duration, 0.067f, 0.2f);
        Assert.InRange(PlayerControllerBPatch.next_blink_time - Time.time - duration, 0.6f, 6f);
    }

    [Fact]
    public void OtherPlayersAndADeadLocalPlayerDoNotBlink()
    {
        PlayerControllerB other = new GameObject("Other").AddComponent<PlayerControllerB>();
        // This player is updated directly past the 8 to 9 s calm interval; a player that is not
        // the local one never starts a blink.
        for (Time.time = 0f; Time.time < 10f; Time.time += Program.Step)
            other.Update();
        Assert.Equal(0f, screen.fadeDuration);

        player.isPlayerDead = true;
        RunUntil(() => Time.time >= 20f);
        Assert.Equal(0f, screen.fadeDuration);
    }

    [Fact]
    public void TheForceKeyShutsTheEyesWhileHeldButNotWhileTypingAndPushesTheNextBlink()
    {
        player.isTypingChat = true;
        RunUntil(() => Time.time >= 1f, true);
        Assert.Equal(0f, screen.fadeDuration);

        player.isTypingChat = false;
        Program.RunFrame(player, true);
        Assert.Equal(0f, screen.fadeAlpha);
        RunUntil(() => Time.time >= 3f, true);
        Assert.Equal(0f, screen.fadeAlpha);
        Assert.True(PlayerControllerBPatch.next_blink_time - Time.time > 9.3f);

        RunUntil(() => screen.fadeAlpha == 1f);
        Assert.InRange(Time.time, 3f, 3.3f);
        RunUntil(() => PlayerControllerBPatch.next_blink_time_buffer == 0f);
        Assert.InRange(Time.time, 3f, 8f);
    }

    [Fact]
    public void NoLineOfSightWhileTheEyesShutOrOpen()
    {
        Vector3 ahead = new Vector3(0f, 0f, 10f);
        Assert.True(player.HasLineOfSightToPosition(ahead));

        RunUntil(() => screen.fadeAlpha == 0f);
        Assert.False(player.HasLineOfSightToPosition(ahead));
        Assert.True(new GameObject("Other").AddComponent<PlayerControllerB>().HasLineOfSightToPosition(ahead));
        RunUntil(() => screen.fadeAlpha == 1f);
        Assert.False(player.HasLineOfSightToPosition(ahead));

        RunUntil(() => player.HasLineOfSightToPosition(ahead));
        // 100 units is beyond the stub's range of 60, so this is false whatever the blink state.
        Assert.False(player.HasLineOfSightToPosition(new Vector3(0f, 0f, 100f)));
    }

    [Fact]
    public void TheMeterUnderThePushToTalkIconDrainsAsTheNextBlinkNears()
    {
        TextMeshProUGUI meter = Program.Meter();
        Assert.Same(HUDManager.Instance.controlTipLines[0].font, meter.font);
        Assert.Equal(10f, meter.fontSize);
        Assert.Equal(1f, meter.color.g);

        RunUntil(() => Time.time >= 4f);
        // At 4 s into an 8 to 9 s interval about half remains: 4 of 8 s leaves 5 of 10 cells, and
        // 4 of 9 s leaves about 5.6, which the pattern accepts as 6.
        Assert.Matches("^\\[(▓{5}░{5}|▓{6}░{4})\\]$", meter.text);
        Assert.InRange(meter.color.r, 0.4f, 0.55f);

        player.isPlayerDead = true;
        string text = meter.text;
        RunUntil(() => Time.time >= 7.9f);
        Assert.Equal(text, meter.text);
    }
}
