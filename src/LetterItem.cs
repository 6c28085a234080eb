/*
 * Defines a craftable letter item and hooks the game so a letter can be written, read and copied.
 * The letter's text, author, day, from-field and author ID are stored as strings in the item's
 * m_customData. Register builds the item and remembers its shared data, which IsLetter later uses
 * to recognise copies. When the local player uses a letter in their own bag, LetterUsePatch calls
 * OpenWriter, which checks CanEdit and passes a LetterWriter to the game's text input; that writer
 * then stores the result through SetText. GiveCopy makes a locked copy of a received Letter, and
 * LetterTooltipPatch adds the stored fields to the item tooltip.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace RavenPost
{
    internal static class LetterItem
    {
        /// <summary>
        /// Used to register the prefab, to look it up in ObjectDB in GiveCopy, and to match
        /// m_dropPrefab names in IsLetter.
        /// </summary>
        public const string PrefabName = "RavenLetter";
        /// <summary>
        /// Caps both the stored text in SetText and the length the input field accepts.
        /// </summary>
        public const int MaxLength = 500;

        /// <summary>
        /// The values under these keys are all strings, so the day is stored as text and shown as
        /// it was written.
        /// </summary>
        private const string TextKey = "ravenpost_text";
        private const string AuthorKey = "ravenpost_author";
        private const string DayKey = "ravenpost_day";
        private const string FromKey = "ravenpost_from";
        private const string AuthorIdKey = "ravenpost_authorid";

        // Marks a kept copy of a received letter: unchangeable by anyone.
        // Not a valid player ID, so nobody matches it.
        private const string ReadOnlyId = "locked";

        /// <summary>
        /// Set once by Register; until then IsLetter can only match letters by drop prefab name.
        /// </summary>
        private static ItemDrop.ItemData.SharedData s_shared;

        private static string LocalPlayerId()
        {
            // Without a Game instance this returns an empty string, and CanEdit never treats that
            // as a match for a stored non-empty ID.
            if (!Game.instance)
            {
                return "";
            }
            return Game.instance.GetPlayerProfile().GetPlayerID().ToString();
        }

        // Written letters carry their author's ID; only the author can edit them.
        public static bool CanEdit(ItemDrop.ItemData item)
        {
            string authorId;
            // A missing or empty author ID marks a blank or cleared letter, which anyone may edit.
            if (!item.m_customData.TryGetValue(AuthorIdKey, out authorId) || string.IsNullOrEmpty(authorId))
            {
                return true;
            }
            // The locked marker is checked first, so a kept copy is refused even though no player
            // ID can equal it.
            return authorId != ReadOnlyId && authorId == LocalPlayerId();
        }

        public static void Register()
        {
            // Amount 2 means one craft yields two letters.
            ItemConfig config = new ItemConfig
            {
                Name = "Letter",
                Description = "Write on it, keep it as a journal, or send it with a raven.",
                CraftingStation = "piece_workbench",
                Amount = 2,
                Icon = CreateIcon(),
                Requirements = new[]
                {
                    new RequirementConfig("LeatherScraps", 1, 0, true),
                    new RequirementConfig("Coal", 1, 0, true)
                }
            };

            CustomItem customItem = new CustomItem(PrefabName, "LeatherScraps", config);

            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            // A stack size of one keeps every letter in its own slot with its own custom data.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            // This reference is kept before AddItem, and IsLetter later compares item data against
            // it by reference.
            s_shared = shared;

            ItemManager.Instance.AddItem(customItem);
        }

        // Spawned prefab keeps its own name, cloned copies keep the shared data reference
        public static bool IsLetter(ItemDrop.ItemData item)
        {
            // An item matches either by its drop prefab's name or by sharing the registered
            // SharedData instance.
            return item != null &&
                   ((item.m_dropPrefab && item.m_dropPrefab.name == PrefabName) ||
                    (s_shared != null && item.m_shared == s_shared));
        }

        public static string GetText(ItemDrop.ItemData item)
        {
            string text;
            return item.m_customData.TryGetValue(TextKey, out text) ? text : "";
        }

        public static void SetText(ItemDrop.ItemData item, string text, string author)
        {
            // Trimming happens before the cut. For example, 520 characters that include 30 leading
            // spaces become 490 characters and are kept whole, while 600 non-space characters keep
            // only the first 500.
            text = (text ?? "").Trim();
            if (text.Length > MaxLength)
            {
                text = text.Substring(0, MaxLength);
            }

            item.m_customData[TextKey] = text;
            item.m_customData[AuthorKey] = author ?? "";
            // Every write stamps the current day, so editing a letter also moves its day forward.
            item.m_customData[DayKey] = RavenMail.Day(PostOffice.Now).ToString();
            // Clearing the text also clears the author ID, so a blanked letter becomes writable by
            // anyone. Non-empty text binds the letter to whoever wrote it.
            item.m_customData[AuthorIdKey] = text.Length > 0 ? LocalPlayerId() : "";
        }

        public static string Tooltip(ItemDrop.ItemData item)
        {
            string text = GetText(item);
            if (string.IsNullOrEmpty(text))
            {
                // A blank letter shows only this hint, with no by-line or hint about who may edit
                // it.
                return "\n\n<color=grey>Blank - use it to write.</color>";
            }

            string author, day, from, authorId;
            item.m_customData.TryGetValue(AuthorKey, out author);
            item.m_customData.TryGetValue(DayKey, out day);
            item.m_customData.TryGetValue(FromKey, out from);

            // With author "X", from "Y" and day "12", the by-line reads "From X @ Y, Day 12".
            string fromLine = string.IsNullOrEmpty(author) ? "" : "From " + author;
            if (!string.IsNullOrEmpty(from))
            {
                fromLine += " @ " + from;
            }
            string dayLine = string.IsNullOrEmpty(day) ? "" : "Day " + day;
            // Empty parts are dropped first, so no stray comma appears when only one part is set.
            string byLine = string.Join(", ", new[] { fromLine, dayLine }.Where(s => s.Length > 0));

            // This flag only chooses between the two refusal hints; CanEdit decides whether
            // editing is allowed.
            bool locked = item.m_customData.TryGetValue(AuthorIdKey, out authorId) && authorId == ReadOnlyId;
            string hint = CanEdit(item)
                ? "Use it to edit."
                : (locked ? "A kept letter can't be changed." : "Only the author can change it.");
            return "\n\n<color=orange>" + byLine + "</color>\n<color=#e8dcc0>" + Escape(text) +
                   "</color>\n\n<color=grey>" + hint + "</color>";
        }

        // Player text could hold rich-text tags; a zero-width space after the
        // bracket keeps them from being parsed, invisibly.
        private static string Escape(string text)
        {
            return text.Replace("<", "<\u200B");
        }

        public static bool GiveCopy(Player player, Letter letter)
        {
            // GiveCopy returns false without creating a copy when ObjectDB, the prefab, its
            // ItemDrop or the player is missing.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!player || !drop)
            {
                return false;
            }

            // The copy is built from the registered prefab's item data, not from any letter the
            // player already carries.
            ItemDrop.ItemData copy = drop.m_itemData.Clone();
            copy.m_stack = 1;
            // Setting the drop prefab lets IsLetter recognise the copy by name.
            copy.m_dropPrefab = prefab;
            copy.m_customData[TextKey] = letter.Text ?? "";
            copy.m_customData[AuthorKey] = letter.FromPlayer ?? "";
            copy.m_customData[FromKey] = letter.From ?? "";
            // The day comes from the letter's send time, not from the current time.
            copy.m_customData[DayKey] = RavenMail.Day(letter.SentAt).ToString();
            // Kept copy of a received letter: not editable by anyone.
            copy.m_customData[AuthorIdKey] = ReadOnlyId;

            Inventory inventory = player.GetInventory();
            // If either check fails, the player is told the bag is full and the caller gets false
            // with nothing added.
            if (!inventory.CanAddItem(copy) || !inventory.AddItem(copy))
            {
                player.Message(MessageHud.MessageType.Center, "Your bag is full");
                return false;
            }

            player.Message(MessageHud.MessageType.Center, "Letter added to your bag");
            return true;
        }

        public static void OpenWriter(Player player, ItemDrop.ItemData item)
        {
            if (!TextInput.instance)
            {
                return;
            }

            // Refused edits end here, so the text input never opens for a letter the player may
            // not change.
            if (!CanEdit(item))
            {
                string author;
                item.m_customData.TryGetValue(AuthorKey, out author);
                string locked;
                bool kept = item.m_customData.TryGetValue(AuthorIdKey, out locked) && locked == ReadOnlyId;
                player.Message(MessageHud.MessageType.Center,
                    kept || string.IsNullOrEmpty(author)
                        ? "This letter can't be changed"
                        : "Only " + author + " can change this letter");
                return;
            }

            // The bag is hidden while the player types, and this flag tells LetterWriter to show
            // it again afterwards.
            bool reopenBag = InventoryGui.IsVisible();
            if (reopenBag)
            {
                InventoryGui.instance.Hide();
            }

            TextInput.instance.RequestText(new LetterWriter(player, item, reopenBag),
                "Write your letter  (type \\\u200Bn for a new line)", MaxLength);
        }

        /// <summary>
        /// Draws a 64x64 folded-letter sprite pixel by pixel. Later steps overwrite earlier ones,
        /// so each pixel's colour is set in this order: clear, then paper, then ink lines, then
        /// folds, then the seal.
        /// </summary>
        private static Sprite CreateIcon()
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);

            Color clear = new Color(0, 0, 0, 0);
            Color paper = new Color(0.87f, 0.78f, 0.58f);
            Color edge = new Color(0.62f, 0.5f, 0.32f);
            Color fold = new Color(0.55f, 0.41f, 0.24f);
            Color foldShade = new Color(0.72f, 0.57f, 0.36f);
            Color line = new Color(0.25f, 0.17f, 0.1f);
            Color wax = new Color(0.66f, 0.1f, 0.08f);
            Color waxShine = new Color(0.85f, 0.25f, 0.18f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color c = clear;

                    // The paper covers x 12 to 51 and y 9 to 54, with only the two outer columns
                    // drawn in the edge colour.
                    if (x >= 12 && x <= 51 && y >= 9 && y <= 54)
                    {
                        c = (x == 12 || x == 51) ? edge : paper;

                        // writing lines, with room at the end for the seal
                        if (x >= 17 && x <= 46 && (y == 42 || y == 36 || y == 30 || y == 24) && !(y == 24 && x > 36))
                        {
                            c = line;
                        }
                    }

                    // folds along the top and bottom edges
                    if (x >= 8 && x <= 55 &&
                        ((y >= 52 && y <= 58) || (y >= 5 && y <= 11)))
                    {
                        // Rows within one of the band's middle row get the lighter shade, which
                        // gives y 7 to 9 and y 54 to 56.
                        int edgeY = y >= 52 ? 55 : 8;
                        c = Mathf.Abs(y - edgeY) <= 1 ? foldShade : fold;
                    }

                    // wax seal in the corner
                    float sx = x - 44;
                    float sy = y - 17;
                    float distance = Mathf.Sqrt(sx * sx + sy * sy);
                    if (distance <= 6.5f)
                    {
                        c = distance <= 3f ? waxShine : wax;
                    }

                    texture.SetPixel(x, y, c);
                }
            }

            // The SetPixel changes reach the texture only after Apply.
            texture.Apply();
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Callback object for the game's text input: GetText fills the field with the current
        /// text, and SetText receives what the player entered.
        /// </summary>
        private class LetterWriter : TextReceiver
        {
            private readonly Player _player;
            private readonly ItemDrop.ItemData _item;
            private readonly bool _reopen;

            public LetterWriter(Player player, ItemDrop.ItemData item, bool reopen)
            {
                _player = player;
                _item = item;
                _reopen = reopen;
            }

            public string GetText()
            {
                // a letter covers several lines, so new lines show as \n like on signs
                return LetterItem.GetText(_item).Replace("\n", "\\n");
            }

            public void SetText(string text)
            {
                // letter could have left the bag or the player been destroyed while the field was open
                if (!_player || !_player.GetInventory().ContainsItem(_item))
                {
                    return;
                }

                // The author name stored is the player's name at the time of writing.
                LetterItem.SetText(_item, text, _player.GetPlayerName());
                _player.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(text) ? "Letter cleared" : "Letter written");

                // The bag reopens only if it was open when writing began.
                if (_reopen && InventoryGui.instance)
                {
                    InventoryGui.instance.Show(null);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class LetterUsePatch
    {
        /// <summary>
        /// Returning true lets the game's own UseItem run; returning false skips it.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Non-letters, non-player users and players other than the local one keep the normal
            // behaviour.
            if (!LetterItem.IsLetter(item) || !(__instance is Player player) || player != Player.m_localPlayer)
            {
                return true;
            }

            // bag row "use" passes null (equipped) or the inventory holding the item
            if (inventory != null && inventory != player.GetInventory())
            {
                return true;
            }

            LetterItem.OpenWriter(player, item);
            return false;
        }
    }

    /// <summary>
    /// The six parameter types pin down which GetTooltip overload is patched.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class LetterTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (LetterItem.IsLetter(item))
            {
                // The letter's fields are appended after the game's own tooltip text.
                __result += LetterItem.Tooltip(item);
            }
        }
    }
}
