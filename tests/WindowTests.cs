/*
 * Tests the perch window as text: the Send, Mail, Perch and Log tabs, paging, the note text box
 * and tier upgrades. Window() renders the current view, with buttons in brackets and disabled ones
 * marked (off). Host.Click drives it by label, so assertions compare exact rendered lines.
 * Upgrades change the tier key on the ZDO, and the cargo container is resized to match, including
 * after a remote change and after a save and reload.
 */
using System.Linq;
using Xunit;

namespace RavenPost.Tests
{
    public class WindowTests : WorldTest
    {
        [Fact]
        public void UpgradeChecksTheCostTakesItAndResizesTheCargo()
        {
            RavenPerch a = Build("A", 0f);
            Open(a);
            Host.Click("Perch");
            // Tier 0 to 1 costs 5 bronze and 10 bronze nails; with neither in the bag the upgrade
            // button is disabled.
            Assert.Contains("Bronze  0/5\nBronze nails  0/10\n[Upgrade (off)]", Window());

            Host.Give("Bronze", 5);
            Host.Give("BronzeNails", 10);
            Host.Click("Perch");
            // Upgrading uses up both stacks, stores tier 1 and widens the cargo to 3 columns,
            // matching the 3x2 in the message.
            Host.Click("Upgrade");
            Assert.Contains("Upgraded to Bronze Perch: 3x2 cargo, x1.2 speed", News());
            Assert.Equal(0, Host.Player.GetInventory().NrOfItems());
            Assert.Equal(1, Zdo(a).GetInt(PerchTiers.TierKey));
            Assert.Equal(3, a.GetComponent<Container>().m_width);

            // A cost entry naming an unknown item blocks the upgrade, both in the window and when
            // Upgrade is called directly.
            Set(PerchTiers.Get(2).Cost, "Iron:10,Ironn:1");
            Host.Click("Perch");
            Assert.Contains("Ironn (not in this game)\n[Upgrade (off)]", Window());
            a.Upgrade(Host.Player);
            Assert.Contains("Iron Perch needs items this game doesn't have yet (see config)", News());

            // Another client raises the tier: it reaches this perch's grid, and every container that wakes.
            Zdo(a).Set(PerchTiers.TierKey, PerchTiers.Max);
            // The wait gives the tier change from the ZDO time to reach the container, which is
            // then 8 wide.
            Host.Wait(2.5f);
            Host.Click("Perch");
            Assert.Contains("Fully upgraded", Window());
            Assert.Equal(8, a.GetComponent<Container>().m_width);
            Host.Save();
            Host.StartWorld(load: true);
            // After a save and reload the rebuilt piece comes back at the top tier's height of 6.
            Assert.Equal(6, Host.Pieces().Single().GetComponent<Container>().m_height);
        }

        [Fact]
        public void SendTabPagesDestinationsAndOpensOnMailWhenLettersAreUnread()
        {
            RavenPerch a = Build("A", 0f);
            // Seven destinations 20 m apart don't fit on one page, so the list shows 1 / 2 and P7
            // is on page two.
            for (int i = 1; i <= 7; i++)
            {
                Build("P" + i, i * 20f);
            }
            Open(a);
            string window = Window();
            Assert.Contains("[Send] [Mail] [Perch] [Log]\n[> P1  (20 m)]", window);
            Assert.Contains("[<] [>]\n1 / 2\nTo P1: 0:10", window);
            // With no cargo and no note, Send raven is disabled.
            Assert.Contains("[Write note] [Feed] [Send raven (off)]", window);
            Host.Click(">");
            Host.Click("P7");
            Assert.Contains("[> P7  (140 m)]", Window());

            Host.Click("Write note");
            Host.Wait(0.5f);
            Host.Type("Hello P7");
            Host.Wait(0.5f);
            // 140 m at 10 s per 100 m gives the 0:14 shown, and a letter alone needs no meal.
            Assert.Contains("Letter to P7: 0:14\nA letter alone needs no meal\nNote: \"Hello P7\"\n[Edit note] [Clear note] [Feed] [Send raven]", Window());
            Host.Click("Send raven");
            Host.Wait(17f);
            // P7 was built last, so it is the last piece in the list.
            RavenPerch p7 = Host.Pieces().Last().GetComponent<RavenPerch>();
            Host.Close();
            Open(p7);
            // With an unread letter, P7 opens on the Mail tab, whose label shows the count and
            // lists the letter with a dot.
            Assert.Contains("[Send] [Mail (1)] [Perch] [Log]\n[● A Day 1  Hello P7]", Window());
        }

        [Fact]
        public void NoteIsCappedAndThePerchReopensOnTheSendTab()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 100f);
            a.Draft = "x";
            Send(a);
            Host.Wait(12f);
            Open(b);
            Host.Click("Send");
            Host.Click("Write note");
            Host.Wait(1f);
            // Notes are capped at 200 characters, and the text box title names the selected
            // destination.
            Assert.Equal("Text box \"Note to A\" (up to 200): ", Host.TextBox());
            Host.Type("Hello A");
            Host.Wait(0.5f);
            // Even with unread mail, the window returns to the Send tab after the text box closes.
            Assert.Contains("[Send] [Mail (1)] [Perch] [Log]\n[> A  (100 m)]", Window());
            Assert.Contains("Note: \"Hello A\"", Window());
            // The leading space is trimmed and the 250 characters are cut to 200.
            b.Draft = " " + new string('a', 250);
            Assert.Equal(new string('a', 200), b.Draft);
        }

        [Fact]
        public void MailTabReadsKeepsRepliesAndDeletesNewestFirst()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 50f);
            for (int i = 1; i <= 7; i++)
            {
                a.Draft = "Letter " + i;
                a.Send(Host.Player);
                // Each send is followed by a frame, so the seven flights are spawned one at a
                // time.
                Host.Frame();
            }
            Host.Wait(8f);
            Open(b);
            // The newest letter is listed first, with six letters per page.
            Assert.Contains("[● A Day 1  Letter 7]\n[● A Day 1  Letter 6]", Window());
            Assert.Contains("1 / 2", Window());

            Host.Click("Letter 7");
            Assert.Contains("From A (Viking)\nDay 1\nLetter 7\n[Back] [Reply] [Keep] [Delete]", Window());
            // Opening Letter 7 marks it read, leaving 6 unread.
            Assert.Equal(6, b.UnreadLetters);
            Host.Click("Keep");
            Assert.Contains("Letter added to your bag", News());
            Assert.Equal("Letter 7", LetterItem.GetText(Host.Player.GetInventory().GetAllItems().Single()));
            // Delete removes the letter that is open, so Letter 6 now heads the list.
            Host.Click("Delete");
            Assert.Equal(6, b.Mailbox.Count);
            Assert.Contains("[● A Day 1  Letter 6]", Window());

            Host.Click("Letter 6");
            Host.Click("Back");
            // After Back, Letter 6 shows a blank marker instead of the dot, because opening it
            // marked it read.
            Assert.Contains("[   A Day 1  Letter 6]", Window());
            Host.Click("Letter 6");
            Host.Click("Reply");
            Assert.Equal("Text box \"Reply to A\" (up to 200): ", Host.TextBox());
            // Reply opens a text box titled for the sender and selects A as the destination.
            Assert.Equal("A", b.SelectedDestination(b.Destinations()).Name);
        }
    }
}
