// Stands in for the game's HUD and menus: Hud with its crosshair images, MessageHud, EnvMan (the sun), and the
// windows that take keyboard input (Chat, Console, TextInput, Menu, Minimap, InventoryGui).
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public Behaviour m_crosshair;
    public Behaviour m_crosshairBow;

    /// <summary>stand-in only: the HUD switched off by the player.</summary>
    public bool m_userHidden;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateCrosshair(player, player != null && player.IsDrawingBow() ? player.GetAttackDrawPercentage() : 0f);
    }

    /// <summary>Shows the crosshair while there is a living player, and the bow's while a bow is drawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        bool shown = player != null && !player.IsDead() && !m_userHidden;
        m_crosshair.gameObject.SetActive(shown);
        m_crosshairBow.gameObject.SetActive(shown && bowDrawPercentage > 0f);
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;

    private void Awake()
    {
        instance = this;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    /// <summary>stand-in only: the chat's input field has the keyboard.</summary>
    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    /// <summary>stand-in only: set by the host.</summary>
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    /// <summary>stand-in only: set by the host.</summary>
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    /// <summary>stand-in only: set by the host.</summary>
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Minimap : MonoBehaviour
{
    /// <summary>stand-in only: set by the host.</summary>
    public static bool s_open, s_textInput;

    public static bool IsOpen() => s_open;
    public static bool InTextInput() => s_textInput;
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>stand-in only: set by the host.</summary>
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
