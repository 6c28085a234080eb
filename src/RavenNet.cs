/*
 * Carries the mod's multiplayer traffic over routed RPCs. Clients ask the server for the perch
 * directory, and deliveries go to the server, which writes them into the destination perch's inbox
 * through whichever peer owns its ZDO. Arrival notices are queued and sent when due, and take-offs
 * are replayed on nearby clients. Register must run once per world before any of this, since it
 * also clears the static queues. The server drives notices from ServerTick: it schedules
 * deliveries as they come in and, once per world, from inboxes already stored, then sends them,
 * broadcasts them or holds them for offline players until they return.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RavenPost
{
    internal static class RavenNet
    {
        private const string RpcRequestPerches = "RavenPost_RequestPerches";
        private const string RpcPerches = "RavenPost_Perches";
        private const string RpcDeliver = "RavenPost_Deliver";
        private const string RpcAddToInbox = "RavenPost_AddToInbox";
        private const string RpcServerWrite = "RavenPost_ServerWrite";
        private const string RpcNotify = "RavenPost_Notify";
        private const string RpcTakeOff = "RavenPost_TakeOff";

        // Only nearby clients render the flight themselves.
        private const float TakeOffViewDistance = 150f;

        /// <summary>
        /// Set once ServerTick has scheduled notices for deliveries already stored in the world;
        /// Register resets it.
        /// </summary>
        private static bool s_scannedWorld;
        /// <summary>
        /// Time.time at which ServerTick next does work, so it runs at most once per second.
        /// </summary>
        private static float s_nextTick;

        /// <summary>
        /// A notice waiting for its time At; when due it is broadcast if Recipient is null, or sent
        /// to that player otherwise.
        /// </summary>
        private class PendingNotice
        {
            public double At;
            public string Recipient; // null = everyone
            public string Sender;    // who to keep it for, if they're offline
            public string Message;
        }

        /// <summary>
        /// Notices not yet due; ServerTick removes each one once its time passes.
        /// </summary>
        private static readonly List<PendingNotice> s_pending = new List<PendingNotice>();
        /// <summary>
        /// Keys of deliveries already scheduled, so the same delivery seen from OnDeliver and from
        /// the world scan is queued only once.
        /// </summary>
        private static readonly HashSet<string> s_scheduled = new HashSet<string>();

        // Notices that came due while their recipient was offline, kept rather
        // than dropped.
        private const int MaxMissedPerPlayer = 10;
        /// <summary>
        /// How long a player must have been online before held notices are replayed to them.
        /// </summary>
        private const float MissedDelaySeconds = 15f;
        /// <summary>
        /// Held notices per player name, oldest first, at most MaxMissedPerPlayer each.
        /// </summary>
        private static readonly Dictionary<string, List<string>> s_missed
            = new Dictionary<string, List<string>>();
        /// <summary>
        /// Time.time at which each name was first seen online in its current stretch; an entry is
        /// removed when the player leaves.
        /// </summary>
        private static readonly Dictionary<string, float> s_onlineSince
            = new Dictionary<string, float>();

        public static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // This static state outlives a logout - schedules and held notices
            // from a world we've left must not carry into the next one.
            s_pending.Clear();
            s_scheduled.Clear();
            s_missed.Clear();
            s_onlineSince.Clear();
            s_scannedWorld = false;
            PostOffice.ResetForNewWorld();
            // Each handler's parameter types must match what its sender passes: ZDOIDs, Vector3s
            // and a ZPackage carry the payloads.
            rpc.Register(RpcRequestPerches, OnRequestPerches);
            rpc.Register<ZPackage>(RpcPerches, OnPerches);
            rpc.Register<ZDOID, ZDOID, ZPackage>(RpcDeliver, OnDeliver);
            rpc.Register<ZDOID, ZPackage>(RpcAddToInbox, OnAddToInbox);
            rpc.Register<ZDOID, ZPackage>(RpcServerWrite, OnServerWrite);
            rpc.Register<string>(RpcNotify, OnNotify);
            rpc.Register<Vector3, Vector3, ZPackage>(RpcTakeOff, OnTakeOff);
        }

        public static void RequestPerches()
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcRequestPerches);
        }

        // --- server directory sync ---

        private static void OnRequestPerches(long sender)
        {
            // Only the server answers, writing each perch as id, name and position, the order
            // OnPerches reads them back in, and replying only to the peer that asked.
            if (!PostOffice.IsServer)
            {
                return;
            }
            var pkg = new ZPackage();
            var perches = PostOffice.GetPerches();
            pkg.Write(perches.Count);
            foreach (var perch in perches)
            {
                pkg.Write(perch.Id);
                pkg.Write(perch.Name);
                pkg.Write(perch.Position);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPerches, pkg);
        }

        private static void OnPerches(long sender, ZPackage pkg)
        {
            // The server ignores the reply; clients hand the whole list to
            // PostOffice.SetClientPerches.
            if (PostOffice.IsServer)
            {
                return;
            }
            var list = new List<PerchInfo>();
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                list.Add(new PerchInfo
                {
                    Id = pkg.ReadZDOID(),
                    Name = pkg.ReadString(),
                    Position = pkg.ReadVector3(),
                });
            }
            PostOffice.SetClientPerches(list);
        }

        // --- delivery to the destination perch's owner ---

        public static void SendDelivery(ZDOID destination, ZDOID source, Delivery d)
        {
            // Carries both perch ids so the server can fall back to the source perch; OnDeliver
            // acts only on the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                RpcDeliver, destination, source, PostOffice.Serialize(d));
        }

        private static void OnDeliver(long sender, ZDOID destination, ZDOID source, ZPackage pkg)
        {
            if (!PostOffice.IsServer)
            {
                return;
            }
            var delivery = PostOffice.Deserialize(pkg);
            var zdo = ZDOMan.instance.GetZDO(destination);

            // Destination ZDO is gone: the raven flies back and delivers to the
            // source perch's inbox instead, and the sender hears about it.
            string destinationName;
            // If the destination is gone, the delivery goes to the source perch instead and the
            // sender is told now or on their return. If both are gone, it is logged and dropped.
            if (zdo == null || !zdo.IsValid())
            {
                zdo = ZDOMan.instance.GetZDO(source);
                if (zdo == null || !zdo.IsValid())
                {
                    Plugin.Log.LogWarning("Delivery from '" + delivery.From + "' has nowhere to go; both perches are gone.");
                    return;
                }
                destinationName = PostOffice.GetName(zdo);
                var msg = "The perch was gone - your raven flew back to " + destinationName;
                if (!Notify(delivery.FromPlayer, msg))
                {
                    RememberMissed(delivery.FromPlayer, msg);
                }
            }
            else
            {
                destinationName = PostOffice.GetName(zdo);
            }
            // The notice is keyed by the perch that actually received the delivery, which is the
            // source perch after a fall back.
            WriteToOwner(zdo, delivery);
            Schedule(zdo.m_uid, destinationName, delivery);
        }

        private static void WriteToOwner(ZDO zdo, Delivery d)
        {
            var owner = zdo.GetOwner();
            var me = ZDOMan.GetSessionID();
            // Only a connected peer other than this one that owns the ZDO is asked to write. With
            // no owner, this peer as owner, or an owner that is no longer connected, the append
            // happens here.
            if (owner != 0 && owner != me && ZNet.instance.GetPeer(owner) != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcAddToInbox, zdo.m_uid, PostOffice.Serialize(d));
            }
            else
            {
                PostOffice.AppendToInbox(zdo, d);
            }
        }

        private static void OnAddToInbox(long sender, ZDOID id, ZPackage pkg)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.IsOwner())
            {
                PostOffice.AppendToInbox(zdo, PostOffice.Deserialize(pkg));
                return;
            }
            // Owner changed between check and now - hand it to the server, which serializes writes.
            pkg.SetPos(0);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcServerWrite, id, pkg);
        }

        private static void OnServerWrite(long sender, ZDOID id, ZPackage pkg)
        {
            // Only the server writes here, whether or not it owns the ZDO.
            if (!PostOffice.IsServer)
            {
                return;
            }
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.IsValid())
            {
                PostOffice.AppendToInbox(zdo, PostOffice.Deserialize(pkg));
            }
        }

        // --- arrival notices ---

        private static void Schedule(ZDOID perch, string perchName, Delivery d)
        {
            // HashSet.Add returns false for a key already present, so a delivery scheduled once is
            // never queued again.
            if (!s_scheduled.Add(d.Key(perch)))
            {
                return;
            }
            var message = PostOffice.ArrivalMessage(d, perchName);
            // Letters go to everyone, while other deliveries are announced only to the player who
            // sent them. Sender is kept so a letter's notice can be held for an offline sender.
            s_pending.Add(new PendingNotice
            {
                At = d.ArriveAt,
                Recipient = d.HasNote ? null : d.FromPlayer, // letters are announced to everyone
                Sender = d.FromPlayer,
                Message = message,
            });
        }

        /// <summary>Server tick: sends the arrival notices that have come due.</summary>
        public static void ServerTick()
        {
            // Runs only on an active server, at most once per second of Time.time; due times are
            // compared against PostOffice.Now.
            if (!PostOffice.IsServer || !PostOffice.IsActive || Time.time < s_nextTick)
            {
                return;
            }
            s_nextTick = Time.time + 1f;

            // Once per world, schedule notices for deliveries still in flight.
            if (!s_scannedWorld)
            {
                s_scannedWorld = true;
                // Catches deliveries that were stored before this session and are still in flight,
                // since OnDeliver never saw them.
                var now = PostOffice.Now;
                foreach (var zdo in PostOffice.GetAllPerchZdos())
                {
                    foreach (var d in PostOffice.ReadInbox(zdo))
                    {
                        if (!d.HasArrived(now))
                        {
                            Schedule(zdo.m_uid, PostOffice.GetName(zdo), d);
                        }
                    }
                }
            }

            var time = PostOffice.Now;
            // Walks backwards so RemoveAt does not shift items not yet visited.
            for (var i = s_pending.Count - 1; i >= 0; i--)
            {
                var p = s_pending[i];
                if (p.At > time)
                {
                    continue;
                }
                s_pending.RemoveAt(i);
                if (p.Recipient == null)
                {
                    Broadcast(p.Message);
                    // If the sender is offline, keep it for them too.
                    if (!string.IsNullOrEmpty(p.Sender) && !IsOnline(p.Sender))
                    {
                        RememberMissed(p.Sender, p.Message);
                    }
                }
                else if (!Notify(p.Recipient, p.Message))
                {
                    RememberMissed(p.Recipient, p.Message);
                }
            }

            DeliverMissed();
        }

        private static HashSet<string> OnlineNames()
        {
            var names = new HashSet<string>();
            if (Player.m_localPlayer)
            {
                // The server's own local player is included alongside its peers.
                names.Add(Player.m_localPlayer.GetPlayerName());
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!string.IsNullOrEmpty(peer.m_playerName))
                {
                    names.Add(peer.m_playerName);
                }
            }
            return names;
        }

        private static bool IsOnline(string playerName)
        {
            return OnlineNames().Contains(playerName);
        }

        private static void RememberMissed(string playerName, string message)
        {
            if (string.IsNullOrEmpty(playerName))
            {
                return;
            }
            if (!s_missed.TryGetValue(playerName, out var list))
            {
                s_missed[playerName] = list = new List<string>();
            }
            list.Add(message);
            // An eleventh held notice pushes out the oldest, so the ten newest remain.
            if (list.Count > MaxMissedPerPlayer)
            {
                list.RemoveAt(0); // oldest first; keep the freshest
            }
        }

        private static void DeliverMissed()
        {
            var online = OnlineNames();
            // Copies the keys because entries are removed during the loop; names no longer online
            // are dropped so a rejoin restarts the wait.
            foreach (var name in new List<string>(s_onlineSince.Keys))
            {
                if (!online.Contains(name))
                {
                    s_onlineSince.Remove(name);
                }
            }
            foreach (var name in online)
            {
                if (!s_onlineSince.ContainsKey(name))
                {
                    s_onlineSince[name] = Time.time;
                }
                // A player first seen online at 100 s gets held notices on the first tick at or
                // after 115 s.
                if (Time.time - s_onlineSince[name] < MissedDelaySeconds)
                {
                    continue;
                }
                if (!s_missed.TryGetValue(name, out var list))
                {
                    continue;
                }
                // The list is removed before sending, and each notice is prefixed with While you
                // were away.
                s_missed.Remove(name);
                foreach (var message in list)
                {
                    Notify(name, "While you were away: " + message);
                }
            }
        }

        private static void Broadcast(string message)
        {
            // Target 0L addresses every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNotify, message);
        }

        private static bool Notify(string playerName, string message)
        {
            // Whether a client actually saw it is the caller's call: an
            // undelivered notice gets remembered and re-delivered when the
            // player comes back (DeliverMissed), rather than dropped.
            var delivered = false;
            // The server's own player is shown the message directly, and every peer with that name
            // gets it by RPC; returns true if at least one of them matched.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == playerName)
            {
                OnNotify(0L, message);
                delivered = true;
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_playerName == playerName)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcNotify, message);
                    delivered = true;
                }
            }
            return delivered;
        }

        private static void OnNotify(long sender, string message)
        {
            // Shown top left; does nothing where no MessageHud exists.
            if (MessageHud.instance)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true);
            }
        }

        // --- the bird itself leaving ---

        /// <summary>Every client flies its own copy.</summary>
        public static void BroadcastTakeOff(Vector3 from, Vector3 to, float flightSeconds, float speed)
        {
            // Flight time and speed go into the package in the order OnTakeOff reads them.
            var pkg = new ZPackage();
            pkg.Write(flightSeconds);
            pkg.Write(speed);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTakeOff, from, to, pkg);
        }

        private static void OnTakeOff(long sender, Vector3 from, Vector3 to, ZPackage pkg)
        {
            // The sending client already flies its own bird, and a peer with no local player has
            // no one to see it.
            if (sender == ZDOMan.GetSessionID() || !Player.m_localPlayer)
            {
                return; // the sender flies their own
            }
            if (Vector3.Distance(Player.m_localPlayer.transform.position, from) > TakeOffViewDistance)
            {
                return; // nobody here can see it
            }
            var flightSeconds = pkg.ReadSingle();
            var speed = pkg.ReadSingle();
            var firstFlown = RavenFlight.Launch(from, to, flightSeconds, speed);
            foreach (var perch in UnityEngine.Object.FindObjectsByType<RavenPerch>(FindObjectsSortMode.None))
            {
                // A perch whose seat lies within 0.5 m of the take-off point is the one the bird
                // left. Its seated raven stays hidden for one second past the value Launch
                // returned.
                if (Vector3.Distance(perch.SeatPosition, from) < 0.5f)
                {
                    perch.HideSeatedRaven(firstFlown + 1f);
                }
            }
        }
    }
}
