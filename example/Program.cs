// The start: does BepInEx's and the game's part on the stand-ins in stubs/, runs frames and prints what the player sees.
using BepInEx;
using DontBlink;
using GameNetcodeStuff;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Frame length, so 60 frames advance Time.time by one second.
    /// </summary>
    public const float Step = 1f / 60f;

    public static void Main(string[] args)
    {
        // Arguments are the run length in seconds (default 20), the starting insanity (default 0)
        // and the key presses, all read with the invariant culture.
        float seconds = args.Length > 0 ? Parse(args[0]) : 20f;
        // Presses are comma-separated start+length pairs: "3+1.5,10+0.2" holds the key from 3 s up
        // to 4.5 s and from 10 s up to 10.2 s.
        float[][] presses = args.Length > 2 ? args[2].Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(press => press.Split('+').Select(Parse).ToArray()).ToArray()
                                            : new float[0][];

        // Loading first puts the plugin's hooks in place before BuildScene creates the player and
        // calls hud.Start.
        LoadPlugin();
        PlayerControllerB player = BuildScene();
        player.insanityLevel = args.Length > 1 ? Parse(args[1]) : 0f;
        player.isTypingChat = args.Contains("chat");

        RawImage screen = HUDManager.Instance.playerScreenTexture;
        TextMeshProUGUI meter = Meter();
        string seen = "";

        while (Time.time < seconds)
        {
            // The key is down when Time.time lies in any press window, with the start included and
            // the end excluded.
            bool key_down = presses.Any(press => Time.time >= press[0] && Time.time < press[0] + press[1]);
            RunFrame(player, key_down);

            // fadeDuration stays 0 until the first CrossFadeAlpha call, so "open" shows only
            // before the first blink; after a blink, the reopened screen reads "opening".
            string now = "key " + (key_down ? "down" : "up  ") +
                         " | screen " + (screen.fadeDuration == 0f ? "open" : screen.fadeAlpha == 0f ? "shutting" : "opening") +
                         " | sight " + (player.HasLineOfSightToPosition(new Vector3(0f, 0f, 10f)) ? "yes" : "no ") +
                         " | meter " + meter.text;

            // A line is printed only when this summary changes; the fade and colour figures are
            // left out of the comparison.
            if (now != seen)
                Console.WriteLine(Time.time.ToString("0.000s  ") + now + "  (fade over " + screen.fadeDuration.ToString("0.000s") +
                                  ", meter red " + meter.color.r.ToString("0.00") + " green " + meter.color.g.ToString("0.00") + ")");

            seen = now;
        }
    }

    public static void LoadPlugin()
    {
        // Takes the first type in the DontBlink assembly marked with BepInPlugin; adding it as a
        // component runs its Awake at once through the stub AddComponent.
        Type type = Assembly.Load("DontBlink").GetTypes().First(candidate => candidate.IsDefined(typeof(BepInPlugin)));
        BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
        Console.WriteLine("Loading [" + plugin.Name + " " + plugin.Version + "]");
        new GameObject("BepInEx_Manager").AddComponent(type);
    }

    public static PlayerControllerB BuildScene()
    {
        // Time restarts at zero, so each run or test begins from the same clock.
        Time.time = 0f;
        HUDManager hud = HUDManager.Instance = new GameObject("Systems").AddComponent<HUDManager>();
        hud.PTTIcon = new GameObject("PTTIcon").AddComponent<Image>();
        hud.controlTipLines = new[] { new GameObject("ControlTip1").AddComponent<TextMeshProUGUI>() };
        hud.controlTipLines[0].font = new TMP_FontAsset();
        hud.playerScreenTexture = new GameObject("PlayerScreen").AddComponent<RawImage>();

        GameNetworkManager.Instance = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
        PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        player.maxInsanityLevel = 50f;
        GameNetworkManager.Instance.localPlayerController = player;

        hud.Start();
        return player;
    }

    public static void RunFrame(PlayerControllerB player, bool keyDown)
    {
        // wasPressedThisFrame is derived before isPressed is overwritten, so it is true only on
        // the frame the key goes from up to down.
        KeyControl key = Keyboard.current[ConfigSettings.force_blink_key.Value];
        key.wasPressedThisFrame = keyDown && !key.isPressed;
        key.isPressed = keyDown;

        Time.deltaTime = Step;
        Time.time += Step;
        player.Update();
        HUDManager.Instance.Update();
    }

    public static TextMeshProUGUI Meter()
    {
        // Call this after BuildScene; Find gives null when no child has this name, and reading
        // gameObject then throws.
        return HUDManager.Instance.PTTIcon.transform.Find("BlinkingHUDDisplay").gameObject.GetComponent<TextMeshProUGUI>();
    }

    private static float Parse(string number)
    {
        return float.Parse(number, CultureInfo.InvariantCulture);
    }
}
