/*
 * Stores a perch's letters as a versioned binary blob on its ZDO, and lets a player compose a note
 * with the game's text input. Read and Write are the only code that touches the MailKey bytes.
 * Deliver and UnreadCount go through them, so each call decodes the whole inbox again. NoteWriter
 * keeps the draft on the perch rather than in itself. After the text is entered, it reopens the
 * perch's container on the send tab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RavenPost
{
	/// <summary>
	/// One inbox entry; the field order here matches the order Read and Write use on the wire.
	/// </summary>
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
	/// The nest's inbox. Messages live in a byte array on the perch.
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
			var data = zdo.GetByteArray(MailKey, null);
			if (data == null || data.Length == 0)
				return letters;

			var pkg = new ZPackage(data);
			// The version int comes first; any other value yields an empty inbox rather than a
			// misread one.
			var version = pkg.ReadInt();
			if (version != MailVersion)
			{
				Plugin.Log.LogWarning($"Unknown mailbox version {version}; ignoring.");
				return letters;
			}
			var count = pkg.ReadInt();
			// Fields must be read in exactly the order Write puts them.
			for (int i = 0; i < count; i++)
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
			// Trims to MaxLetters in the caller's own list. With 51 letters and none read, index 0
			// (the earliest appended) is dropped.
			while (letters.Count > MaxLetters)
			{
				// oldest read letter goes first; failing that, just the oldest
				int i = letters.FindIndex(l => l.Read);
				letters.RemoveAt(i >= 0 ? i : 0);
			}
			var pkg = new ZPackage();
			pkg.Write(MailVersion);
			pkg.Write(letters.Count);
			foreach (var l in letters)
			{
				pkg.Write(l.SentAt);
				// Nulls are written as empty strings, so Read always gets a string back.
				pkg.Write(l.From ?? "");
				pkg.Write(l.FromPlayer ?? "");
				pkg.Write(l.FromPos);
				pkg.Write(l.Text ?? "");
				pkg.Write(l.Read);
			}
			zdo.Set(MailKey, pkg.GetArray());
		}

		public static void Deliver(ZDO zdo, Delivery d)
		{
			// Read-modify-write. The new letter is appended at the end, which keeps index 0 the
			// oldest for Write's trimming.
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
			Write(zdo, letters);
		}

		public static int UnreadCount(ZDO zdo)
		{
			int n = 0;
			foreach (var l in Read(zdo))
				if (!l.Read)
					n++;
			return n;
		}

		public static int Day(double time)
			=> EnvMan.instance ? EnvMan.instance.GetDay(time) : 0;

		/// <summary>The shortened letter, for the shelf of messages.</summary>
		public static string Preview(string text, int max = 28)
		{
			text = (text ?? "").Replace('\n', ' ');
			// For example, a 30-character text with max 28 becomes its first 27 characters plus
			// the ellipsis, 28 in all.
			return text.Length > max ? text.Substring(0, max - 1) + "…" : text;
		}

		/// <summary>
		/// The perch a letter came from: the perch with the sender's name nearest to where
		/// the letter was sent from. Null if no perch carries that name.
		/// </summary>
		public static PerchInfo FindSender(Letter letter)
		{
			PerchInfo best = null;
			var bestDist = float.MaxValue;
			foreach (var p in PostOffice.GetPerches())
			{
				// Names are compared exactly. Several perches may share a name, so distance to the
				// letter's FromPos decides between them.
				if (p.Name != letter.From)
					continue;
				var dist = Vector3.Distance(p.Position, letter.FromPos);
				if (dist < bestDist)
				{
					best = p;
					bestDist = dist;
				}
			}
			return best;
		}
	}

	/// <summary>
	/// Writing a letter is the vanilla keyboard - TextInput.RequestText - so the player gets
	/// the full text widget instead of a single-line console dialog.
	/// </summary>
	internal class NoteWriter : TextReceiver
	{
		private readonly RavenPerch _perch;

		private NoteWriter(RavenPerch perch)
		{
			_perch = perch;
		}

		public static void Open(RavenPerch perch, string topic)
		{
			// Does nothing without a live perch or text input.
			if (!perch || !TextInput.instance)
				return;
			// the keyboard needs the screen; close any open menu first
			if (InventoryGui.instance)
				InventoryGui.instance.Hide();
			TextInput.instance.RequestText(new NoteWriter(perch), topic, MaxNoteLength());
		}

		private static int MaxNoteLength()
			=> RavenMail.MaxNoteLength;

		public string GetText()
		{
			if (!_perch)
				return "";
			return _perch.Draft;
		}

		public void SetText(string text)
		{
			if (!_perch)
				return;
			// The draft lives on the perch, so it survives closing the keyboard.
			_perch.Draft = text;
			// Having written the note, the author is handed back to the perch on its send tab.
			var player = Player.m_localPlayer;
			var container = _perch.GetComponent<Container>();
			if (player && container)
			{
				// Must come before Interact so the window opens on the send tab.
				SendWindow.OpenOnSendTabNext();
				container.Interact(player, false, false);
			}
		}
	}
}
