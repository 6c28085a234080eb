/*
 * Rates inventory items as raven food and stores each perch's meals in its ZDO as a
 * semicolon-separated list of speed multipliers. SpeedFor turns one item into a multiplier, and
 * BestFood picks the highest-rated unequipped item. ReadMeals and WriteMeals keep the list sorted
 * best first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RavenPost
{
    /// <summary>
    /// Feeding the raven. The better the food, the faster she flies.
    /// </summary>
    internal static class RavenFood
    {
        public const string MealsKey = "ravenpost_meals";

        private static HashSet<string> s_rawMeats;
        private static string s_rawMeatsSource;

        /// <summary>
        /// How much faster this makes the raven, or 0 if she won't eat it.
        /// </summary>
        public static float SpeedFor(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return 0f;
            }
            var shared = item.m_shared;
            // Cooked food scales with its food value: 75 food gives 1 + 75/50 = 2.5, which is then
            // capped at MaxFoodSpeed. Anything else earns RawMeatSpeed only if its drop prefab
            // name is in the raw meat list.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f)
            {
                return Mathf.Min(Plugin.MaxFoodSpeed.Value, 1f + shared.m_food / 50f);
            }
            var drop = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            return RawMeats().Contains(drop) ? Plugin.RawMeatSpeed.Value : 0f;
        }

        private static HashSet<string> RawMeats()
        {
            var value = Plugin.RawMeatItems.Value ?? "";
            // The parsed set is cached and rebuilt only when the config string changes; blank
            // entries between commas are dropped.
            if (s_rawMeats == null || value != s_rawMeatsSource)
            {
                s_rawMeatsSource = value;
                s_rawMeats = new HashSet<string>(
                    value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            }
            return s_rawMeats;
        }

        public static ItemDrop.ItemData BestFood(Inventory inventory)
        {
            ItemDrop.ItemData best = null;
            var bestSpeed = 0f;
            foreach (var item in inventory.GetAllItems())
            {
                var speed = SpeedFor(item);
                // The comparison is strictly greater, so among equally good items the first one
                // found wins; returns null if nothing is edible.
                if (speed > bestSpeed && !item.m_equipped)
                {
                    best = item;
                    bestSpeed = speed;
                }
            }
            return best;
        }

        /// <summary>
        /// One speed per meal, best first.
        /// </summary>
        public static List<float> ReadMeals(ZDO zdo)
        {
            var meals = new List<float>();
            var text = zdo.GetString(MealsKey, "");
            foreach (var part in text.Split(';'))
            {
                // Parts that don't parse or aren't positive are skipped, so an empty key yields an
                // empty list.
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed)
                    && speed > 0f)
                {
                    meals.Add(speed);
                }
            }
            meals.Sort((a, b) => b.CompareTo(a));
            return meals;
        }

        public static void WriteMeals(ZDO zdo, List<float> meals)
        {
            // Sorts the caller's list in place and stores each speed with at most three decimals,
            // so 2.5 is stored as 2.5 and 1.0 as 1.
            meals.Sort((a, b) => b.CompareTo(a));
            zdo.Set(MealsKey, string.Join(";", meals.Select(
                m => m.ToString("0.###", CultureInfo.InvariantCulture))));
        }

        public static string FormatSpeed(float speed)
        {
            return string.Format("x{0:0.##}", speed);
        }
    }
}
