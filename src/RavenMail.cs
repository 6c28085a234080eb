/*
 * Stores the letters a perch has received in its ZDO as a versioned ZPackage and offers helpers
 * around them. Deliver reads the list, appends a Letter built from a Delivery and writes it back
 * through Write, which caps the count. UnreadCount, Preview and Day serve display, and FindSender
 * maps a letter back to the perch it came from. Read and Write must keep the same field order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RavenPost
{
    internal class Letter
    {
        public double SentAt;
        public string From = "";
        public string FromPlayer = "";
        public Vector3 FromPos;
        public string Text = "";
        public bool Read;
    }

    /// <summary>
    /// The letters a perch has received, newest last.
    /// </summary>
    internal static class RavenMail
    {
        public const string MailKey = "ravenpost_mail";
        public const string DraftKey = "ravenpost_draft";
        public const int MaxNoteLength = 200;
        private const int MaxLetters = 50;
        private const int MailVersion = 1;

        public static List<Letter> Read(ZDO zdo)
        {
            var letters = new List<Letter>();
            var bytes = zdo.GetByteArray(MailKey, null);
            if (bytes == null || bytes.Length == 0)
            {
                return letters;
            }
            var pkg = new ZPackage(bytes);
            var version = pkg.ReadInt();
            // An unknown version is logged and read as an empty mailbox, so the next Deliver
            // rewrites the key with only the new letter.
            if (version != MailVersion)
            {
                Plugin.Log.LogWarning(string.Format("Unknown mailbox version {0}; ignoring.", version));
                return letters;
            }
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                letters.Add(new Letter
                {
                    SentAt = pkg.ReadDouble(),
                    From = pkg.ReadString(),
                    FromPlayer = pkg.ReadString(),
                    FromPos = pkg.ReadVector3(),
                    Text = pkg.ReadString(),
                    Read = pkg.ReadBool(),
                });
            }
            return letters;
        }

        public static void Write(ZDO zdo, List<Letter> letters)
        {
            // Too many: drop the oldest read letter, or the oldest one if all are unread.
            while (letters.Count > MaxLetters)
            {
                // With 52 letters the loop runs twice, each time removing the earliest read letter
                // still in the list; only when none is read does it take index 0.
                var index = letters.FindIndex(l => l.Read);
                letters.RemoveAt(index >= 0 ? index : 0);
            }

            var pkg = new ZPackage();
            pkg.Write(MailVersion);
            pkg.Write(letters.Count);
            foreach (var letter in letters)
            {
                pkg.Write(letter.SentAt);
                pkg.Write(letter.From ?? "");
                pkg.Write(letter.FromPlayer ?? "");
                pkg.Write(letter.FromPos);
                pkg.Write(letter.Text ?? "");
                pkg.Write(letter.Read);
            }
            zdo.Set(MailKey, pkg.GetArray());
        }

        public static void Deliver(ZDO zdo, Delivery d)
        {
            var letters = Read(zdo);
            letters.Add(new Letter
            {
                SentAt = d.SentAt,
                From = d.From,
                FromPlayer = d.FromPlayer,
                FromPos = d.FromPos,
                Text = d.Note,
                Read = false,
            });
            // Every delivery goes through Write, so the 50-letter cap holds after each append.
            Write(zdo, letters);
        }

        public static int UnreadCount(ZDO zdo)
        {
            var count = 0;
            foreach (var letter in Read(zdo))
            {
                if (!letter.Read)
                {
                    count++;
                }
            }
            return count;
        }

        public static int Day(double time)
        {
            // Without an EnvMan instance every day reads as 0.
            if (!EnvMan.instance)
            {
                return 0;
            }
            return EnvMan.instance.GetDay(time);
        }

        public static string Preview(string text, int max = 28)
        {
            // Newlines become spaces first so the preview stays on one line; a 40-character text
            // with max 28 keeps 27 characters plus the ellipsis, 28 in all.
            text = (text ?? "").Replace('\n', ' ');
            if (text.Length > max)
            {
                return text.Substring(0, max - 1) + "…";
            }
            return text;
        }

        /// <summary>The perch with the sender's name that lies closest to where the letter came from.</summary>
        public static PerchInfo FindSender(Letter letter)
        {
            PerchInfo best = null;
            // Letters carry only the sender's perch name and position, so several perches sharing
            // a name are told apart by distance; returns null when no perch has that name.
            var bestDistance = float.MaxValue;
            foreach (var perch in PostOffice.GetPerches())
            {
                if (perch.Name != letter.From)
                {
                    continue;
                }
                var distance = Vector3.Distance(perch.Position, letter.FromPos);
                if (distance < bestDistance)
                {
                    best = perch;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
