/*
 * Keeps a per-perch log of flights sent and received, stored in the perch's ZDO as a versioned
 * ZPackage, and turns records into display lines. Add reads the whole log, appends, trims to the
 * newest MaxRecords and rewrites it. Read must read fields in exactly the order Add writes them.
 * Summarize builds the cargo text kept in a record, and Describe renders one record for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RavenPost
{
    /// <summary>
    /// A flight record, kept per perch. Only the newest MaxRecords are kept.
    /// </summary>
    internal class FlightRecord
    {
        public bool Sent;
        public double SentAt;
        public double ArriveAt;
        public string OtherPerch = "";
        public string Player = "";
        public string Cargo = "";
        public bool Letter;

        public bool Delivered(double now)
        {
            return now >= ArriveAt;
        }
    }

    internal static class RavenHistory
    {
        public const string HistoryKey = "ravenpost_history";
        public const int MaxRecords = 30;
        private const int Version = 1;

        public static List<FlightRecord> Read(ZDO zdo)
        {
            var records = new List<FlightRecord>();
            // A null ZDO or a missing key gives an empty log.
            var bytes = zdo?.GetByteArray(HistoryKey, null);
            if (bytes == null || bytes.Length == 0)
            {
                return records;
            }
            var pkg = new ZPackage(bytes);
            // A log written with another version is treated as empty, and the next Add then
            // rewrites the key with only the new record.
            if (pkg.ReadInt() != Version)
            {
                return records;
            }
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                records.Add(new FlightRecord
                {
                    Sent = pkg.ReadBool(),
                    SentAt = pkg.ReadDouble(),
                    ArriveAt = pkg.ReadDouble(),
                    OtherPerch = pkg.ReadString(),
                    Player = pkg.ReadString(),
                    Cargo = pkg.ReadString(),
                    Letter = pkg.ReadBool(),
                });
            }
            return records;
        }

        public static void Add(ZDO zdo, FlightRecord record)
        {
            var records = Read(zdo);
            records.Add(record);
            if (records.Count > MaxRecords)
            {
                // Records are appended oldest first, so trimming removes from the front: with 30
                // stored, adding one drops the first.
                records.RemoveRange(0, records.Count - MaxRecords);
            }

            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(records.Count);
            foreach (var r in records)
            {
                pkg.Write(r.Sent);
                pkg.Write(r.SentAt);
                pkg.Write(r.ArriveAt);
                pkg.Write(r.OtherPerch ?? "");
                pkg.Write(r.Player ?? "");
                pkg.Write(r.Cargo ?? "");
                pkg.Write(r.Letter);
            }
            zdo.Set(HistoryKey, pkg.GetArray());
        }

        /// <summary>"7 Wood, 2 Neck Tail" from the items the birds left behind.</summary>
        public static string Summarize(IEnumerable<ItemDrop.ItemData> items)
        {
            var groups = new List<KeyValuePair<string, int>>();
            // Stacks are summed per item name, then sorted by total, largest first.
            foreach (var group in items.GroupBy(i => i.m_shared.m_name))
            {
                groups.Add(new KeyValuePair<string, int>(group.Key,
                    group.Sum(i => i.m_stack)));
            }
            if (groups.Count == 0)
            {
                return "";
            }
            groups.Sort((a, b) => b.Value.CompareTo(a.Value));

            var shown = string.Join(", ", groups.Take(2).Select(
                g => string.Format("{0} {1}", g.Value,
                    Localization.instance.Localize(g.Key))));
            // Only the two largest groups are named: Wood 5, Wood 2, Neck Tail 2 and Stone 1 give
            // 7 Wood, 2 Neck Tail +1 more.
            return groups.Count <= 2
                ? shown
                : string.Format("{0} +{1} more", shown, groups.Count - 2);
        }

        /// <summary>"↑ To Bergen  7 Wood · sent Day 4 · delivered".</summary>
        public static string Describe(FlightRecord r, double now)
        {
            var cargo = r.Cargo;
            // A letter flag adds to the cargo text, and with neither cargo nor letter the line
            // says empty.
            if (r.Letter)
            {
                cargo = string.IsNullOrEmpty(cargo) ? "letter" : cargo + " + letter";
            }
            if (string.IsNullOrEmpty(cargo))
            {
                cargo = "empty";
            }

            // Outgoing records show the send day and then either the arrival day or the time left.
            // Incoming ones show the sending perch, with the player in brackets when known, and
            // the landing day.
            if (r.Sent)
            {
                var status = r.Delivered(now)
                    ? string.Format("<color=#9be07a>delivered Day {0}</color>", RavenMail.Day(r.ArriveAt))
                    : "<color=#ffd45a>in flight, " + PostOffice.FormatDuration(r.ArriveAt - now) + " left</color>";
                return string.Format("<color=#c8c0b0>↑</color> To {0}  <size=12>{1}</size>\n<size=12>sent Day {2} · {3}</size>",
                    r.OtherPerch, cargo, RavenMail.Day(r.SentAt), status);
            }
            var who = string.IsNullOrEmpty(r.Player) ? r.OtherPerch : r.OtherPerch + " (" + r.Player + ")";
            return string.Format("<color=#9be07a>↓</color> From {0}  <size=12>{1}</size>\n<size=12>landed Day {2}</size>",
                who, cargo, RavenMail.Day(r.ArriveAt));
        }
    }
}
