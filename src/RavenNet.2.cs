/*
 * Carries raven traffic over routed RPCs, with the server alone accepting deliveries and timing
 * arrivals. A sender invokes RpcDeliver. The server resolves the destination perch, falling back
 * to the source, and writes the delivery into that perch's inbox, either itself or through the
 * ZDO's owner. It then queues a notice that ServerTick sends once PostOffice.Now passes ArriveAt.
 * Perch lists are requested and answered the same way, and take-off broadcasts let nearby clients
 * see the flight. Register must run first, and it resets all queued server state for a new world.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RavenPost
{
	/// <summary>
	/// Ravens over the network. The server keeps the clock: a delivery is written into its
	/// perch's inbox, and when its flight is up the sender - or everyone, for a letter - is told.
	/// The server also answers requests for the list of perches.
	/// </summary>
	internal static class RavenNet
	{
		private const string RpcRequestPerches = "RavenPost_RequestPerches";
		private const string RpcPerches = "RavenPost_Perches";
		private const string RpcDeliver = "RavenPost_Deliver";
		private const string RpcAddToInbox = "RavenPost_AddToInbox";
		private const string RpcServerWrite = "RavenPost_ServerWrite";
		private const string RpcNotify = "RavenPost_Notify";
		private const string RpcTakeOff = "RavenPost_TakeOff";

		// Only players this close to the take-off see the raven go.
		private const float TakeOffViewDistance = 150f;

		/// <summary>
		/// False until the first server tick after Register, which then scans existing inboxes
		/// once.
		/// </summary>
		private static bool s_scannedWorld;
		/// <summary>
		/// Throttles ServerTick to at most once per second of Time.time.
		/// </summary>
		private static float s_nextTick;

		private class PendingNotice
		{
			public double At;
			public string Recipient; // null -> broadcast
			public string Message;
		}

		private static readonly List<PendingNotice> s_pending = new List<PendingNotice>();
		/// <summary>
		/// Delivery keys already queued, so a delivery reached by both the world scan and OnDeliver
		/// is announced only once.
		/// </summary>
		private static readonly HashSet<string> s_scheduled = new HashSet<string>();

		public static void Register()
		{
			if (ZRoutedRpc.instance == null)
				return;
			s_pending.Clear();
			s_scheduled.Clear();
			s_scannedWorld = false;
			PostOffice.ResetForNewWorld();

			var rpc = ZRoutedRpc.instance;
			rpc.Register(RpcRequestPerches, OnRequestPerches);
			rpc.Register<ZPackage>(RpcPerches, OnPerches);
			rpc.Register<ZDOID, ZDOID, ZPackage>(RpcDeliver, OnDeliver);
			rpc.Register<ZDOID, ZPackage>(RpcAddToInbox, OnAddToInbox);
			rpc.Register<ZDOID, ZPackage>(RpcServerWrite, OnServerWrite);
			rpc.Register<string>(RpcNotify, OnNotify);
			rpc.Register<Vector3, Vector3, ZPackage>(RpcTakeOff, OnTakeOff);
		}

		#region Perch registry

		public static void RequestPerches()
			=> ZRoutedRpc.instance?.InvokeRoutedRPC(RpcRequestPerches);

		private static void OnRequestPerches(long sender)
		{
			// Only the server answers, and the reply goes back to the requester alone.
			if (!PostOffice.IsServer)
				return;
			var list = PostOffice.GetPerches();
			var pkg = new ZPackage();
			// A count, then Id, Name and Position per perch, read back in that order by OnPerches.
			pkg.Write(list.Count);
			foreach (var p in list)
			{
				pkg.Write(p.Id);
				pkg.Write(p.Name);
				pkg.Write(p.Position);
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPerches, pkg);
		}

		private static void OnPerches(long sender, ZPackage pkg)
		{
			// The server keeps its own list, so only clients take this reply.
			if (PostOffice.IsServer)
				return;
			var list = new List<PerchInfo>();
			var count = pkg.ReadInt();
			for (int i = 0; i < count; i++)
				list.Add(new PerchInfo
				{
					Id = pkg.ReadZDOID(),
					Name = pkg.ReadString(),
					Position = pkg.ReadVector3(),
				});
			PostOffice.SetClientPerches(list);
		}

		#endregion

		#region Delivery

		public static void SendDelivery(ZDOID destination, ZDOID source, Delivery d)
		{
			// sent even when we are the server: the routed RPC loops back to us
			ZRoutedRpc.instance.InvokeRoutedRPC(RpcDeliver, destination, source, PostOffice.Serialize(d));
		}

		private static void OnDeliver(long sender, ZDOID destination, ZDOID source, ZPackage pkg)
		{
			if (!PostOffice.IsServer)
				return;
			var d = PostOffice.Deserialize(pkg);
			var zdo = ZDOMan.instance.GetZDO(destination);
			string perchName;
			// Destination missing or invalid: the delivery goes to the source perch instead, and
			// the sender is told.
			if (zdo == null || !zdo.IsValid())
			{
				// destination gone while the raven was off: bring it home, with the bad news
				zdo = ZDOMan.instance.GetZDO(source);
				if (zdo == null || !zdo.IsValid())
				{
					Plugin.Log.LogWarning($"Delivery from '{d.From}' has nowhere to go; both perches are gone.");
					return;
				}
				perchName = PostOffice.GetName(zdo);
				Notify(d.FromPlayer, "The perch was gone - your raven flew back to " + perchName);
			}
			else
				perchName = PostOffice.GetName(zdo);

			// The inbox is written before the notice is queued, so the notice never precedes
			// stored mail.
			WriteToOwner(zdo, d);
			Schedule(zdo.m_uid, perchName, d);
		}

		/// <summary>Write into the perch's inbox, wherever that ZDO currently lives.</summary>
		private static void WriteToOwner(ZDO zdo, Delivery d)
		{
			long owner = zdo.GetOwner();
			long mine = ZDOMan.GetSessionID();
			// The server writes directly when the ZDO is unowned, owned by itself, or its owner is
			// not a connected peer.
			if (owner != 0 && owner != mine && ZNet.instance.GetPeer(owner) != null)
			{
				ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcAddToInbox, zdo.m_uid, PostOffice.Serialize(d));
				return;
			}
			PostOffice.AppendToInbox(zdo, d);
		}

		private static void OnAddToInbox(long sender, ZDOID id, ZPackage pkg)
		{
			var zdo = ZDOMan.instance.GetZDO(id);
			if (zdo != null && zdo.IsOwner())
				PostOffice.AppendToInbox(zdo, PostOffice.Deserialize(pkg));
			else
			{
				// ownership moved between the server's check and this arrival; hand it back to the server
				pkg.SetPos(0);
				ZRoutedRpc.instance.InvokeRoutedRPC(RpcServerWrite, id, pkg);
			}
		}

		private static void OnServerWrite(long sender, ZDOID id, ZPackage pkg)
		{
			if (!PostOffice.IsServer)
				return;
			var zdo = ZDOMan.instance.GetZDO(id);
			if (zdo != null && zdo.IsValid())
				PostOffice.AppendToInbox(zdo, PostOffice.Deserialize(pkg));
		}

		#endregion

		#region Arrival notices

		private static void Schedule(ZDOID perch, string perchName, Delivery d)
		{
			// HashSet.Add returns false for a key already seen, which stops a second notice.
			if (!s_scheduled.Add(d.Key(perch)))
				return;
			var msg = PostOffice.ArrivalMessage(d, perchName);
			// A delivery with a note is broadcast to everyone; otherwise only the sending player
			// hears of it.
			s_pending.Add(new PendingNotice {At = d.ArriveAt, Recipient = d.HasNote ? null : d.FromPlayer, Message = msg});
		}

		public static void ServerTick()
		{
			if (!PostOffice.IsServer || !PostOffice.IsActive || Time.time < s_nextTick)
				return;
			s_nextTick = Time.time + 1f;

			if (!s_scannedWorld)
			{
				// ravens already in flight when the world loads
				s_scannedWorld = true;
				double now0 = PostOffice.Now;
				foreach (var zdo in PostOffice.GetAllPerchZdos())
					foreach (var d in PostOffice.ReadInbox(zdo))
						if (!d.HasArrived(now0))
							Schedule(zdo.m_uid, PostOffice.GetName(zdo), d);
			}

			double now = PostOffice.Now;
			// Iterates backwards so RemoveAt does not skip the next entry.
			for (int i = s_pending.Count - 1; i >= 0; i--)
			{
				var p = s_pending[i];
				// With At = 120, a tick at now 119.5 keeps the notice, and the next tick at about
				// 120.5 sends it.
				if (p.At > now)
					continue;
				s_pending.RemoveAt(i);
				Notify(p.Recipient, p.Message);
			}
		}

		private static void Notify(string playerName, string message)
		{
			if (playerName == null)
			{
				// Target 0 routes the message to every peer.
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcNotify, message);
				return;
			}
			// The host's own player is not among the peers, so it is shown directly.
			if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == playerName)
				OnNotify(0, message);
			foreach (var peer in ZNet.instance.GetPeers())
				if (peer.m_playerName == playerName)
					ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcNotify, message);
		}

		private static void OnNotify(long sender, string message)
		{
			if (MessageHud.instance)
				MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message);
		}

		#endregion

		#region Take-off

		public static void BroadcastTakeOff(Vector3 from, Vector3 to, float flightSeconds, float speed)
		{
			var pkg = new ZPackage();
			// Flight time and speed travel in the package; OnTakeOff reads them in this order.
			pkg.Write(flightSeconds);
			pkg.Write(speed);
			ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcTakeOff, from, to, pkg);
		}

		/// <summary>Players in range see the raven go; perches at the take-off point hide their seated raven meanwhile.</summary>
		private static void OnTakeOff(long sender, Vector3 from, Vector3 to, ZPackage pkg)
		{
			if (sender == ZDOMan.GetSessionID() || !Player.m_localPlayer)
				return; // the sender already launched its own raven
			// Players more than TakeOffViewDistance from the take-off point see nothing.
			if (Vector3.Distance(Player.m_localPlayer.transform.position, from) > TakeOffViewDistance)
				return;
			var t = pkg.ReadSingle();
			var s = pkg.ReadSingle();
			float visible = RavenFlight.Launch(from, to, t, s);
			// Perches whose seat is within 0.5 of the take-off point hide their seated raven for
			// the visible flight time plus one second.
			foreach (var perch in Object.FindObjectsByType<RavenPerch>(FindObjectsSortMode.None))
				if (Vector3.Distance(perch.SeatPosition, from) < 0.5f)
					perch.HideSeatedRaven(visible + 1.0f);
		}

		#endregion
	}
}
