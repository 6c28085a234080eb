/*
 * Checks feeding a perch's raven: a food used from the hotbar, or the Feed button with the best
 * food in the bag, adds one meal until the configured limit, and non-food is refused.
 */
using Xunit;

namespace RavenPost.Tests
{
    public class FeedTests : WorldTest
    {
        [Fact]
        public void FoodFromTheHotbarOrTheBestInTheBagIsStoredUntilFull()
        {
            RavenPerch a = Build("A", 0f);
            Set(Plugin.MaxMeals, 3);
            Host.Give("CookedMeat", 2);
            Host.Give("SerpentStew", 1);
            Host.Give("RawMeat", 1);
            Host.Give("Wood", 1);
            Host.Look("A");

            Host.Use("RawMeat");
            Assert.Contains("The raven ate Boar meat (x1.25 speed) - 1/3 meals", News());
            Host.Use("Wood");
            Assert.Contains("You can't use Wood here", News());
            Open(a);
            Host.Click("Feed");
            Assert.Contains("The raven ate Serpent stew (x2.6 speed) - 2/3 meals", News());
            Host.Click("Feed");
            Host.Click("Feed");
            Assert.Contains("The raven is full", News());
            // Meals are kept fastest first, not in the order eaten (boar meat, stew, cooked meat).
            Assert.Equal(new[] { 2.6f, 1.6f, 1.25f }, a.Meals);
            // Of the two cooked meats one was eaten, and the third Feed ate nothing because the
            // raven was full.
            Assert.Equal(1, Host.Player.GetInventory().CountItems("$item_boar_meat_cooked"));
        }
    }
}
