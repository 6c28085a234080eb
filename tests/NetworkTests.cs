/*
 * Checks the messages passed between games. It covers missed-landing notices kept for an absent
 * player, landings of flights saved with the world, and the server's perch list and a client's use
 * of it. It also covers inbox writes sent to whoever owns a perch, ravens flying back from a
 * removed perch, and take-offs shown to nearby players.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class NetworkTests : WorldTest
    {
        [Fact]
        public void NoticesForAnOfflinePlayerWaitTenAtMostUntil15sAfterReturn()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 50f);
            // Eleven letters are sent before logging out, one more than the notices that are kept.
            for (int i = 1; i <= 11; i++)
            {
                a.Draft = "Letter " + i;
                a.Send(Host.Player);
                Host.Frame();
            }
            Host.Logout();
            Host.Wait(10f);
            Host.Login("Viking");
            Host.News();
            // Notices are sent on the server's once-a-second tick.
            Host.Wait(13f);
            Assert.DoesNotContain("While you were away", News());
            Host.Wait(4f);
            // By 17 s after the return all ten notices have come, and the eleventh letter never
            // gets one.
            string[] missed = News().Split('\n').Where(l => l.Contains("While you were away: Letter from A has landed at B")).ToArray();
            Assert.Equal(10, missed.Length);
        }

        [Fact]
        public void DeliveriesInFlightWhenTheWorldLoadsGetTheirNotices()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 300f);
            Put(a, "Wood", 1);
            Send(a);
            // With the old save file deleted, the load below reads only what Host.Save writes now,
            // flight included.
            File.Delete(ValheimHost.SaveFile);
            Host.Save();
            Host.StartWorld(load: true);
            Host.Wait(63f);
            Assert.Contains("[TopLeft] Raven from A has landed at B", News());
        }

        [Fact]
        public void ServerAnswersAClientsPerchListRequest()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 100f);
            long bob = Host.Join("Bob");
            Host.Receive(bob, "RavenPost_RequestPerches", new byte[0]);

            (string method, byte[] arguments) = Host.SentTo(bob).Single();
            Assert.Equal("RavenPost_Perches", method);
            // The argument is a package holding the list package: a count, then each perch's
            // ZDOID, name and position, with A first at the origin.
            ZPackage list = new ZPackage(arguments).ReadPackage();
            Assert.Equal(2, list.ReadInt());
            Assert.Equal(Zdo(a).m_uid, list.ReadZDOID());
            Assert.Equal("A", list.ReadString());
            Assert.Equal(Vector3.zero, list.ReadVector3());
        }

        [Fact]
        public void ClientOffersThePerchesTheServerSent()
        {
            long server = Host.StartClient("Server");
            Host.Frame();
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 50f);
            // As a client, the perch waits for the server's list instead of using the perches
            // built here, and asks the server for it.
            Assert.Contains("Build another perch to send to", Host.Look("A"));
            Assert.Contains(Host.SentTo(server), s => s.Method == "RavenPost_RequestPerches");

            // The server's list, unsorted; Far is a perch whose ZDO this client doesn't hold.
            ZDOID far = new ZDOID(server, 7u);
            ZPackage list = new ZPackage();
            list.Write(2);
            list.Write(far);
            list.Write("Far");
            list.Write(new Vector3(0f, 0f, 200f));
            list.Write(Zdo(b).m_uid);
            list.Write("B");
            list.Write(b.transform.position);
            Host.Receive(server, "RavenPost_Perches", Args(p => p.Write(list)));
            // B is offered first, though Far comes first in the list.
            Assert.Contains("To: B (50 m", Host.Look("A"));
            Host.Key(KeyCode.J);
            // Far is offered from the list alone, 200 m away by the position sent for it.
            Assert.Contains("To: Far (200 m", Host.Look("A"));

            Put(a, "Wood", 1);
            Send(a);
            // The delivery sent to the server names Far's ZDOID first.
            byte[] deliver = Host.SentTo(server).Last(s => s.Method == "RavenPost_Deliver").Arguments;
            Assert.Equal(far, new ZPackage(deliver).ReadZDOID());
        }

        [Fact]
        public void ServersInboxWriteForTheClientsPerchLandsInItsCargo()
        {
            long server = Host.StartClient("Server");
            Host.Frame();
            RavenPerch b = Build("B", 0f);
            Host.Give("Wood", 50);
            // Arriving 5 s from now, the delivery holds the 50 wood packed from the player's bag.
            Delivery delivery = new Delivery
            {
                From = "Far", FromPlayer = "Bob", ArriveAt = PostOffice.Now + 5,
                Items = PostOffice.PackItems(Host.Player.GetInventory().GetAllItems())
            };
            Host.Receive(server, "RavenPost_AddToInbox", Args(p => { p.Write(Zdo(b).m_uid); p.Write(PostOffice.Serialize(delivery)); }));
            Assert.Single(PostOffice.ReadInbox(Zdo(b)));
            // Once the arrival time has passed, the inbox entry is moved into B's cargo.
            Host.Wait(8f);
            Assert.Empty(PostOffice.ReadInbox(Zdo(b)));
            Assert.Equal(50, Cargo(b).CountItems("$item_wood"));
        }

        [Fact]
        public void RavenToAGonePerchFliesBackAndInboxWritesGoToTheOwner()
        {
            RavenPerch a = Build("A", 0f);
            RavenPerch b = Build("B", 100f);
            ZDOID gone = Zdo(b).m_uid;
            long bob = Host.Join("Bob");
            Host.Look("B");
            // Smashing B removes the perch that the next delivery names.
            Host.Smash();
            Delivery delivery = new Delivery { From = "Bob's perch", FromPlayer = "Bob", ArriveAt = PostOffice.Now + 5, Note = "Hi" };
            // Deliver carries the target perch, the perch to fall back to, and the serialized
            // delivery.
            Host.Receive(bob, "RavenPost_Deliver", Args(p => { p.Write(gone); p.Write(Zdo(a).m_uid); p.Write(PostOffice.Serialize(delivery)); }));
            Assert.Equal("Hi", PostOffice.ReadInbox(Zdo(a)).Single().Note);
            Assert.Contains("-> Bob: RavenPost_Notify(The perch was gone - your raven flew back to A)", News());

            // Bob holds A now: the server hands the write to him; when he no longer does, it comes back.
            Zdo(a).SetOwner(bob);
            Host.Receive(bob, "RavenPost_Deliver", Args(p => { p.Write(Zdo(a).m_uid); p.Write(Zdo(a).m_uid); p.Write(PostOffice.Serialize(delivery)); }));
            (string method, byte[] arguments) = Host.SentTo(bob).Last();
            Assert.Equal("RavenPost_AddToInbox", method);
            // Handling the forwarded write here adds a second entry to A's inbox.
            Host.Receive(bob, method, arguments);
            Assert.Equal(2, PostOffice.ReadInbox(Zdo(a)).Count);

            // An inbox stored by a newer version is left as it is by the next write.
            byte[] newer = Args(p => { p.Write(4); p.Write(0); });
            Zdo(a).Set(PostOffice.InboxKey, newer);
            Host.Receive(bob, method, arguments);
            Assert.Equal(newer, Zdo(a).GetByteArray(PostOffice.InboxKey, null));
        }

        [Fact]
        public void OthersSeeATakeOffNearbyAndTheSeatedRavenHides()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 300f);
            long bob = Host.Join("Bob");
            Put(a, "Wood", 1);
            Send(a);
            // The take-off call sent to Bob is kept so it can be replayed as if it came from him.
            byte[] takeOff = Host.SentTo(bob).Single(s => s.Method == "RavenPost_TakeOff").Arguments;
            // This player's own flight has gone and the raven is back on its perch.
            Host.Wait(14f);
            Assert.Empty(Object.FindObjectsByType<RavenFlight>(FindObjectsSortMode.None));

            // Bob's game gets the same call, as this player's game would get his.
            Host.Goto(160f, 0f);
            // At 160 m from A, the call spawns no flight.
            Host.Receive(bob, "RavenPost_TakeOff", takeOff);
            Assert.Empty(Object.FindObjectsByType<RavenFlight>(FindObjectsSortMode.None));
            // At 10 m from A, the same call spawns one flight and hides A's seated raven.
            Host.Goto(0f, 10f);
            Host.Receive(bob, "RavenPost_TakeOff", takeOff);
            Assert.Single(Object.FindObjectsByType<RavenFlight>(FindObjectsSortMode.None));
            Assert.False(a.transform.Find("RavenPost_PerchedRaven").gameObject.activeSelf);
        }
    }
}
