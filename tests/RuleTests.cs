/*
 * Checks the rules behind the raven post without flying anything: duration and distance text,
 * reading old inbox formats, the mailbox limit, parsing upgrade costs, food speeds and letter edit
 * rights. Raw data is written to a fresh ZDO or a config entry is changed through Set, then the
 * result is read back through the public helpers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class RuleTests : WorldTest
    {
        /// <summary>
        /// A fresh ZDO at the origin gives each test its own empty store for inbox and mail bytes.
        /// </summary>
        private static ZDO NewZdo() => ZDOMan.instance.CreateNewZDO(Vector3.zero, Quaternion.identity, "test");

        /// <summary>
        /// Time rounds up to whole seconds and clamps at zero: 59.2 s shows 1:00, and 3725 s (1 h 2
        /// min 5 s) shows 1h 02m.
        /// </summary>
        [Theory]
        [InlineData(59.2, "1:00")]
        [InlineData(3725, "1h 02m")]
        [InlineData(-3, "0:00")]
        public void DurationsRoundUp(double seconds, string shown) => Assert.Equal(shown, PostOffice.FormatDuration(seconds));

        [Theory]
        [InlineData(999.6f, "1000 m")]
        [InlineData(1234f, "1.2 km")]
        public void DistancesSwitchToKilometres(float metres, string shown) => Assert.Equal(shown, PostOffice.FormatDistance(metres));

        [Fact]
        public void OlderInboxesStillReadAndAnUnknownVersionIsSkipped()
        {
            ZDO zdo = NewZdo();
            // Both layouts write the version, an entry count of 1, the arrival time, the sender
            // name, a bool and the packed items; only version 2 appends the sender position.
            foreach (int version in new[] { 1, 2 })
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(version);
                pkg.Write(1);
                pkg.Write(2100.0);
                pkg.Write("Old perch");
                pkg.Write(false);
                pkg.Write(PostOffice.PackItems(new List<ItemDrop.ItemData>()));
                if (version == 2)
                {
                    pkg.Write(new Vector3(1f, 2f, 3f));
                }
                zdo.Set(PostOffice.InboxKey, pkg.GetArray());
                Delivery old = PostOffice.ReadInbox(zdo).Single();
                // Neither old layout stores a note, so it reads back as an empty string.
                Assert.Equal(("Old perch", 2100.0, ""), (old.From, old.ArriveAt, old.Note));
                // Version 1 has no position field, so FromPos defaults to Vector3.zero.
                Assert.Equal(version == 2 ? new Vector3(1f, 2f, 3f) : Vector3.zero, old.FromPos);
            }

            ZPackage future = new ZPackage();
            // Version 4 is written with a count of 1 but no entries, so the reader must skip it
            // and log the version instead of parsing.
            future.Write(4);
            future.Write(1);
            zdo.Set(PostOffice.InboxKey, future.GetArray());
            Assert.Empty(PostOffice.ReadInbox(zdo));
            Assert.Contains("Unknown inbox version 4; ignoring.", News());
        }

        [Fact]
        public void FullMailboxDropsReadLettersFirstThenTheOldest()
        {
            ZDO zdo = NewZdo();
            // Fifty-one letters are written with only L10 read; writing keeps 50 by dropping the
            // read one first.
            List<Letter> letters = Enumerable.Range(0, 51).Select(i => new Letter { Text = "L" + i, Read = i == 10 }).ToList();
            RavenMail.Write(zdo, letters);
            Assert.DoesNotContain(RavenMail.Read(zdo), l => l.Text == "L10");

            // The box is now 50 unread letters, so delivering one more drops the oldest (L0) and
            // appends the new note last.
            RavenMail.Deliver(zdo, new Delivery { Note = "New" });
            List<Letter> kept = RavenMail.Read(zdo);
            Assert.Equal(50, kept.Count);
            Assert.Equal(("L1", "New"), (kept.First().Text, kept.Last().Text));
        }

        [Fact]
        public void UpgradeCostsSkipMalformedEntriesAndNameUnknownItems()
        {
            PerchTier tier = PerchTiers.Get(1);
            // Entries are split on commas and trimmed. Iron has no count, Guck has zero and ':3'
            // has no name, so all three are skipped; Brnze parses but is reported as missing.
            Set(tier.Cost, "Bronze:5, BronzeNails:10,Iron,Guck:0, :3,Brnze: 2");
            Assert.Equal(new[] { ("Bronze", 5), ("BronzeNails", 10), ("Brnze", 2) }, tier.Requirements().Select(r => (r.Key, r.Value)));
            Assert.Equal(new[] { "Brnze" }, tier.MissingItems());
        }

        [Fact]
        public void FoodSpeedsAreCappedAndRawMeatsReadFromTheSetting()
        {
            ItemDrop.ItemData Item(string prefab)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = item;
                return data;
            }

            Set(Plugin.MaxFoodSpeed, 2f);
            Set(Plugin.RawMeatItems, "DeerMeat");
            // SerpentStew is held to the 2x cap set above, while RawMeat gives 0 even though the
            // setting names only DeerMeat.
            Assert.Equal(2f, RavenFood.SpeedFor(Item("SerpentStew")), 3);
            Assert.Equal(0f, RavenFood.SpeedFor(Item("RawMeat")));
        }

        [Fact]
        public void AClearedLetterIsOpenToAnyoneAndAKeptCopyToNobody()
        {
            ItemDrop.ItemData letter = ObjectDB.instance.GetItemPrefab(LetterItem.PrefabName).GetComponent<ItemDrop>().m_itemData.Clone();
            LetterItem.SetText(letter, "Mine", "Viking");
            // Setting whitespace-only text clears the letter, which makes it editable by a
            // different player such as Bjorn.
            LetterItem.SetText(letter, "  ", "Viking");
            Host.Login("Bjorn");
            Assert.True(LetterItem.CanEdit(letter));

            // A copy kept from the mailbox is locked even for its own writer: using it posts the
            // refusal, and the tooltip adds a line saying so.
            LetterItem.GiveCopy(Host.Player, new Letter { Text = "Kept", From = "A", FromPlayer = "Bjorn" });
            ItemDrop.ItemData kept = Host.Player.GetInventory().GetAllItems().Single();
            Assert.False(LetterItem.CanEdit(kept));
            Host.Use("Letter");
            Assert.Contains("This letter can't be changed", News());
            Assert.Contains("From Bjorn @ A, Day 0\nKept\n\nA kept letter can't be changed.", Host.Tooltip("Letter"));
        }
    }
}
