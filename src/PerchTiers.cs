/*
 * Defines the upgrade tiers of a raven perch and binds each tier's settings in the config file.
 * Each PerchTier holds its config entries and exposes clamped values: speed, cargo size, weight
 * cap, flight limit and parsed upgrade cost. Bind must run before Get, Max or ValidateItems,
 * because they all read the list Bind fills. Item names are checked against ObjectDB, so checks
 * made before ObjectDB exists report every item as missing.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RavenPost
{
    internal class PerchTier
    {
        public int Index;
        public string Name;
        public string Biome;
        public ConfigEntry<string> Cost;
        public ConfigEntry<int> Width;
        public ConfigEntry<int> Height;
        public ConfigEntry<float> Speed;
        public ConfigEntry<float> MaxWeight;

        /// <summary>
        /// A configured speed of 0 or less becomes 0.1.
        /// </summary>
        public float SpeedMultiplier => Mathf.Max(0.1f, Speed.Value);

        // Per-tier cap, falling back to the general one
        public float CargoWeightLimit =>
            MaxWeight.Value > 0f ? MaxWeight.Value : Mathf.Max(0f, Plugin.MaxCargoWeight.Value);

        /// <summary>
        /// A configured width of 12 becomes 8, and 0 becomes 1.
        /// </summary>
        public int CargoWidth => Mathf.Clamp(Width.Value, 1, 8);

        public int CargoHeight => Mathf.Clamp(Height.Value, 1, 10);

        // Flights a perch may send per period; the general setting applies to every tier.
        public int FlightLimit => Mathf.Max(0, Plugin.MaxFlightsPerPeriod.Value);

        public List<KeyValuePair<string, int>> Requirements()
        {
            List<KeyValuePair<string, int>> rows = new List<KeyValuePair<string, int>>();
            // "Bronze:5,BronzeNails:10" gives the rows (Bronze, 5) and (BronzeNails, 10). Entries
            // without exactly one colon, or with an empty name or an amount that is not positive
            // or not a number, are skipped. An empty cost yields no rows.
            foreach (string pair in (Cost.Value ?? "").Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0 && parts[0].Trim().Length > 0)
                {
                    rows.Add(new KeyValuePair<string, int>(parts[0].Trim(), amount));
                }
            }
            return rows;
        }

        public List<string> MissingItems()
        {
            // ItemData returns null before ObjectDB exists, so at that point every required item
            // is listed as missing.
            return Requirements().Select(r => r.Key).Where(name => PerchTiers.ItemData(name) == null).ToList();
        }
    }

    internal static class PerchTiers
    {
        public const string TierKey = "ravenpost_tier";

        private static readonly List<PerchTier> s_tiers = new List<PerchTier>();

        public static IReadOnlyList<PerchTier> All => s_tiers;

        public static PerchTier Get(int index)
        {
            // An index above the range gives the last tier, and a negative index gives tier 0. For
            // example, a stored 99 gives the Deep North Perch.
            return s_tiers[Mathf.Clamp(index, 0, s_tiers.Count - 1)];
        }

        /// <summary>
        /// With the eight tiers that Bind adds, this is 7.
        /// </summary>
        public static int Max => s_tiers.Count - 1;

        public static void Bind(ConfigFile config)
        {
            // name, biome, requirements (PrefabName:Amount,...), slots wide, slots high, fly multiplier
            Add(config, "Wooden Perch", "Meadows", "", 2, 2, 1.0f);
            Add(config, "Bronze Perch", "Black Forest", "Bronze:5,BronzeNails:10", 3, 2, 1.2f);
            Add(config, "Iron Perch", "Swamp", "Iron:10,Guck:5", 4, 2, 1.4f);
            Add(config, "Silver Perch", "Mountains", "Silver:10,WolfPelt:4", 5, 3, 1.7f);
            Add(config, "Black Metal Perch", "Plains", "BlackMetal:10,LinenThread:10", 6, 3, 2.0f);
            Add(config, "Eitr Perch", "Mistlands", "BlackCore:2,Eitr:10,Carapace:10", 7, 4, 2.5f);
            Add(config, "Flametal Perch", "Ashlands", "FlametalNew:10,CelestialFeather:3", 8, 4, 3.0f);
            Add(config, "Deep North Perch", "Deep North", "FlametalNew:30,MoltenCore:2", 8, 6, 4.0f);
        }

        private static void Add(ConfigFile config, string name, string biome, string cost, int w, int h, float speed)
        {
            // Each tier's index is its position in the call order, which also numbers the config
            // sections, as in "Tier 0 - Wooden Perch".
            int index = s_tiers.Count;
            string section = $"Tier {index} - {name}";
            s_tiers.Add(new PerchTier
            {
                Index = index,
                Name = name,
                Biome = biome,
                Cost = config.Bind(section, "UpgradeCost", cost, Plugin.Synced(index == 0 ? "Not used: this is the tier you build." : "Items to upgrade to this tier, as PrefabName:Amount, comma-separated.")),
                Width = config.Bind(section, "CargoWidth", w, Plugin.Synced("Cargo slots per row (max 8).")),
                Height = config.Bind(section, "CargoHeight", h, Plugin.Synced("Cargo rows (scrolls when tall).")),
                Speed = config.Bind(section, "Speed", speed, Plugin.Synced("Flight speed multiplier; multiplies with the meal's speed.")),
                MaxWeight = config.Bind(section, "MaxCargoWeight", 0f, Plugin.Synced("Heaviest cargo per flight at this tier, so upgrades can carry more. 0 = use the general Cargo/MaxCargoWeight."))
            });
        }

        // A typo in an upgrade cost would make a tier unreachable without a word
        public static void ValidateItems()
        {
            // Tier 0 is skipped because it is built, not upgraded to, so its cost is never
            // checked.
            foreach (PerchTier tier in s_tiers.Skip(1))
            {
                List<string> missing = tier.MissingItems();
                if (missing.Count > 0)
                {
                    Plugin.Log.LogWarning($"{tier.Name}: unknown upgrade item(s) {string.Join(", ", missing)} - this tier can't be reached until its UpgradeCost is changed in the config.");
                }
            }
        }

        public static ItemDrop.ItemData ItemData(string prefabName)
        {
            if (!ObjectDB.instance)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData : null;
        }

        public static string DisplayName(string prefabName)
        {
            ItemDrop.ItemData data = ItemData(prefabName);
            // If the prefab is unknown, its raw name is shown.
            return data == null ? prefabName : Localization.instance.Localize(data.m_shared.m_name);
        }
    }
}
