using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RavenPost.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void LoadBindsConfigAndPatchesTheGame()
        {
            Assert.Contains("[Info   :Raven Post] Raven Post 1.2.1 loaded", HostLog.Lines);
            Assert.DoesNotContain(HostLog.Lines, l => l.StartsWith("[Error"));
            string config = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg"));
            foreach (string section in new[] { "[Flight]", "[Cargo]", "[Limits]", "[Food]", "[Keys]", "[Tier 0 - Wooden Perch]", "[Tier 7 - Deep North Perch]" })
            {
                Assert.Contains(section, config);
            }
            foreach (System.Reflection.MethodBase method in new System.Reflection.MethodBase[]
                     {
                         AccessTools.Method(typeof(Container), "Awake"), AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)),
                         AccessTools.Method(typeof(Container), nameof(Container.UseItem)), AccessTools.Method(typeof(Container), nameof(Container.CanBeRemoved)),
                         AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip)),
                         AccessTools.Method(typeof(Game), "Start"),
                     })
            {
                Assert.Contains(Plugin.ModGuid, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void PerchAndLetterAreRegisteredOnceVanillaPrefabsExist()
        {
            GameObject perch = PrefabManager.Instance.GetPrefab(Plugin.PerchPrefabName);
            Container container = perch.GetComponent<Container>();
            Assert.Equal((2, 2), (container.m_width, container.m_height));
            Assert.NotNull(perch.GetComponent<RavenPerch>());
            Assert.NotNull(perch.transform.Find("RavenPost_Pole"));
            Assert.NotNull(perch.transform.Find("RavenPost_PerchedRaven"));
            Assert.NotNull(RavenFlight.Template);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(LetterItem.PrefabName));
        }
    }
}
