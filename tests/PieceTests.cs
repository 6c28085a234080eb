/*
 * Tests how perches behave as world pieces. Removing a perch is refused while its inbox holds a
 * pending delivery. Smashing such a perch drops the inbox cargo on the ground. A raven landing at
 * a perch is shown to a player within 80 m. Each test builds perches along the x axis with Build,
 * loads cargo with Put and dispatches with Send before driving the host.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class PieceTests : WorldTest
    {
        [Fact]
        public void PerchWithDeliveriesInItsInboxCannotBeRemoved()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 300f);
            Put(a, "Wood", 1);
            Send(a);
            // B is the destination, so the pending delivery sits in B's inbox; A, the sender, has
            // nothing waiting and can be removed.
            Host.Look("B");
            Assert.Equal("It can't be removed now", Host.Remove());
            Host.Look("A");
            Assert.Equal("Removed", Host.Remove());
        }

        [Fact]
        public void DestroyedPerchDropsTheCargoOfItsInbox()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 300f);
            Put(a, "Wood", 30);
            Send(a);
            Host.Look("B");
            Host.Smash();
            // The 30 wood waiting in B's inbox ends up on the ground, and only perch A is left
            // standing.
            Assert.Contains("Wood x30 on the ground at", string.Join("\n", Host.Scene()));
            Assert.Single(Host.Pieces());
        }

        [Fact]
        public void LandingRavenIsShownToAPlayerWithin80m()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 50f);
            Put(a, "Wood", 1);
            Send(a);
            // The player stands 150 m from B, beyond the 80 m range, yet the raven still shows on
            // B's perch after the flight.
            Host.Goto(200f, 0f);
            Host.Wait(7f);
            Assert.True(b.transform.Find("RavenPost_PerchedRaven").gameObject.activeSelf);
            // The extra wait lets the first landing finish before the second flight is sent.
            Host.Wait(4f);

            Put(a, "Wood", 1);
            Send(a);
            Host.Goto(60f, 0f);
            // A 10 s flight lands with a 5 s lead.
            Host.Wait(4f);
            // With the player only 10 m from B, the perched raven is still visible 4 s into the
            // second flight.
            Assert.True(b.transform.Find("RavenPost_PerchedRaven").gameObject.activeSelf);
            Host.Wait(2f);
            // Two seconds later the perched model is hidden, and a flight object within 40 m of
            // the seat stands for the landing raven.
            Assert.False(b.transform.Find("RavenPost_PerchedRaven").gameObject.activeSelf);
            Assert.Contains(Object.FindObjectsByType<RavenFlight>(FindObjectsSortMode.None),
                f => Vector3.Distance(f.transform.position, b.SeatPosition) < 40f);
        }
    }
}
