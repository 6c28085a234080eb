/*
 * Stores and moves raven deliveries: each perch object in the world keeps its name and a versioned
 * byte array holding its inbox, and PostOffice reads, appends to and rewrites that array. The same
 * delivery layout is reused as a one-delivery message from client to server, prefixed with the
 * format version so the reader knows which fields follow. Cargo travels inside each delivery as a
 * serialised 8-by-10 inventory. The server scans the world's perch objects directly, at most every
 * three seconds, while a client holds only the list it last received and asks for a fresh one on
 * the same three-second throttle. The remaining helpers turn distance and weight into flight time
 * and format durations, distances and arrival messages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RavenPost
{
    /// <summary>
    /// A raven on its way to a perch, or sitting in that perch's inbox.
    /// </summary>
    internal class Delivery
    {
        /// <summary>
        /// World time, on the clock of PostOffice.Now, at which the raven lands; HasArrived
        /// compares against it and Key embeds it.
        /// </summary>
        public double ArriveAt;
        public string From;
        /// <summary>
        /// Stored with the delivery, so the flag survives the inbox being read and rewritten.
        /// </summary>
        public bool Notified;
        /// <summary>
        /// Cargo as produced by PackItems; null or empty data unpacks to an empty inventory.
        /// </summary>
        public byte[] Items;

        /// <summary>Where the sender stood. Zero when unknown.</summary>
        public Vector3 FromPos;

        /// <summary>Optional note the sender wrote; empty if none.</summary>
        public string Note = "";

        /// <summary>Character name of the player who sent it; empty if unknown.</summary>
        public string FromPlayer = "";

        /// <summary>World time the raven left the sender.</summary>
        public double SentAt;

        public bool HasNote => !string.IsNullOrEmpty(Note);

        public bool HasArrived(double now) => now >= ArriveAt;
        /// <summary>
        /// Unpacks the whole cargo inventory on every read, so callers in a loop pay one
        /// deserialisation per access.
        /// </summary>
        public bool HasCargo => PostOffice.UnpackItems(Items).NrOfItems() > 0;
        /// <summary>
        /// Builds an identifier from the perch id and the arrival time; the "R" round-trip format
        /// keeps every bit of the double, so two arrival times that differ only in late digits
        /// still give different keys.
        /// </summary>
        public string Key(ZDOID perch) => perch + ":" + ArriveAt.ToString("R");
    }

    /// <summary>One perch as a client sees it.</summary>
    internal class PerchInfo
    {
        public ZDOID Id;
        public string Name;
        public Vector3 Position;
    }

    /// <summary>
    /// All the ZDO storage logic for the mod. Every perch is one ZDO (prefab piece_ravenperch).
    ///   ZDO["ravenpost_name"]  string    display name
    ///   ZDO["ravenpost_inbox"] byte[]    serialised List&lt;Delivery&gt;
    /// The server runs this class directly; clients ask it over RPC (see RavenNet).
    /// </summary>
    internal static class PostOffice
    {
        public const string NameKey = "ravenpost_name";
        public const string InboxKey = "ravenpost_inbox";
        /// <summary>
        /// Highest inbox layout this code understands and the one it always writes: layout 1 has
        /// the four base fields, 2 adds FromPos, and 3 adds Note, FromPlayer and SentAt.
        /// </summary>
        private const int InboxVersion = 3;

        /// <summary>
        /// Server-side cache filled by GetAllPerchZdos and cleared in place on each rescan, so a
        /// caller holding the returned list sees it change.
        /// </summary>
        private static readonly List<ZDO> s_perches = new List<ZDO>();
        /// <summary>
        /// -999 is far below Time.time, which starts at zero, so the first call always rescans;
        /// InvalidatePerches reuses the same value.
        /// </summary>
        private static float s_perchesRefreshedAt = -999f;

        /// <summary>
        /// Client copy, replaced wholesale by SetClientPerches rather than edited.
        /// </summary>
        private static List<PerchInfo> s_clientPerches = new List<PerchInfo>();
        private static float s_clientPerchesRequestedAt = -999f;

        // ---- world state ------------------------------------------------

        public static bool IsActive => ZNet.instance && ZDOMan.instance != null && ZRoutedRpc.instance != null;
        public static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
        public static double Now => ZNet.instance.GetTimeSeconds();

        public static List<ZDO> GetAllPerchZdos()
        {
            // Rescans at most once every three seconds of Unity time.
            if (Time.time - s_perchesRefreshedAt > 3f)
            {
                s_perches.Clear();
                int index = 0;
                // The iterative call fills s_perches a chunk at a time, advancing index, and
                // returns true once finished, so the empty loop body just keeps calling until the
                // whole set is collected.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.PerchPrefabName, s_perches, ref index))
                {
                }
                s_perchesRefreshedAt = Time.time;
            }
            // Runs on every call, even between rescans, so perches destroyed since the last scan
            // drop out of the cached list at once.
            s_perches.RemoveAll(z => z == null || !z.IsValid());
            return s_perches;
        }

        /// <summary>Server: everything it knows. Client: whatever it last asked for.</summary>
        public static List<PerchInfo> GetPerches()
        {
            // The server path builds a fresh list on each call, sorted by name with case ignored,
            // so callers get a stable order.
            if (IsServer)
            {
                List<PerchInfo> list = new List<PerchInfo>();
                foreach (ZDO zdo in GetAllPerchZdos())
                {
                    list.Add(new PerchInfo { Id = zdo.m_uid, Name = GetName(zdo), Position = zdo.GetPosition() });
                }
                list.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
                return list;
            }

            // On a client the request is fire-and-forget: this call returns the previous answer,
            // empty until a first reply is stored, and the new list shows up on a later call once
            // SetClientPerches stores it.
            if (Time.time - s_clientPerchesRequestedAt > 3f)
            {
                s_clientPerchesRequestedAt = Time.time;
                RavenNet.RequestPerches();
            }
            return s_clientPerches;
        }

        public static void SetClientPerches(List<PerchInfo> perches)
        {
            // Uses the same case-insensitive name order as the server path, so both sides list
            // perches alike.
            perches.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            s_clientPerches = perches;
        }

        public static void InvalidatePerches()
        {
            // Forces the next GetAllPerchZdos or GetPerches call to rescan or re-request, whatever
            // the three-second throttle says.
            s_perchesRefreshedAt = -999f;
            s_clientPerchesRequestedAt = -999f;
        }

        public static void ResetForNewWorld()
        {
            // Drops the previous world's object references and client results, then resets both
            // timers so the new world is scanned straight away.
            s_perches.Clear();
            s_clientPerches = new List<PerchInfo>();
            InvalidatePerches();
        }

        public static string GetName(ZDO zdo)
        {
            string name = zdo.GetString(NameKey, "");
            // A missing name and an empty one both show as "Unnamed Perch"; the stored value
            // itself stays empty.
            return string.IsNullOrEmpty(name) ? "Unnamed Perch" : name;
        }

        // ---- inbox ------------------------------------------------------

        public static List<Delivery> ReadInbox(ZDO zdo)
        {
            List<Delivery> result = new List<Delivery>();
            byte[] data = zdo.GetByteArray(InboxKey, null);
            // A perch that never received anything has no inbox entry and reads as an empty list.
            if (data == null || data.Length == 0)
            {
                return result;
            }
            ZPackage pkg = new ZPackage(data);
            int version = pkg.ReadInt();
            // A version outside 1..InboxVersion gives an empty list rather than an exception;
            // AppendToInbox checks for the newer case before calling this.
            if (version < 1 || version > InboxVersion)
            {
                Plugin.Log.LogWarning("Unknown inbox version " + version + "; ignoring.");
                return result;
            }
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Each delivery is read with the inbox's own version, so older inboxes load with
                // defaults for the newer fields.
                result.Add(ReadDelivery(pkg, version));
            }
            return result;
        }

        public static void WriteInbox(ZDO zdo, List<Delivery> inbox)
        {
            ZPackage pkg = new ZPackage();
            // Always writes the current version, so any inbox written back is upgraded to layout
            // 3.
            pkg.Write(InboxVersion);
            pkg.Write(inbox.Count);
            foreach (Delivery d in inbox)
            {
                WriteDelivery(pkg, d);
            }
            zdo.Set(InboxKey, pkg.GetArray());
        }

        public static void AppendToInbox(ZDO zdo, Delivery d)
        {
            // An inbox from a newer format reads as empty; writing the list back would destroy the
            // deliveries it holds, so it is left untouched.
            byte[] data = zdo.GetByteArray(InboxKey, null);
            // Peeks at the version int only; an older or current inbox passes and is read,
            // extended and rewritten.
            if (data != null && data.Length > 0 && new ZPackage(data).ReadInt() > InboxVersion)
            {
                Plugin.Log.LogWarning("Inbox of '" + GetName(zdo) + "' is from a newer version; the raven from " + d.From + " is not stored.");
                return;
            }
            List<Delivery> inbox = ReadInbox(zdo);
            inbox.Add(d);
            WriteInbox(zdo, inbox);
        }

        private static Delivery ReadDelivery(ZPackage pkg, int version)
        {
            // Object initialiser members are evaluated in order, matching the order in which
            // WriteDelivery writes them.
            Delivery d = new Delivery
            {
                ArriveAt = pkg.ReadDouble(),
                From = pkg.ReadString(),
                Notified = pkg.ReadBool(),
                Items = pkg.ReadByteArray(),
            };
            // Layout 1 data leaves FromPos at zero, which RavenFlight.Land treats as an unknown
            // sender position.
            if (version >= 2)
            {
                d.FromPos = pkg.ReadVector3();
            }
            if (version >= 3)
            {
                d.Note = pkg.ReadString();
                d.FromPlayer = pkg.ReadString();
                d.SentAt = pkg.ReadDouble();
            }
            return d;
        }

        private static void WriteDelivery(ZPackage pkg, Delivery d)
        {
            // The field order here must mirror ReadDelivery exactly; null strings and null cargo
            // are written as empty values, so the reader always finds a value to read.
            pkg.Write(d.ArriveAt);
            pkg.Write(d.From ?? "");
            pkg.Write(d.Notified);
            pkg.Write(d.Items ?? new byte[0]);
            pkg.Write(d.FromPos);
            pkg.Write(d.Note ?? "");
            pkg.Write(d.FromPlayer ?? "");
            pkg.Write(d.SentAt);
        }

        /// <summary>Client -&gt; server wire format for one delivery being sent.</summary>
        public static ZPackage Serialize(Delivery d)
        {
            ZPackage pkg = new ZPackage();
            // The leading version lets Deserialize choose the same field set that ReadDelivery
            // uses for inboxes.
            pkg.Write(InboxVersion);
            WriteDelivery(pkg, d);
            return pkg;
        }

        public static Delivery Deserialize(ZPackage pkg)
        {
            // Rewinds to the start, so a package that was already read from, or just written, is
            // parsed from its version header.
            pkg.SetPos(0);
            int version = pkg.ReadInt();
            return ReadDelivery(pkg, version);
        }

        // ---- items ------------------------------------------------------

        public static byte[] PackItems(List<ItemDrop.ItemData> items)
        {
            // Each item is cloned into a fresh cargo inventory, so the packed bytes come from
            // copies rather than from the caller's item objects.
            Inventory inv = NewCargoInventory();
            foreach (ItemDrop.ItemData item in items)
            {
                inv.AddItem(item.Clone());
            }
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetArray();
        }

        public static Inventory UnpackItems(byte[] data)
        {
            Inventory inv = NewCargoInventory();
            if (data != null && data.Length > 0)
            {
                // Null or empty data yields an empty inventory of the same size.
                inv.Load(new ZPackage(data));
            }
            return inv;
        }

        private static Inventory NewCargoInventory() => new Inventory("RavenCargo", null, 8, 10);

        // ---- numbers ----------------------------------------------------

        public static float FlightSeconds(float distance, float weight)
        {
            // Example with SecondsPer100m 10 and WeightSlowdown 0.5: 500 m gives 50 s, and 100
            // weight multiplies that by 1.5 to 75 s; MinFlightSeconds, 5 by default, only matters
            // for very short or zero distances.
            float seconds = distance / 100f * Plugin.SecondsPer100m.Value;
            seconds *= 1f + weight / 100f * Plugin.WeightSlowdown.Value;
            return Mathf.Max(Plugin.MinFlightSeconds.Value, seconds);
        }

        public static string FormatDuration(double seconds)
        {
            if (seconds < 0) seconds = 0;
            // Rounds up, so 75.2 s shows as "1:16"; from an hour on the format switches, so 3725 s
            // gives "1h 02m"; negative input shows as "0:00".
            int s = Mathf.CeilToInt((float)seconds);
            return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}h {s % 3600 / 60:00}m";
        }

        public static string FormatDistance(float metres)
        {
            // One decimal from a kilometre up, so 1234 gives "1.2 km"; just below that, 999.6
            // rounds to "1000 m".
            return metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{Mathf.RoundToInt(metres)} m";
        }

        public static string ArrivalMessage(Delivery d, string at)
        {
            // There are three outcomes: a note with no cargo is called a letter, a delivery with
            // no note is a plain raven whether or not it carries items, and a note with cargo is a
            // raven "with a letter".
            bool cargo = d.HasCargo;
            if (d.HasNote && !cargo)
            {
                return "Letter from " + d.From + " has landed at " + at;
            }
            if (!d.HasNote)
            {
                return "Raven from " + d.From + " has landed at " + at;
            }
            return "Raven from " + d.From + " has landed at " + at + " with a letter";
        }
    }
}
