// Stand-in for the game's HUDs and camera: Hud (bars, food slots, radial menu, the build menu), MessageHud (messages
// shown to the player), DamageText (floating numbers), EnemyHud (bars over creatures) and GameCamera, and the plain
// buttons the game's windows are made of (GuiButton). Plain: UI holds its values; what would be shown is kept and
// printed to the console.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>A window's button as the game's UI prefabs have it: a Button with its label's Text.</summary>
internal static class GuiButton
{
    public static Button Make(Transform parent, string label, UnityAction onClick)
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(go.transform, false);
        text.AddComponent<Text>().text = label;
        var button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}

public class Hud : MonoBehaviour
{
    /// <summary>The radial menu's setup: the items it offers.</summary>
    public class RadialConfig : ScriptableObject { }

    /// <summary>The radial menu: opened with a setup, closed again.</summary>
    public class RadialMenu : MonoBehaviour
    {
        public RadialConfig m_current;
        public bool m_isOpen;

        public void Open(RadialConfig config, RadialConfig back)
        {
            m_current = config;
            m_isOpen = true;
        }
    }

    public static Hud instance;

    public GameObject m_rootObject;
    public CanvasGroup m_loadingScreen;
    public RectTransform m_healthPanel;
    public Image[] m_foodIcons = new Image[0];
    public Image[] m_foodBars = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public RadialMenu m_radialMenu;
    public RadialConfig m_config;
    public GameObject m_pieceSelectionWindow;

    private bool m_userHidden;
    private int m_staminaFlashes;
    private int m_eitrFlashes;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            // The HUD's root, under which the game's own bars sit and which hides with the HUD.
            m_rootObject = new GameObject("hudroot");
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_radialMenu == null) m_radialMenu = gameObject.AddComponent<RadialMenu>();
        if (m_pieceSelectionWindow == null)
        {
            // The build menu, closed.
            m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
            m_pieceSelectionWindow.transform.SetParent(transform, false);
            m_pieceSelectionWindow.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateFood(Player.m_localPlayer);
    }

    /// <summary>Food slots show each eaten food's icon and time left.</summary>
    private void UpdateFood(Player player)
    {
        if (player == null) return;
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodTime.Length; i++)
        {
            if (m_foodTime[i] == null) continue;
            m_foodTime[i].text = i < foods.Count ? Mathf.CeilToInt(foods[i].m_time).ToString() : "";
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.m_isOpen;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    /// <summary>Opens the build menu with a button for each piece the tool in hand offers (a click picks it), or closes it.</summary>
    public void TogglePieceSelection()
    {
        if (IsPieceSelectionVisible()) { HidePieceSelection(); return; }
        Player player = Player.m_localPlayer;
        foreach (Transform old in m_pieceSelectionWindow.transform)
        {
            old.gameObject.SetActive(false);
            Destroy(old.gameObject);
        }
        foreach (Piece piece in player.GetBuildPieces())
            GuiButton.Make(m_pieceSelectionWindow.transform, Localization.instance.Localize(piece.m_name), () =>
            {
                player.SetSelectedPiece(piece);
                HidePieceSelection();
            });
        m_pieceSelectionWindow.SetActive(true);
    }

    public void HidePieceSelection() => m_pieceSelectionWindow.SetActive(false);

    public void StaminaBarEmptyFlash() { m_staminaFlashes++; }

    public void EitrBarEmptyFlash() { m_eitrFlashes++; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1, Center = 2,
    }

    public static MessageHud instance;

    /// <summary>The centre message on screen.</summary>
    public TMP_Text m_messageText;

    /// <summary>Every message shown, oldest first.</summary>
    private readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool immediate = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        m_messages.Add(shown);
        if (type == MessageType.Center && m_messageText != null) m_messageText.text = shown;
        System.Console.WriteLine("[" + type + "] " + shown);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal, Bonus, Weak,
    }

    public static DamageText instance;

    private readonly List<string> m_texts = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_texts.Add(text);
        System.Console.WriteLine("[" + type + " text] " + text);
    }
}

public class EnemyHud : MonoBehaviour
{
    /// <summary>The bar over one creature.</summary>
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_healthFast;
        public TMP_Text m_name;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 30f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A bar for each living creature near the local player; gone when it is gone.</summary>
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            if (c == null || c.IsDead() || player == null
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui);
                m_huds.Remove(c);
            }
        }
        if (player == null) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            var gui = new GameObject("EnemyHud " + c.m_name);
            gui.transform.SetParent(transform, false);
            m_huds[c] = new HudData { m_character = c, m_gui = gui };
        }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

    /// <summary>The cursor is held by the game while the player plays, and let go while a window is open.</summary>
    private void UpdateMouseCapture()
    {
        bool free = Player.m_localPlayer == null || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
    }

    /// <summary>Zooms with the mouse wheel and follows the local player.</summary>
    public void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() / 100f * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Vector3 look = player.GetLookDir();
        rot = Quaternion.LookRotation(look);
        pos = player.GetEyePoint() - look * m_distance;
    }
}
