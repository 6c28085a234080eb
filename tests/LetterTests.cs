/*
 * Checks that a crafted letter takes its text from its author's text box and shows it in the
 * tooltip, and that any other player is refused edits after taking it from a perch.
 */
using System.Linq;
using Xunit;

namespace RavenPost.Tests
{
    public class LetterTests : WorldTest
    {
        [Fact]
        public void CraftedLetterIsWrittenByItsAuthorAlone()
        {
            RavenPerch a = Build("A", 0f);
            Host.Give("LeatherScraps", 1);
            Host.Give("Coal", 1);
            Host.Craft("Letter");
            // The recipe turns the one leather scrap and the one coal given into two letters, and
            // the coal is used up.
            Assert.Equal(2, Host.Player.GetInventory().CountItems("Letter"));
            Assert.Equal(0, Host.Player.GetInventory().CountItems("$item_coal"));

            Host.Use("Letter");
            Assert.StartsWith("Text box \"Write your letter", Host.TextBox());
            Assert.EndsWith("(up to 500): ", Host.TextBox());
            Host.Type("Dear <b>Bob</b>,\\nthe fence is done.");
            string tooltip = Host.Tooltip("Letter");
            // The typed backslash-n becomes a line break, and each angle bracket gets a zero-width
            // space after it, so the tags show as text.
            Assert.Contains("From Viking, Day 1\nDear <\u200Bb>Bob<\u200B/b>,\nthe fence is done.\n\nUse it to edit.", tooltip);

            Open(a);
            Host.Put("Letter", 1);
            Host.Logout();
            // Bjorn is another player, so the letter he takes out must stay closed to him.
            Host.Login("Bjorn");
            Open(a);
            Host.Take("Letter", 1);
            Host.Close();
            Host.Use("Letter");
            Assert.Contains("Only Viking can change this letter", News());
            Assert.Null(Host.TextBox());
            Assert.Contains("Only the author can change it.", Host.Tooltip("Letter"));
        }
    }
}
