/*
 * Checks perch behaviour: the tier item check, done once per session, and every perch listing the
 * others as destinations. It also covers the hover text, cycling targets with J, renaming with N,
 * and configurable keys that are held back while a text box is open.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class PerchTests : WorldTest
    {
        [Fact]
        public void NewPerchJoinsEveryOtherPerchsDestinationsAndTheFirstChecksTierItems()
        {
            // Brnze names no item, so the check below warns about it and not about Bronze.
            Set(PerchTiers.Get(1).Cost, "Bronze:5,Brnze:2");
            // As in a new game session, where the first perch that wakes checks the tiers' items.
            typeof(RavenPerch).GetField("s_validatedTiers", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            RavenPerch a = Build("A", 0f);
            Assert.Contains("[Warning:Raven Post] Bronze Perch: unknown upgrade item(s) Brnze", News());
            Assert.Empty(a.Destinations());
            RavenPerch b = Build("B", 100f);
            // The second perch does not repeat the check.
            Assert.DoesNotContain("unknown upgrade item", News());
            Assert.Equal("B", a.Destinations().Single().Name);
            Assert.Equal("A", b.Destinations().Single().Name);
        }

        [Fact]
        public void HoverShowsDestinationFlightsNoteAndIncoming()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 150f);
            Build("C", 300f);
            Set(Plugin.MaxFlightsPerPeriod, 3);
            Write(a, "See you");
            Put(b, "Wood", 1);
            Send(b);

            string hover = Host.Look("A");
            // In the hover, 1/2 shows B as the first of A's two destinations.
            Assert.Contains("A  Wooden Perch, x1", hover);
            Assert.Contains("[J] To: B (150 m, 0:30)  1/2", hover);
            // A was never fed, so it flies at half speed.
            Assert.Contains("[K] Send cargo\n[N] Rename\nHungry - flies slowly (x0.5)", hover);
            // The 3 is the limit set above.
            Assert.Contains("Flights today: 0/3", hover);
            Assert.Contains("Note ready: \"See you\"", hover);
            Assert.Contains("Incoming: 1 raven(s), next in 0:3", hover);
        }

        [Fact]
        public void JCyclesTheOtherPerchesByName()
        {
            Build("Mid", 0f);
            Build("Zed", 50f);
            Build("Alpha", 100f);
            Host.Look("Mid");
            // The first target is Alpha, first by name, then J moves to Zed and wraps back.
            Assert.Contains("To: Alpha", Host.Look("Mid"));
            Host.Key(KeyCode.J);
            Assert.Contains("To: Zed", Host.Look("Mid"));
            Host.Key(KeyCode.J);
            Assert.Contains("To: Alpha", Host.Look("Mid"));
        }

        [Fact]
        public void NRenamesThroughTheTextBox()
        {
            RavenPerch a = Build("A", 0f);
            Host.Look("A");
            Host.Key(KeyCode.N);
            Assert.Equal("Text box \"Name this perch\" (up to 24): A", Host.TextBox());
            // Spaces around the typed name are trimmed.
            Host.Type("  Home  ");
            Assert.Equal("Home", a.PerchName);
        }

        [Fact]
        public void KeysFollowTheConfigAndWaitWhileATextBoxIsOpen()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 100f);
            Put(a, "Wood", 1);
            Set(Plugin.SendKey, KeyCode.L);
            Host.Look("A");
            Host.Key(KeyCode.N);
            // L, now the send key, does nothing while the rename box is open.
            Host.Key(KeyCode.L);
            Assert.DoesNotContain("sent", News());
            Host.Type("A");
            // After the box closes, K no longer sends, because the send key is now L.
            Host.Key(KeyCode.K);
            Assert.DoesNotContain("sent", News());
            Host.Key(KeyCode.L);
            Assert.Contains("Raven sent to B", News());
        }
    }
}
