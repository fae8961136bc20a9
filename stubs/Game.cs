// Stand-in for Lethal Company's classes that the plugin patches and reads; the patched methods are the game's hooks, kept from inlining.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public QuickMenuManager quickMenuManager;
        public float insanityLevel;
        public float maxInsanityLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        /// <summary>
        /// Only distance counts here and width and proximityAwareness are ignored, while the game's
        /// method also tests view angle and blocking geometry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            return Vector3.Distance(transform.position, pos) < range;
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public Image PTTIcon;
    public TextMeshProUGUI[] controlTipLines;
    public RawImage playerScreenTexture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}
