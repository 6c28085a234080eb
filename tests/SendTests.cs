/*
 * Tests dispatch and arrival end to end. Send works out flight time from distance, weight and
 * meal, refuses bad sends without touching the cargo, and is held to the flights-per-period limit.
 * On arrival the stacks move into the destination's cargo and the note into its mailbox; anything
 * that doesn't fit waits in the inbox. Tests call Send, advance time with Host.Wait, then read the
 * cargo, the mailbox, hover text and the log window.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class SendTests : WorldTest
    {
        [Fact]
        public void SendWithKFliesTheCargoEatsAMealAndShowsTheTakeOff()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 200f);
            Put(a, "Wood", 50);
            Host.Give("CookedMeat", 1);
            Host.Look("A");
            Host.Use("CookedMeat");

            string shown = Send(a);

            // 200 m at 10 s / 100 m, +50% for 100 weight, over a x1.6 meal: 18.75 s.
            Assert.Contains("Sent 1 stack(s) from 'A' to 'B', 200 m, 100 weight, note no, meal x1.6, 19 s", shown);
            Assert.Contains("[Center] Raven sent to B - arrives in 0:19", shown);
            // A successful send empties the cargo, eats the single meal, spawns exactly one flight
            // and hides A's perched raven.
            Assert.Equal(0, Cargo(a).NrOfItems());
            Assert.Empty(a.Meals);
            Assert.Single(Object.FindObjectsByType<RavenFlight>(FindObjectsSortMode.None));
            Assert.False(a.transform.Find("RavenPost_PerchedRaven").gameObject.activeSelf);
        }

        [Fact]
        public void EachRefusalKeepsTheCargo()
        {
            RavenPerch a = Build("A", 0f);
            // The checks run in this order: no other perch, empty cargo and note, items that can't
            // teleport, weight, then hunger.
            Assert.Contains("Build another Raven Perch to send to", Send(a));
            Build("B", 100f);
            Assert.Contains("Put some cargo in the perch or write a note first", Send(a));

            Put(a, "CopperOre", 10);
            Set(Plugin.AllowNonTeleportable, false);
            Assert.Contains("Ravens refuse to carry Copper ore", Send(a));
            // The TeleportAll global key lifts the teleport refusal, so the next check, weight, is
            // reached: 10 copper ore weigh 100.
            Host.GlobalKey("TeleportAll");
            Set(Plugin.MaxCargoWeight, 50f);
            Assert.Contains("Too heavy for the raven: 100 / 50", Send(a));
            // A weight limit of 0 turns the check off, which lets the hunger refusal show.
            Set(Plugin.MaxCargoWeight, 0f);
            Set(Plugin.Hungry, Plugin.HungryBehaviour.Refuse);
            Assert.Contains("Your raven is hungry - feed it first", Send(a));
            // After all five refusals the 10 copper ore are still in A's cargo.
            Assert.Equal(10, Cargo(a).CountItems("$item_copperore"));
        }

        [Fact]
        public void ArrivalMovesStacksMailsTheNoteKeepsWhatDoesNotFitAndTellsTheSender()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 50f);
            // B already holds 150 wood. The 50 wood from A fill it to 200, but the 10 coal don't
            // fit and stay waiting in B's inbox.
            Put(b, "Wood", 150);
            Put(a, "Wood", 50);
            Put(a, "Coal", 10);
            Write(a, "Two stacks");
            Send(a);

            Host.Wait(20f);
            Assert.Contains("[TopLeft] Raven from A has landed at B with a letter", News());
            Assert.Equal(200, Cargo(b).CountItems("$item_wood"));
            Assert.Equal("Two stacks", b.Mailbox.Single().Text);
            string hover = Host.Look("B");
            Assert.Contains("1 delivery(s) waiting - make room in the cargo slots", hover);
            Assert.Contains("1 unread letter - open the perch to read", hover);

            Open(b);
            // Taking 50 wood frees space, and within 3 s the waiting coal moves in and the inbox
            // empties without a second letter.
            Host.Take("Wood", 50);
            Host.Wait(3f);
            Assert.Equal(10, Cargo(b).CountItems("$item_coal"));
            Assert.Empty(PostOffice.ReadInbox(Zdo(b)));
            Assert.Single(b.Mailbox);
        }

        [Fact]
        public void HungryRavenFliesAtHungrySpeed()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 100f);
            Put(a, "Wood", 1);
            // 100 m takes 10 s; with no meal the raven flies at the hungry speed of 0.25, so 10 /
            // 0.25 = 40 s.
            Set(Plugin.HungrySpeed, 0.25f);
            Assert.Contains("meal x0.25, 40 s", Send(a));
        }

        [Fact]
        public void FlightLimitCountsLettersOnlyIfSetAndNamesTheResetDay()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 100f);
            // One flight is allowed per 3-day period, and letter-only sends don't count until
            // LettersCountAsFlights is set.
            Set(Plugin.MaxFlightsPerPeriod, 1);
            Set(Plugin.PeriodDays, 3);
            Put(a, "Wood", 1);
            Send(a);
            Write(a, "Letters still fly");
            Assert.Contains("Letter sent to B", Send(a));
            Assert.Equal(1, a.FlightsUsed);
            // Day 1 lies in the period of days 0 to 2.
            Assert.Contains("Tired (1/1 these 3 days) - flies again on day 3", Host.Look("A"));

            Set(Plugin.LettersCountAsFlights, true);
            Write(a, "Now it counts");
            Assert.Contains("The raven is tired", Send(a));

            // This clock value puts the world just past the start of day 3, the reset day named in
            // the hover text, so one flight is free again.
            ZNet.instance._time = 3 * 1800 + 10;
            Assert.Equal(1, a.FlightsLeft);
        }

        [Fact]
        public void LogListsSentAndReceivedFlightsOnce()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 50f);
            Put(b, "Wood", 200);
            Put(a, "Wood", 50);
            Write(a, "Hi");
            Send(a);
            Host.Wait(20f);
            Open(b);
            Host.Take("Wood", 50);
            Host.Wait(3f);

            // Even though the delivery arrived in two parts, B's log holds a single received
            // entry.
            Host.Click("Log");
            Assert.Contains("↓ From A (Viking)  50 Wood + letter", Window());
            Assert.Single(RavenHistory.Read(Zdo(b)));
            // Seven letters later the first flight is on the second page.
            for (int i = 1; i <= 7; i++)
            {
                a.Draft = "Letter " + i;
                a.Send(Host.Player);
            }
            Open(a);
            Host.Click("Log");
            Assert.DoesNotContain("50 Wood", Window());
            Host.Click(">");
            Assert.Contains("↑ To B  50 Wood + letter\nsent Day 1 · delivered Day 1\n[<] [>]\n2 / 2", Window());
        }
    }
}
