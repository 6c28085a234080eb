// Stand-in for Valheim's characters, screens and world managers: Character, Humanoid, Player,
// InventoryGui, TextInput and TextReceiver, MessageHud, Menu, Console, Chat, ZInput, Game and
// PlayerProfile, EnvMan, ZoneSystem and GlobalKeys, Localization, WearNTear, RandomFlyingBird.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Minimal Valheim game objects that keep their static instances from Awake. Item use tries the
/// looked-at container, then eats a consumable. Text answers go to the waiting receiver, and
/// messages are only collected in a list.
/// </summary>
public class Character : MonoBehaviour
{
    public string m_name = "";

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    public virtual GameObject GetHoverObject() => null;

    // Offers the item to the looked-at container first; else a consumable is eaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        GameObject hover = GetHoverObject();
        Container container = hover ? hover.GetComponentInParent<Container>() : null;
        if (container && container.UseItem(this, item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && inventory.RemoveOneItem(item))
        {
            Message(MessageHud.MessageType.Center, "You ate " + item.m_shared.m_name);
            return;
        }
        Message(MessageHud.MessageType.Center, "You can't use " + item.m_shared.m_name + " here");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    internal GameObject _hover;

    public string GetPlayerName() => m_name;

    public override GameObject GetHoverObject() => _hover;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    internal TextReceiver _receiver;
    internal string _topic;
    internal int _limit;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance && instance._receiver != null;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        _receiver = sender;
        _topic = topic;
        _limit = charLimit;
    }

    // The player's answer: cut to the limit, \n typed as a new line, handed to the waiting receiver.
    internal void Answer(string text)
    {
        TextReceiver receiver = _receiver;
        _receiver = null;
        if (_limit > 0 && text.Length > _limit)
        {
            text = text.Substring(0, _limit);
        }
        receiver?.SetText(text.Replace("\\n", "\n"));
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    // The container panel; windows beside it hang under it.
    public RectTransform m_container;
    private Container m_currentContainer;
    private bool _visible;

    private void Awake()
    {
        instance = this;
        GameObject panel = new GameObject("Container", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        m_container = (RectTransform)panel.transform;
    }

    public static bool IsVisible() => instance && instance._visible;

    internal Container CurrentContainer => m_currentContainer;

    public void Show(Container container, int activeGroup = 1)
    {
        Hide();
        _visible = true;
        m_currentContainer = container;
        if (container)
        {
            container.SetInUse(true);
        }
    }

    public void Hide()
    {
        if (m_currentContainer)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        _visible = false;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    internal readonly List<string> _shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
    {
        // The message is only stored in _shown, localized first by default, whereas Valheim's hud
        // displays it on screen.
        _shown.Add($"[{type}] " + (localize ? Localization.instance.Localize(text) : text));
    }
}

// No menu, console or chat is ever shown in the stand-in.
public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    public bool HasFocus() => false;
}

public static class ZInput
{
    // The keys pressed this frame.
    internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);
}

public class PlayerProfile
{
    private readonly long _id;

    /// <summary>
    /// The ID is the Animator hash of the name, so equal names always give equal IDs, whereas
    /// Valheim's profile keeps its own stored player ID.
    /// </summary>
    internal PlayerProfile(string name)
    {
        _id = Animator.StringToHash(name);
    }

    public long GetPlayerID() => _id;
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        HostLog.Add("[Info   : Valheim] Game started");
    }

    // One profile per character name.
    public PlayerProfile GetPlayerProfile() => new PlayerProfile(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public long m_dayLengthSec = 1800;

    private void Awake()
    {
        instance = this;
    }

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public enum GlobalKeys { TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    internal readonly HashSet<string> _globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key) => _globalKeys.Contains(key.ToString());
}

// $tokens are replaced by their names; an unknown token stays as it is.
public class Localization
{
    public static Localization instance { get; } = new Localization();

    internal readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m => _words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;
    // The model shown while the piece is new and undamaged.
    public GameObject m_new;

    // Removed by its builder or destroyed by damage: the listeners hear of it, then ZDO and object go.
    internal void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetView view = GetComponent<ZNetView>();
        if (view)
        {
            view.Destroy();
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

public class RandomFlyingBird : MonoBehaviour
{
    public bool m_singleModel;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
}
