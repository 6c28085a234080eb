/*
 * Checks plugin start-up on the test host. It covers the load log line with no errors, the config
 * sections written under BepInEx/config and the Harmony patches on the game methods. It also
 * checks the perch and letter prefabs, and that a new world drops old flights while message
 * handlers still answer.
 */
using System.IO;
using System.Linq;
using System.Reflection;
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
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(Container), "Awake"), AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)),
                AccessTools.Method(typeof(Container), nameof(Container.UseItem)), AccessTools.Method(typeof(Container), nameof(Container.CanBeRemoved)),
                AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip)),
                AccessTools.Method(typeof(Game), "Start"),
            };
            // GetPatchInfo lists the Harmony ids that patched a method, so each method here must
            // list this plugin's.
            Assert.All(patched, method => Assert.Contains(Plugin.ModGuid, Harmony.GetPatchInfo(method).Owners));
        }

        [Fact]
        public void PerchAndLetterAreRegisteredOnceVanillaPrefabsExist()
        {
            GameObject perch = PrefabManager.Instance.GetPrefab(Plugin.PerchPrefabName);
            Container container = perch.GetComponent<Container>();
            // The perch's container is 2 by 2.
            Assert.Equal((2, 2), (container.m_width, container.m_height));
            Assert.NotNull(perch.GetComponent<RavenPerch>());
            Assert.NotNull(perch.transform.Find("RavenPost_Pole"));
            Assert.NotNull(perch.transform.Find("RavenPost_PerchedRaven"));
            // The bird templates are made before the perch model, which seats a copy of one.
            Assert.Contains("[Info   :Raven Post] Raven visual uses prefab 'Crow'\n[Info   :Raven Post] Perch post uses prefab 'wood_pole2'",
                string.Join("\n", HostLog.Lines));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(LetterItem.PrefabName));
        }

        [Fact]
        public void NewGameRegistersHandlersAndForgetsTheLeftWorld()
        {
            RavenPerch a = Build("A", 0f);
            Build("B", 100f);
            Put(a, "Wood", 10);
            Send(a);

            // A new world that is not loaded from the save drops the flight from A, so no landing
            // is announced after 30 s.
            Host.StartWorld(load: false);
            Host.Wait(30f);
            Assert.DoesNotContain("landed", News());
            long bob = Host.Join("Bob");
            // A reply to Bob's request shows the request handler is registered again for the new
            // game.
            Host.Receive(bob, "RavenPost_RequestPerches", new byte[0]);
            Assert.Equal("RavenPost_Perches", Host.SentTo(bob).Single().Method);
        }
    }
}
