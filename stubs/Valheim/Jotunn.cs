// Stand-in for Jötunn, the modding library: piece and item configs, custom pieces and items
// cloned from vanilla prefabs, the prefab, piece, item and GUI managers, and the network
// compatibility attribute (one process here, so nothing to compare).
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>
    /// Jötunn's config, entity and manager types, cut down to what one process needs. Custom pieces
    /// and items are cloned from registered prefabs under a hidden holder. The managers record them
    /// in lists and in PrefabManager.Added, and the GUI helpers build bare RectTransform objects.
    /// </summary>
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        // Admin-only entries would be pushed from the server; in one process there is no one to sync.
        public bool? IsAdminOnly;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int Amount = 1;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }

        public PieceConfig Config { get; }
    }

    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            if (itemConfig.Icon)
            {
                shared.m_icons = new[] { itemConfig.Icon };
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public ItemConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> Vanilla = new Dictionary<string, GameObject>();
        internal readonly Dictionary<string, GameObject> Added = new Dictionary<string, GameObject>();
        private GameObject _holder;

        public GameObject GetPrefab(string name)
        {
            return Added.TryGetValue(name, out GameObject prefab) || Vanilla.TryGetValue(name, out prefab) ? prefab : null;
        }

        // Clones live under an inactive holder, so none of them ever wakes.
        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (!_holder)
            {
                _holder = new GameObject("Jotunn_ClonedPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), _holder.transform);
            clone.name = name;
            return clone;
        }

        internal static void FireVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        /// <summary>
        /// Always returns true, even for a piece already added, whereas Jötunn warns and returns
        /// false for a duplicate.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            Pieces.Add(customPiece);
            PrefabManager.Instance.Added[customPiece.PiecePrefab.name] = customPiece.PiecePrefab;
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            PrefabManager.Instance.Added[customItem.ItemPrefab.name] = customItem.ItemPrefab;
            if (ObjectDB.instance)
            {
                ObjectDB.instance.Add(customItem);
            }
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        // Set once the game's GUI exists.
        public Font AveriaSerifBold { get; internal set; }

        /// <summary>
        /// draggable is ignored and the panel gets no wood image, whereas Jötunn adds both.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            return Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored, whereas Jötunn adds an
        /// Outline and a ContentSizeFitter when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, new Color(1f, 1f, 1f), true, Color.black, width, height, false);
            return go;
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
