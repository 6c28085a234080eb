/*
 * Routes the game's text input to a perch's draft note. Open hides the inventory and asks for
 * text, and GetText seeds the box with the stored draft. SetText saves the result and reopens the
 * perch's container on the send tab.
 */
namespace RavenPost
{
    /// <summary>
    /// Writes the perch's draft note through the game's text input, then reopens
    /// the perch on the send tab.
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
            if (!perch || !TextInput.instance)
            {
                return;
            }
            if (InventoryGui.instance)
            {
                InventoryGui.instance.Hide();
            }
            // The request is capped at RavenMail.MaxNoteLength, 200 characters.
            TextInput.instance.RequestText(new NoteWriter(perch), topic, MaxNoteLength());
        }

        private static int MaxNoteLength()
        {
            return RavenMail.MaxNoteLength;
        }

        public string GetText()
        {
            if (!_perch)
            {
                return "";
            }
            return _perch.Draft;
        }

        public void SetText(string text)
        {
            if (!_perch)
            {
                return;
            }
            _perch.Draft = text;
            var player = Player.m_localPlayer;
            var container = _perch.GetComponent<Container>();
            if (player && container)
            {
                // Must come before Interact so the window that opens takes the send tab.
                SendWindow.OpenOnSendTabNext();
                container.Interact(player, false, false);
            }
        }
    }
}
