// Stand-in for the game's console, chat, menus and input (global namespace, plus Valheim.SettingsGui):
// Terminal with its console commands, Console, Chat, FejdStartup, Menu, UnifiedPopup, TextInput, TextViewer,
// Settings, ServerOptionsGUI, ZInput and the interaction interfaces. Plain: the console runs the commands
// registered in it and prints their output on standard output; menus and popups keep whether they are shown; the pause
// menu's Logout goes to the main menu, whose Start brings the character back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

/// <summary>A text console: commands by name, and the lines it printed.</summary>
public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();
    protected bool m_focused;

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate bool ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>A console command: made, it registers itself by its name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleEventFailable m_actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
            : this(command, description, (ConsoleEvent)null, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher)
        {
            m_actionFailable = action;
        }

        /// <summary>Runs the command unless it is a cheat and cheats are off.</summary>
        public bool RunAction(ConsoleEventArgs args)
        {
            if (IsCheat && !args.Context.IsCheatsEnabled())
            {
                args.Context.AddString("Cheats are not enabled: " + Command + " needs devcommands.");
                return false;
            }
            if (m_actionFailable != null) return m_actionFailable(args);
            m_action?.Invoke(args);
            return true;
        }
    }

    static Terminal() => InitTerminal();

    /// <summary>The game's own commands that the mod's jobs use: help, devcommands, spawn, tame and skiptime.</summary>
    private static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values)
                if (!c.IsSecret && (!c.IsCheat || args.Context.IsCheatsEnabled())) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "[name] [amount] - spawns a prefab in front of the player", args =>
        {
            if (args.Length < 2) { args.Context.AddString("Usage: spawn <prefab> [amount]"); return; }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(args[1]);
            if (prefab == null) { args.Context.AddString("Missing object " + args[1]); return; }
            int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            Player player = Player.m_localPlayer;
            Vector3 at = player != null ? player.transform.position + player.transform.forward * 2f + Vector3.up : Vector3.zero;
            for (int i = 0; i < amount; i++) Instantiate(prefab, at, Quaternion.identity);
            args.Context.AddString("Spawning object " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("tame", "Tame all creatures in area", args => Tameable.TameAllInArea(Player.m_localPlayer.transform.position, 20f), isCheat: true);
        new ConsoleCommand("skiptime", "[gameseconds] Skips head in seconds", args =>
        {
            double time = ZNet.instance.GetTimeSeconds() + (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 240f);
            ZNet.instance.SetNetTime(time);
            args.Context.AddString("Skipping " + (args.Length > 1 ? args[1] : "240") + "s , Day:" + EnvMan.instance.GetDay(time));
        }, isCheat: true);
    }

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>Runs one line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    /// <summary>Keeps the line and shows it on standard output.</summary>
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public void Print(string text) => AddString(text);
    public bool HasFocus() => m_focused;
}

/// <summary>The console window (F5).</summary>
public class Console : Terminal
{
    private static Console m_instance;
    private bool m_visible;
    public static Console instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
}

/// <summary>The chat window: keeps and prints what is said.</summary>
public class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

/// <summary>The main menu scene: character and world lists.</summary>
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;
    public GameObject m_mainMenu;

    private void Awake()
    {
        m_instance = this;
        if (m_mainMenu == null)
        {
            m_mainMenu = new GameObject("MainMenu");
            m_mainMenu.transform.SetParent(transform, false);
            GuiButton.Make(m_mainMenu.transform, "Start", OnStartGame);
        }
    }

    /// <summary>Start: the saved character comes back into the world it left (this machine's), and the main menu goes.</summary>
    private void OnStartGame()
    {
        Destroy(gameObject);
        Game.instance.RequestRespawn(0f);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Start()
    {
        UpdateCharacterList();
        UpdateWorldList(true);
    }

    /// <summary>The start scene, as the game loads it when it starts and after a logout: the main menu with its popups
    /// and its text input.</summary>
    public static GameObject LoadStartScene()
    {
        var menu = new GameObject("_StartMenu");
        menu.AddComponent<FejdStartup>();
        menu.AddComponent<UnifiedPopup>();
        menu.AddComponent<TextInput>();
        return menu;
    }

    private void UpdateCharacterList() => SaveSystem.InvalidateCache();
    private void UpdateWorldList(bool centerSelection) => SaveSystem.InvalidateCache();
}

/// <summary>The in-game pause menu, with its Logout button. Escape opens it unless a window takes that Escape.</summary>
public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    public static Menu instance => m_instance;
    public GameObject m_gamepadRoot;
    public Valheim.SettingsGui.GamepadMapController m_gamepadMapController;
    private GameObject m_root;
    /// <summary>Whether a window that Escape closes (the large map among them) was open at the end of the last frame.</summary>
    private bool m_windowWasOpen;

    private void Awake()
    {
        m_instance = this;
        m_root = new GameObject("Menu", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
        GuiButton.Make(m_root.transform, "Logout", OnLogout);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || FejdStartup.instance != null) return;
        // A window open now, or one that this Escape closed earlier in the frame, takes it.
        if (IsVisible()) Hide();
        else if (!m_windowWasOpen && !WindowOpen()) Show();
    }

    private void LateUpdate() => m_windowWasOpen = WindowOpen();

    private static bool WindowOpen() => InventoryGui.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();

    /// <summary>Logout: the character and the world are saved and the main menu comes.</summary>
    private void OnLogout()
    {
        Hide();
        Game.instance.Logout();
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_root.activeSelf;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
}

public delegate void PopupButtonCallback();

/// <summary>A popup: its header and text.</summary>
public class PopupBase
{
    public string headerText;
    public string text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback yesCallback;
    public PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool showCloseButton = false)
    {
        headerText = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

/// <summary>The stack of popups on screen; the top one is printed when pushed.</summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();
    /// <summary>The one of the scene this one's came over (the world's, under the start scene after a logout).</summary>
    private UnifiedPopup m_under;

    private void Awake()
    {
        m_under = instance;
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = m_under;
    }

    public static bool IsAvailable() => instance != null;

    public static void Push(PopupBase popup)
    {
        if (instance == null) return;
        instance.m_popups.Push(popup);
        System.Console.WriteLine("[popup] " + popup.headerText + ": " + popup.text);
    }

    public static void Pop()
    {
        if (instance != null && instance.m_popups.Count > 0) instance.m_popups.Pop();
    }
}

/// <summary>The text entry dialog: asks a receiver for its text, and hands back what was typed in its field when Enter is
/// pressed (Escape leaves it).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;
    private bool m_visible;
    public string m_topic = "";
    public TMPro.TMP_InputField m_inputField;
    /// <summary>The one of the scene this one's came over (the world's, under the start scene after a logout).</summary>
    private TextInput m_under;

    private void Awake()
    {
        m_under = instance;
        instance = this;
        if (m_inputField == null) m_inputField = gameObject.AddComponent<TMPro.TMP_InputField>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = m_under;
    }

    private void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Return)) OnEnter();
        else if (Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        string text = sign.GetText() ?? "";
        m_inputField.text = text.Length > charLimit ? text.Substring(0, charLimit) : text;
        m_visible = true;
    }

    /// <summary>Ends the dialog with the text typed.</summary>
    public void OnEnter()
    {
        m_visible = false;
        m_queuedSign?.SetText(m_inputField.text);
        m_queuedSign = null;
    }
}

/// <summary>The full-screen text viewer (runestones, intro).</summary>
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private bool m_visible;
    private void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

/// <summary>The settings screen.</summary>
public class Settings : MonoBehaviour
{
    public static Settings instance;
    private void Awake() => instance = this;
    public static bool IsSteamRunningOnSteamDeck() => false;
}

/// <summary>The world modifiers screen of the menu.</summary>
public class ServerOptionsGUI : MonoBehaviour
{
    /// <summary>One line per global key the world has set.</summary>
    public static string GetWorldModifierSummary(IEnumerable<string> keys, bool alwaysShort = false, string divider = ", ")
        => string.Join(divider, keys);
}

public enum GamepadType { None, Xbox, PlayStation, SteamDeck, Generic }
public enum GamepadGlyphs { Auto, Xbox, PlayStation }

/// <summary>A controller layout.</summary>
public class BaseLayout
{
    public string Name;
    public BaseLayout(string name) { Name = name; }
    public override string ToString() => Name;
}

public class AllLayouts : BaseLayout
{
    public AllLayouts() : base("All") { }
}

namespace Valheim.SettingsGui
{
    public enum GamepadMapType { Default, PS, SteamDeck }

    /// <summary>The picture of the controller with its buttons' names.</summary>
    public class GamepadMapController : MonoBehaviour
    {
        public BaseLayout m_layout;
        public GamepadMapType m_type;

        public void Show(BaseLayout layout, GamepadMapType type)
        {
            m_layout = layout;
            m_type = type;
        }

        public static GamepadMapType GetType(GamepadType connected, GamepadGlyphs glyphs, bool steamDeck)
            => steamDeck ? GamepadMapType.SteamDeck : glyphs == GamepadGlyphs.PlayStation || connected == GamepadType.PlayStation ? GamepadMapType.PS : GamepadMapType.Default;
    }
}

/// <summary>The game's input: named buttons over the engine's keys.</summary>
public class ZInput : MonoBehaviour
{
    public static ZInput instance;

    public class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
        /// <summary>The keyboard key, for the keyboard's buttons; null for the pad's.</summary>
        public KeyCode? Key;
        public ButtonDef(string name, KeyCode? key, string binding)
        {
            Name = name;
            Key = key;
            ButtonAction = new InputAction(name, binding);
        }
    }

    /// <summary>An entry of the controller diagram: a button's name in a layout.</summary>
    private class PresentationKey
    {
        public string Name { get; }
        public BaseLayout Layout { get; }
        public PresentationKey(string name, BaseLayout layout) { Name = name; Layout = layout; }
        public override bool Equals(object obj) => obj is PresentationKey k && k.Name == Name && Equals(k.Layout, Layout);
        public override int GetHashCode() => HashCode.Combine(Name, Layout);
    }

    /// <summary>What the diagram shows for it.</summary>
    private class PresentationValue
    {
        public string Name { get; }
        public string Path { get; }
        public bool Alternative { get; }
        public bool ShowHints { get; }
        public PresentationValue(string name, string path, bool alternative, bool showHints)
        {
            Name = name; Path = path; Alternative = alternative; ShowHints = showHints;
        }
    }

    private static readonly BaseLayout s_defaultLayout = new BaseLayout("Default");
    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private Dictionary<PresentationKey, PresentationValue> m_presentationButtons = new Dictionary<PresentationKey, PresentationValue>();
    private static readonly HashSet<string> s_reset = new HashSet<string>();

    public static GamepadType ConnectedGamepadType => GamepadType.None;
    public static GamepadGlyphs CurrentGlyph => GamepadGlyphs.Auto;
    public static Vector3 pointerPosition => Input.mousePosition;

    private void Awake()
    {
        instance = this;
        foreach (var kv in new Dictionary<string, KeyCode>
        {
            { "Use", KeyCode.E }, { "Jump", KeyCode.Space }, { "Hide", KeyCode.R }, { "Inventory", KeyCode.Tab },
            { "Map", KeyCode.M }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
            { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
            { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "Dodge", KeyCode.LeftAlt },
            { "AltPlace", KeyCode.LeftShift }, { "Remove", KeyCode.Mouse2 }, { "BuildMenu", KeyCode.Mouse1 }
        })
            m_buttons[kv.Key] = new ButtonDef(kv.Key, kv.Value, "<Keyboard>/" + kv.Value.ToString().ToLowerInvariant());
        // The pad's default layout: one binding per action.
        foreach (var kv in new Dictionary<string, string>
        {
            { "JoyUse", "buttonWest" }, { "JoyJump", "buttonSouth" }, { "JoyDodge", "buttonEast" }, { "JoyBlock", "leftShoulder" },
            { "JoyAttack", "rightShoulder" }, { "JoySecondaryAttack", "rightTrigger" }, { "JoyCrouch", "leftStickPress" },
            { "JoyGP", "leftTrigger" }, { "JoyRadial", "dpad/up" }, { "JoyInventory", "buttonNorth" }, { "JoyMenu", "start" },
            { "JoyMap", "select" }, { "JoySit", "dpad/down" }, { "JoyHide", "rightStickPress" }, { "JoyRun", "leftStickPress" },
            { "JoyAltKeys", "leftTrigger" }, { "JoyChat", "select" }, { "JoyToggleHUD", "dpad/left" }, { "JoyCamZoomIn", "dpad/up" },
            { "JoyCamZoomOut", "dpad/down" }, { "JoyMiniMapZoomIn", "dpad/right" }, { "JoyMiniMapZoomOut", "dpad/left" },
            { "JoyAutoPickup", "rightStickPress" }, { "JoyHotbarLeft", "dpad/left" }, { "JoyHotbarRight", "dpad/right" },
            { "JoyHotbarUse", "dpad/down" }, { "JoyButtonY", "buttonNorth" }, { "JoyButtonB", "buttonEast" }
        })
            m_buttons[kv.Key] = new ButtonDef(kv.Key, null, "<Gamepad>/" + kv.Value);
        UpdateGamepadInputLayout(true);
    }

    private void LateUpdate() => s_reset.Clear();

    /// <summary>Fills the diagram with the layout's buttons.</summary>
    private void UpdateGamepadInputLayout(bool force)
    {
        m_presentationButtons.Clear();
        foreach (ButtonDef b in m_buttons.Values)
            if (b.Key == null) m_presentationButtons[new PresentationKey(b.Name, s_defaultLayout)] = new PresentationValue(b.Name, b.ButtonAction.bindings[0].effectivePath, false, true);
    }

    public static BaseLayout GetActiveLayout() => s_defaultLayout;

    private static bool Pressed(string name, Func<KeyCode, bool> test)
        => instance != null && !s_reset.Contains(name) && instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.Key != null && test(b.Key.Value);

    public static bool GetButton(string name) => Pressed(name, Input.GetKey);
    public static bool GetButtonDown(string name) => Pressed(name, Input.GetKeyDown);
    public static void ResetButtonStatus(string name) => s_reset.Add(name);
    private static bool s_padInUse;
    /// <summary>
    /// Whether the player plays with the pad: one is plugged in and it was the last device used (a pad control off
    /// rest makes it so; a key, a mouse button or the mouse's motion ends it).
    /// </summary>
    public static bool IsGamepadActive()
    {
        Gamepad pad = Gamepad.current;
        if (pad == null || !pad.added) return s_padInUse = false;
        if (pad.allControls.Any(c => c is AxisControl a && !c.synthetic && Math.Abs(a.ReadValue()) >= 0.5f)) s_padInUse = true;
        else if (Keyboard.current.allKeys.Any(k => k.isPressed) || Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed
            || Mouse.current.delta.ReadValue() != Vector2.zero) s_padInUse = false;
        return s_padInUse;
    }
    public static float GetJoyRightStickX() => 0f;
    /// <summary>The mouse wheel's turn this frame.</summary>
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    /// <summary>The mouse's motion this frame.</summary>
    public static Vector2 GetMouseDelta() => Mouse.current.delta.ReadValue();
}
