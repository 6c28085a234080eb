/*
 * Turns inventory items into flight speed and keeps a nest's spare meals. SpeedFor rates one item,
 * and BestFood uses it to pick the fastest unequipped item. ReadMeals and WriteMeals round-trip
 * the stored speeds through a semicolon-separated, invariant-culture string under MealsKey, and
 * both keep the list fastest first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RavenPost
{
	/// <summary>
	/// The ravens' larder. They eat from the sender's inventory, food in for speed out,
	/// and spare meals are kept on the nest as a list of speeds.
	/// </summary>
	internal static class RavenFood
	{
		public const string MealsKey = "ravenpost_meals";

		/// <summary>
		/// Parsed raw-meat names, rebuilt only when the config string differs from
		/// s_rawMeatsSource, so the split is not redone for every item checked.
		/// </summary>
		private static HashSet<string> s_rawMeats;
		private static string s_rawMeatsSource;

		/// <summary>Speed contributed by this item per flight; 0 if it isn't food for a raven.</summary>
		public static float SpeedFor(ItemDrop.ItemData item)
		{
			if (item == null)
				return 0;

			var shared = item.m_shared;
			// Cooked food wins over the raw-meat list. For example, food 40 gives 1 + 40/50 = 1.8,
			// then capped at MaxFoodSpeed.
			if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0)
				return Mathf.Min(Plugin.MaxFoodSpeed.Value, 1f + shared.m_food / 50f);

			// An item without a drop prefab is looked up as an empty name, which never matches
			// because empty entries are filtered out of the set.
			var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
			return RawMeats().Contains(prefab) ? Plugin.RawMeatSpeed.Value : 0;
		}

		private static HashSet<string> RawMeats()
		{
			var cfg = Plugin.RawMeatItems.Value ?? "";
			if (s_rawMeats != null && cfg == s_rawMeatsSource)
				return s_rawMeats;
			s_rawMeatsSource = cfg;
			// Blank entries are dropped, so "A, ,B" yields {"A", "B"}.
			s_rawMeats = new HashSet<string>(cfg.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
			return s_rawMeats;
		}

		/// <summary>The single most nourishing unequipped item in the inventory.</summary>
		public static ItemDrop.ItemData BestFood(Inventory inventory)
		{
			ItemDrop.ItemData best = null;
			float bestSpeed = 0;
			foreach (var item in inventory.GetAllItems())
			{
				float s = SpeedFor(item);
				// Strict greater-than keeps the first of equal items and never picks a zero-speed
				// one, so null means no usable food.
				if (s > bestSpeed && !item.m_equipped)
				{
					best = item;
					bestSpeed = s;
				}
			}
			return best;
		}

		/// <summary>The nest's stored meals, each one flight's worth of speed, best first.</summary>
		public static List<float> ReadMeals(ZDO zdo)
		{
			var result = new List<float>();
			var s = zdo.GetString(MealsKey, "");
			foreach (var piece in s.Split(';'))
				if (float.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m > 0)
					result.Add(m);
			result.Sort((a, b) => b.CompareTo(a));
			return result;
		}

		public static void WriteMeals(ZDO zdo, List<float> meals)
		{
			// Sorts the caller's list in place before writing.
			meals.Sort((a, b) => b.CompareTo(a));
			// "0.###" keeps at most three decimals, so 1.23456 is stored as "1.235".
			zdo.Set(MealsKey, string.Join(";", meals.Select(m => m.ToString("0.###", CultureInfo.InvariantCulture))));
		}

		/// <summary>"x1.8" - to read like the multiplier it is.</summary>
		public static string FormatSpeed(float speed)
			=> $"x{speed:0.##}";
	}
}
