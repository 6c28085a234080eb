// Stand-in for the game program: plays Valheim for one player on a world this process hosts, or
// joins as a client of a server that is a peer.
// It loads plug-ins as BepInEx does, makes the vanilla prefabs and fires Jötunn's
// OnVanillaPrefabsAvailable, starts the world, runs frames, carries out the player's actions,
// and saves and loads the world. Other players exist only as peers: what is sent to them is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class ValheimHost
{
    public const float FrameSeconds = 0.1f;
    /// <summary>
    /// The world, its global keys and every character's bag and position are kept together in this
    /// one file in the working directory, while the game keeps a world in its worlds folder and
    /// each character in a file of its own.
    /// </summary>
    public const string SaveFile = "world.sav";
    private const int SaveVersion = 1;

    private static bool s_pluginsLoaded;
    private static readonly Regex s_richText = new Regex("</?(b|i|color|size)(=[^>]*)?>");

    private readonly Dictionary<string, (byte[] Bag, Vector3 Position)> _characters = new Dictionary<string, (byte[], Vector3)>();
    private string _playerName = "Viking";
    private long _nextPeer = 1000;
    private int _logRead, _hudRead, _sentRead;

    // ---- start ------------------------------------------------------------

    // As BepInEx: each [BepInPlugin] type is added to one manager object, then the vanilla
    // prefabs exist and Jötunn says so. Plug-ins keep their state in statics, so this runs once.
    public void LoadPlugins(params Assembly[] assemblies)
    {
        if (s_pluginsLoaded)
        {
            return;
        }
        s_pluginsLoaded = true;
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // Plug-in types are added in the order the given assemblies list them. No plugins folder
        // is scanned and there is no sorting by BepInDependency, as BepInEx does.
        foreach (Type type in assemblies.SelectMany(a => a.GetTypes())
                     .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            manager.AddComponent(type);
        }
        VanillaContent.Make();
        PrefabManager.FireVanillaPrefabsAvailable();
    }

    // A fresh world, or the one the last quit saved. Game.Start runs on the first frame.
    public void StartWorld(bool load)
    {
        StopWorld();
        ZDOMan.instance = new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNet>()._time = 2040.0;
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ObjectDB>();
        new GameObject("_GUI", typeof(InventoryGui), typeof(TextInput), typeof(MessageHud));
        GUIManager.Instance.AveriaSerifBold = new Font { name = "AveriaSerifBold" };
        _characters.Clear();
        List<ZDO> saved = load && File.Exists(SaveFile) ? Load() : new List<ZDO>();
        main.AddComponent<Game>();
        Login(_playerName);
        foreach (ZDO zdo in saved.OrderBy(z => z.m_uid.ID))
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(zdo._prefab);
            if (prefab)
            {
                ZNetView.s_initZDO = zdo;
                Object.Instantiate(prefab, zdo._position, zdo._rotation);
            }
        }
        _hudRead = _sentRead = 0;
    }

    // A fresh world joined as a client of SERVER, a peer: its id is returned. The pieces this
    // client builds are its own.
    public long StartClient(string server)
    {
        StartWorld(load: false);
        return ZNet.instance._serverPeer = Join(server);
    }

    // Everything of the world goes; plug-ins and prefabs stay.
    public void StopWorld()
    {
        foreach (GameObject go in GameObject.s_all.Where(g => g.transform.parent == null && !g._dontDestroy).ToList())
        {
            Object.Destroy(go);
        }
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        Player.m_localPlayer = null;
    }

    // ---- time -------------------------------------------------------------

    public void Frame()
    {
        // Each frame is a fixed tenth of a second of game time, while Unity's Time.deltaTime
        // follows the real frame rate.
        Time.deltaTime = FrameSeconds;
        Time.time += FrameSeconds;
        if (ZNet.instance)
        {
            ZNet.instance._time += FrameSeconds;
        }
        Lifecycle.RunFrame();
        // Pressed keys are cleared after this one frame, so a key is only ever pressed for a
        // single frame and can never be held down across frames as on a real keyboard.
        ZInput.s_down.Clear();
    }

    public void Wait(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds / FrameSeconds); i > 0; i--)
        {
            Frame();
        }
    }

    public void Key(KeyCode key)
    {
        ZInput.s_down.Add(key);
        Frame();
    }

    // ---- the player's bag ---------------------------------------------------

    public Player Player => Player.m_localPlayer;

    // The game's spawn command: N of an item into the bag.
    public string Give(string item, int amount)
    {
        GameObject prefab = ItemPrefab(item);
        if (!prefab || !Player)
        {
            return "No item called " + item;
        }
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        data.m_dropPrefab = prefab;
        return Player.GetInventory().AddItem(data) ? $"{amount} {Name(data)} into the bag" : "The bag is full";
    }

    public string Bag()
    {
        List<ItemDrop.ItemData> items = Player ? Player.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>();
        return items.Count == 0 ? "The bag is empty" : string.Join("\n", items.Select(i => $"{Name(i)} x{i.m_stack} ({i.m_dropPrefab.name})"));
    }

    public string Craft(string item)
    {
        // Any recipe whose item matches is crafted from the bag alone, with no crafting station or
        // station level checked, while in the game a recipe that names a station can only be
        // crafted near one.
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => Matches(r.m_item.gameObject, r.m_item.m_itemData, item));
        if (recipe == null || !Player)
        {
            return "No recipe for " + item;
        }
        string missing = Pay(recipe.m_resources);
        return missing ?? Give(recipe.m_item.name, recipe.m_amount);
    }

    public string Tooltip(string item)
    {
        ItemDrop.ItemData data = BagItem(item);
        return data == null ? "No " + item + " in the bag"
            : Name(data) + "\n" + Shown(ItemDrop.ItemData.GetTooltip(data, 1, false, 0f, -1, false));
    }

    // From the hotbar: offered to the looked-at object first.
    public string Use(string item)
    {
        ItemDrop.ItemData data = BagItem(item);
        if (data == null)
        {
            return "No " + item + " in the bag";
        }
        Player.UseItem(null, data, false);
        return null;
    }

    // ---- building -----------------------------------------------------------

    public string Build(string piece, Vector3? at = null)
    {
        CustomPiece custom = PieceManager.Instance.Pieces.FirstOrDefault(p =>
            string.Equals(p.Config.Name, piece, StringComparison.OrdinalIgnoreCase) || p.PiecePrefab.name == piece);
        if (custom == null || !Player)
        {
            return "Can't build " + piece;
        }
        string missing = Pay(custom.Config.Requirements.Select(r => (r.Item, r.Amount)));
        if (missing != null)
        {
            return missing;
        }
        // The piece is placed at the given point or at the player's own position, with no hammer
        // in hand, no placement check and no nearby station required, unlike building in the game.
        Vector3 position = at ?? Player.transform.position;
        Object.Instantiate(custom.PiecePrefab, position, Quaternion.identity);
        return $"Built {custom.Config.Name} at {position}";
    }

    // Built pieces in build order.
    public List<GameObject> Pieces()
        => Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Select(w => w.GetComponent<ZNetView>())
            .Where(v => v && v.IsValid()).OrderBy(v => v.GetZDO().m_uid.ID).Select(v => v.gameObject).ToList();

    public void Goto(float x, float z)
    {
        if (Player)
        {
            Player.transform.position = new Vector3(x, 0f, z);
        }
    }

    // Looks at piece N (from 1) or the one whose hover text has a line starting with NAME.
    public string Look(string what)
    {
        if (!Player)
        {
            return "Nobody is playing";
        }
        List<GameObject> pieces = Pieces();
        Player._hover = string.IsNullOrEmpty(what) ? null
            : int.TryParse(what, out int n) ? pieces.ElementAtOrDefault(n - 1)
            : pieces.FirstOrDefault(p => HoverText(p).Split('\n').Any(line => Regex.IsMatch(line, "^" + Regex.Escape(what) + @"(\s|$)", RegexOptions.IgnoreCase)));
        return string.IsNullOrEmpty(what) ? "You look away" : Player._hover ? HoverText(Player._hover) : "No piece " + what;
    }

    public string HoverText(GameObject piece)
    {
        Container container = piece.GetComponent<Container>();
        return Shown(container ? container.GetHoverText() : piece.name);
    }

    public string Remove()
    {
        GameObject piece = Player ? Player._hover : null;
        if (!piece)
        {
            return "Look at a piece first";
        }
        Container container = piece.GetComponent<Container>();
        if (container && !container.CanBeRemoved())
        {
            return "It can't be removed now";
        }
        CustomPiece custom = PieceManager.Instance.Pieces.FirstOrDefault(p => piece.name == p.PiecePrefab.name + "(Clone)");
        // Recoverable requirements go straight into the bag here, whereas the game drops the
        // resources of a removed piece on the ground beside it.
        foreach (Jotunn.Configs.RequirementConfig requirement in custom?.Config.Requirements.Where(r => r.Recover) ?? Enumerable.Empty<Jotunn.Configs.RequirementConfig>())
        {
            Give(requirement.Item, requirement.Amount);
        }
        piece.GetComponent<WearNTear>().Destroy();
        return "Removed";
    }

    public string Smash()
    {
        GameObject piece = Player ? Player._hover : null;
        if (!piece)
        {
            return "Look at a piece first";
        }
        piece.GetComponent<WearNTear>().Destroy();
        return "Smashed";
    }

    // ---- the inventory screen and the text box ------------------------------

    public string Open()
    {
        Container container = Player && Player._hover ? Player._hover.GetComponent<Container>() : null;
        if (!container)
        {
            return "Nothing to open";
        }
        container.Interact(Player, false, false);
        return null;
    }

    public void Close() => InventoryGui.instance.Hide();

    public string Put(string item, int amount) => Move(Player ? Player.GetInventory() : null, OpenInventory(), item, amount);

    public string Take(string item, int amount) => Move(OpenInventory(), Player ? Player.GetInventory() : null, item, amount);

    // The first shown button of the windows beside the container whose label is the text, or
    // else holds it.
    public string Click(string label)
    {
        Button[] shown = InventoryGui.instance.m_container.GetComponentsInChildren<Button>();
        Button button = shown.FirstOrDefault(b => string.Equals(Shown(b.GetComponentInChildren<Text>().text).Trim(), label, StringComparison.OrdinalIgnoreCase))
            ?? shown.FirstOrDefault(b => Shown(b.GetComponentInChildren<Text>().text).IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
        if (!button)
        {
            return "No button " + label;
        }
        if (!button.interactable)
        {
            return Shown(button.GetComponentInChildren<Text>().text) + " can't be clicked now";
        }
        button.onClick.Invoke();
        return null;
    }

    public void Type(string text)
    {
        if (TextInput.instance)
        {
            TextInput.instance.Answer(text);
        }
    }

    // ---- the world ------------------------------------------------------------

    public void GlobalKey(string key) => ZoneSystem.instance._globalKeys.Add(key);

    public long Join(string name)
    {
        // A peer is only added to the list and given the next id in turn; no connection or
        // handshake takes place as it does for a peer in the game.
        ZNetPeer peer = new ZNetPeer { m_uid = _nextPeer++, m_playerName = name };
        ZNet.instance._peers.Add(peer);
        return peer.m_uid;
    }

    public void Leave(string name) => ZNet.instance._peers.RemoveAll(p => p.m_playerName == name);

    // A routed call arriving from a peer, its arguments as bytes.
    public void Receive(long sender, string method, byte[] arguments) => ZRoutedRpc.instance.Receive(sender, method, arguments);

    // What was sent to a peer: (method, arguments as bytes).
    public List<(string Method, byte[] Arguments)> SentTo(long peer)
        => ZRoutedRpc.instance.SentToPeers.Where(s => s.Target == peer).Select(s => (s.Method, s.Arguments)).ToList();

    public void Logout()
    {
        if (!Player)
        {
            return;
        }
        InventoryGui.instance.Hide();
        TextInput.instance._receiver = null;
        Remember();
        Object.Destroy(Player.gameObject);
        Player.m_localPlayer = null;
    }

    public void Login(string name)
    {
        Logout();
        _playerName = name;
        GameObject go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        player.m_name = name;
        Player.m_localPlayer = player;
        if (_characters.TryGetValue(name, out var saved))
        {
            player.GetInventory().Load(new ZPackage(saved.Bag));
            go.transform.position = saved.Position;
        }
    }

    public List<string> Scene()
    {
        List<string> lines = new List<string>();
        foreach (GameObject root in GameObject.s_all.Where(g => g.transform.parent == null && !g._dontDestroy && g.activeSelf && !g.name.StartsWith("_")))
        {
            ItemDrop drop = root.GetComponent<ItemDrop>();
            lines.Add(drop ? $"{Name(drop.m_itemData)} x{drop.m_itemData.m_stack} on the ground at {root.transform.position}"
                : $"{root.name} at {root.transform.position}" + (root == Player?.gameObject ? $" ({Player.GetPlayerName()})" : ""));
            foreach (Transform child in root.transform)
            {
                lines.Add($"  {child.name} at {child.position}" + (child.gameObject.activeSelf ? "" : " (hidden)"));
            }
        }
        return lines;
    }

    // The player's bag and place, kept by character name.
    private void Remember()
    {
        ZPackage bag = new ZPackage();
        Player.GetInventory().Save(bag);
        _characters[_playerName] = (bag.GetArray(), Player.transform.position);
    }

    public void Save()
    {
        if (Player)
        {
            Remember();
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(SaveVersion);
        pkg.Write(ZNet.instance._time);
        pkg.Write(ZDOMan.instance._nextId);
        pkg.Write(_playerName);
        pkg.Write(ZoneSystem.instance._globalKeys.Count);
        foreach (string key in ZoneSystem.instance._globalKeys)
        {
            pkg.Write(key);
        }
        pkg.Write(_characters.Count);
        foreach (KeyValuePair<string, (byte[] Bag, Vector3 Position)> character in _characters)
        {
            pkg.Write(character.Key);
            pkg.Write(character.Value.Bag);
            pkg.Write(character.Value.Position);
        }
        pkg.Write(ZDOMan.instance._zdos.Count);
        foreach (ZDO zdo in ZDOMan.instance._zdos.Values)
        {
            zdo.Save(pkg);
        }
        File.WriteAllBytes(SaveFile, pkg.GetArray());
    }

    private List<ZDO> Load()
    {
        ZPackage pkg = new ZPackage(File.ReadAllBytes(SaveFile));
        pkg.ReadInt();
        ZNet.instance._time = pkg.ReadDouble();
        ZDOMan.instance._nextId = pkg.ReadUInt();
        _playerName = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZoneSystem.instance._globalKeys.Add(pkg.ReadString());
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            _characters[pkg.ReadString()] = (pkg.ReadByteArray(), pkg.ReadVector3());
        }
        List<ZDO> zdos = new List<ZDO>();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = ZDO.Load(pkg);
            // Whoever held a piece before is gone; the server takes it.
            zdo._owner = ZDOMan.GetSessionID();
            ZDOMan.instance._zdos[zdo.m_uid] = zdo;
            zdos.Add(zdo);
        }
        return zdos;
    }

    // ---- what the game shows ----------------------------------------------------

    // New log lines, messages on the HUD, and calls sent to other players, since the last look.
    public List<string> News()
    {
        List<string> lines = HostLog.Lines.Skip(_logRead).ToList();
        _logRead = HostLog.Lines.Count;
        if (MessageHud.instance)
        {
            lines.AddRange(MessageHud.instance._shown.Skip(_hudRead).Select(Shown));
            _hudRead = MessageHud.instance._shown.Count;
        }
        if (ZRoutedRpc.instance != null)
        {
            foreach ((long target, string method, byte[] arguments) in ZRoutedRpc.instance.SentToPeers.Skip(_sentRead))
            {
                object[] values = ZRoutedRpc.instance.ReadValues(method, arguments);
                lines.Add($"-> {ZNet.instance.GetPeer(target)?.m_playerName}: {method}({string.Join(", ", values.Select(v => v is ZPackage p ? $"<{p.GetArray().Length} bytes>" : v))})");
            }
            _sentRead = ZRoutedRpc.instance.SentToPeers.Count;
        }
        return lines;
    }

    public string TextBox()
    {
        TextInput input = TextInput.instance;
        return TextInput.IsVisible() ? $"Text box \"{Shown(input._topic)}\" (up to {input._limit}): {input._receiver.GetText()}" : null;
    }

    // The open container's items, then the windows beside it: texts, and buttons as [label]
    // or [label (off)].
    public List<string> Window()
    {
        List<string> lines = new List<string>();
        if (!InventoryGui.IsVisible())
        {
            return lines;
        }
        List<ItemDrop.ItemData> items = OpenInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>();
        lines.Add($"{Shown(InventoryGui.instance.CurrentContainer?.m_name)}: {(items.Count == 0 ? "empty" : string.Join(", ", items.Select(i => $"{Name(i)} x{i.m_stack}")))}");
        // Buttons side by side share a line; a list row (a wide button) has one of its own.
        string buttons = "";
        Transform row = null;
        foreach (GameObject go in InventoryGui.instance.m_container.gameObject.Tree(false))
        {
            Button button = go.GetComponent<Button>();
            Text text = go.GetComponent<Text>();
            bool wide = button && ((RectTransform)go.transform).sizeDelta.x >= 200f;
            if ((text && !go.GetComponentInParent<Button>() && text.text.Length > 0) || wide || (button && go.transform.parent != row))
            {
                if (buttons.Length > 0)
                {
                    lines.Add(buttons.TrimEnd());
                }
                buttons = "";
                row = null;
            }
            if (button)
            {
                buttons += $"[{Shown(button.GetComponentInChildren<Text>().text)}{(button.interactable ? "" : " (off)")}] ";
                row = wide ? null : go.transform.parent;
            }
            else if (text && !go.GetComponentInParent<Button>() && text.text.Length > 0)
            {
                lines.AddRange(Shown(text.text).Split('\n'));
            }
        }
        if (buttons.Length > 0)
        {
            lines.Add(buttons.TrimEnd());
        }
        return lines;
    }

    // What a player reads: rich-text tags rendered away, $tokens localized.
    public static string Shown(string text) => s_richText.Replace(Localization.instance.Localize(text), "");

    // ---- helpers ------------------------------------------------------------------

    private static string Name(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    private static bool Matches(GameObject prefab, ItemDrop.ItemData data, string item)
        => string.Equals(prefab.name, item, StringComparison.OrdinalIgnoreCase) || string.Equals(Name(data), item, StringComparison.OrdinalIgnoreCase);

    private static GameObject ItemPrefab(string item)
        => ObjectDB.instance.m_items.FirstOrDefault(p => Matches(p, p.GetComponent<ItemDrop>().m_itemData, item));

    private ItemDrop.ItemData BagItem(string item)
        => Player ? Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && Matches(i.m_dropPrefab, i, item)) : null;

    // Takes the requirements from the bag, or says what is missing and takes nothing.
    private string Pay(IEnumerable<(string Item, int Amount)> requirements)
    {
        Inventory bag = Player.GetInventory();
        List<(ItemDrop.ItemData Data, int Amount)> cost = requirements.Select(r => (ItemPrefab(r.Item).GetComponent<ItemDrop>().m_itemData, r.Amount)).ToList();
        foreach ((ItemDrop.ItemData data, int amount) in cost.Where(c => bag.CountItems(c.Data.m_shared.m_name) < c.Amount))
        {
            return $"Needs {amount} {Name(data)}";
        }
        cost.ForEach(c => bag.RemoveItem(c.Data.m_shared.m_name, c.Amount));
        return null;
    }

    private static Inventory OpenInventory()
        => InventoryGui.IsVisible() && InventoryGui.instance.CurrentContainer ? InventoryGui.instance.CurrentContainer.GetInventory() : null;

    private string Move(Inventory from, Inventory to, string item, int amount)
    {
        if (from == null || to == null)
        {
            return "Open a container first";
        }
        ItemDrop.ItemData data = from.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && Matches(i.m_dropPrefab, i, item));
        if (data == null)
        {
            return "No " + item + " there";
        }
        ItemDrop.ItemData moved = data.Clone();
        moved.m_stack = Math.Min(amount, from.CountItems(data.m_shared.m_name));
        if (!to.CanAddItem(moved))
        {
            return "No room for it";
        }
        from.RemoveItem(data.m_shared.m_name, moved.m_stack);
        to.AddItem(moved);
        return $"Moved {moved.m_stack} {Name(moved)}";
    }
}
