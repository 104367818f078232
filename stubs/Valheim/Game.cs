// Stand-in for the rest of the game the plugin touches: the HUD and its windows (Hud, MessageHud,
// EnemyHud, InventoryGui, Menu, StoreGui, TextInput), chat, signs and portals as text receivers,
// the main menu (FejdStartup) and intro (CinematicsManager), localization, pieces, cooking
// stations, ships, camera and controller input, the cursor, the console, terrain heights, and
// Splatform's PlatformUserID. Lines for the host's output go through GameLog.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Splatform
{
    public struct PlatformUserID { }
}

public static class GameLog
{
    public static event Action<string, string> Line;
    public static void Write(string kind, string text) => Line?.Invoke(kind, text);
}

// Placeholder art: a square sprite per name, made once: grey above (where the player icon has
// its sword and shield), red below (its body).
public static class GameArt
{
    private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

    public static Sprite Get(string name)
    {
        if (Sprites.TryGetValue(name, out Sprite s)) return s;
        var tex = new Texture2D(32, 32);
        var px = new Color32[32 * 32];
        for (int i = 0; i < px.Length; i++) px[i] = i >= 16 * 32 ? new Color32(200, 200, 200, 255) : new Color32(220, 40, 40, 255);
        tex.SetPixels32(px);
        s = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return Sprites[name] = s;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private bool m_userHidden;
    public bool m_pieceSelectionVisible;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => GameLog.Write("hud", text);
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private float m_maxShowDistance = 30f;
}

public class InventoryGui : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Sign : MonoBehaviour, TextReceiver
{
    public string GetText() => GetComponent<ZNetView>().GetZDO().GetString("text");
    public void SetText(string text) { GetComponent<ZNetView>().GetZDO().Set("text", text); GameLog.Write("game", "sign text: " + text); }
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public string GetText() => GetComponent<ZNetView>().GetZDO().GetString("tag");
    public void SetText(string text) { GetComponent<ZNetView>().GetZDO().Set("tag", text); GameLog.Write("game", "portal tag: " + text); }
}

// The text box the game opens for signs and portals: a panel with one input field.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private GameObject m_panel;
    private TMP_InputField m_inputField;
    private TextReceiver m_queuedSign;

    public void Build(Transform hud)
    {
        m_panel = new GameObject("TextInput", typeof(RectTransform), typeof(Image));
        m_panel.transform.SetParent(hud, false);
        var rt = (RectTransform)m_panel.transform;
        rt.sizeDelta = new Vector2(500f, 160f);
        m_panel.GetComponent<Image>().sprite = GameArt.Get("panel_bkg");
        var field = new GameObject("InputField", typeof(RectTransform), typeof(Image));
        field.transform.SetParent(rt, false);
        ((RectTransform)field.transform).sizeDelta = new Vector2(460f, 40f);
        m_inputField = field.AddComponent<TMP_InputField>();
        m_panel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        // The topic and charLimit arguments are ignored in this stub, where the game shows the
        // topic and limits the field's length.
        m_queuedSign = sign;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
        EventSystem.current?.SetSelectedGameObject(m_inputField.gameObject);
    }

    public void Type(string text) => m_inputField.text = text;
    public string Text => m_inputField.text;

    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        m_queuedSign = null;
        EventSystem.current?.SetSelectedGameObject(null);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
    public void AddString(string text) => GameLog.Write("chat", text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position)
    {
        // This stub adds the ping straight to the local map, where the game sends it to every
        // player as a routed chat message.
        Player p = Player.m_localPlayer;
        if (Minimap.instance != null) Minimap.instance.AddPing(position, p != null ? p.GetPlayerName() : "");
        GameLog.Write("game", "ping at " + position);
    }
}

public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager s_instance;
    public bool m_introOnStartup = true;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        CinematicsManager cm = CinematicsManager.s_instance;
        GameLog.Write("game", cm != null && cm.m_introOnStartup ? "intro video plays" : "intro video skipped");
    }

    // The main menu: a column of buttons with TextMesh Pro captions, as the game's has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
        m_mainMenu = new GameObject("MainMenu", typeof(RectTransform));
        m_mainMenu.AddComponent<Canvas>();
        var column = new GameObject("Buttons", typeof(RectTransform));
        column.transform.SetParent(m_mainMenu.transform, false);
        ((RectTransform)column.transform).sizeDelta = new Vector2(240f, 400f);
        ((RectTransform)column.transform).anchoredPosition = new Vector2(-600f, 0f);
        column.AddComponent<VerticalLayoutGroup>().spacing = 10f;
        string[] captions = { "Start game", "Settings", "Show player.log", "Exit" };
        for (int i = 0; i < captions.Length; i++)
        {
            var b = new GameObject("Button" + i, typeof(RectTransform), typeof(Image), typeof(Button));
            b.transform.SetParent(column.transform, false);
            ((RectTransform)b.transform).sizeDelta = new Vector2(240f, 40f);
            b.AddComponent<EventTrigger>();
            string caption = captions[i];
            b.GetComponent<Button>().onClick.AddListener(() => GameLog.Write("game", "menu: " + caption));
            var t = new GameObject("Text", typeof(RectTransform));
            t.transform.SetParent(b.transform, false);
            UI_Stretch((RectTransform)t.transform);
            t.AddComponent<TextMeshProUGUI>().text = caption;
        }
    }

    private static void UI_Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; }

    public void Boot() { Start(); SetupGui(); }
}

public class Localization
{
    public static Localization instance;
    public string m_language = "English";
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["enemy_eikthyr"] = "Eikthyr", ["enemy_greyling"] = "Greyling", ["enemy_wolf"] = "Wolf",
        ["enemy_troll"] = "Troll", ["enemy_boar"] = "Boar", ["ship_karve"] = "Karve",
        ["piece_sign"] = "Sign", ["hud_mapday"] = "Death", ["enemy_gdking"] = "The Elder",
    };

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text;
        return Words.TryGetValue(text.Substring(1), out string w) ? w : "[" + text + "]";
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Switch : MonoBehaviour
{
}

public class CookingStation : MonoBehaviour
{
    private readonly List<string> m_slots = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnUseItem(Humanoid user, ItemDrop.ItemData item) => OnAddFoodSwitch(null, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Humanoid user)
    {
        // This stub hands out any filled slot at once, where the game gives back only items that
        // have finished cooking.
        if (m_slots.Count == 0) return false;
        GameLog.Write("game", "took cooked " + m_slots[0]);
        m_slots.RemoveAt(0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        // This stub takes any item into a fixed three slots with no check that the station can
        // cook it, where the game refuses items it has no conversion for.
        if (item == null || m_slots.Count >= 3) return false;
        m_slots.Add(item.m_shared.m_name);
        GameLog.Write("game", "cooking " + item.m_shared.m_name);
        return true;
    }

    public bool AddFood(Humanoid user, ItemDrop.ItemData item) => OnAddFoodSwitch(null, user, item);
}

public class Ship : MonoBehaviour
{
    private readonly List<Player> m_players = new List<Player>();

    public static Ship GetLocalShip()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return null;
        foreach (Ship s in FindObjectsOfType<Ship>()) if (s.m_players.Contains(p)) return s;
        return null;
    }

    public void Board(Player p) { if (!m_players.Contains(p)) m_players.Add(p); }
    public void Leave(Player p) => m_players.Remove(p);

    public void MoveTo(Vector3 pos)
    {
        Vector3 d = pos - transform.position;
        transform.position = pos;
        foreach (Player p in m_players) p.transform.position += d;
        GetComponent<ZNetView>()?.GetZDO()?.SetPosition(pos);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_mouseCaptured;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        // This stub always captures the mouse and hides the cursor, where the game frees the
        // cursor while menus, the map or other windows are open.
        m_mouseCaptured = true;
        ZCursor.Hide();
    }

    public void Tick() => UpdateMouseCapture();
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look) => !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible();

    // The game's per-frame input: controls and mouse look reach the player when input is taken.
    public void Tick(Player p)
    {
        if (!TakeInput(true)) return;
        bool attack = Input.GetMouseButtonDown(0), block = Input.GetMouseButton(1);
        p.SetControls(Vector3.zero, attack, attack, false, false, block, block, false, false, false, false, false);
        p.SetMouseLook(Vector2.zero);
    }
}

public static class ZCursor
{
    public static void Show() { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
    public static void Hide() { Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked; }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// This stub's height is a smooth sine surface between 35 and 45, unlike the game's biome-based
    /// noise.
    /// </summary>
    public float GetHeight(float x, float z) => 40f + 5f * (float)(Math.Sin(x / 60.0) * Math.Cos(z / 60.0));
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    /// <summary>
    /// This stub's ground height comes from the generator, where the game casts a ray down onto the
    /// loaded terrain.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
}

// A game button's click sound: the prefab made when it is pressed.
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

// A sound effect object: the host plays (prints) and removes each one made.
public class ZSFX : MonoBehaviour
{
    internal override Component CloneFor(GameObject owner)
    {
        GameLog.Write("sound", owner.name);
        return base.CloneFor(owner);
    }
}
