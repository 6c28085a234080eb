using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The plug-in keeps state in statics, so it is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenPost.Tests
{
    // Each test plays in a fresh world of the one host that loaded the plug-in, as the game program does.
    public abstract class WorldTest : IDisposable
    {
        protected static readonly ValheimHost Host = LoadOnce();
        private readonly List<Action> _restore = new List<Action>();

        private static ValheimHost LoadOnce()
        {
            // Every run starts from the default settings.
            string config = Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg");
            if (File.Exists(config))
            {
                File.Delete(config);
            }
            ValheimHost host = new ValheimHost();
            host.LoadPlugins(typeof(Plugin).Assembly);
            return host;
        }

        protected WorldTest()
        {
            Host.StartWorld(load: false);
            Host.Login("Viking");
            Host.Frame();
            Host.News();
        }

        public void Dispose() => _restore.ForEach(restore => restore());

        // Changes a setting for this test only.
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restore.Insert(0, () => entry.Value = old);
            entry.Value = value;
        }

        // Builds a perch at x and names it with N, as a player does.
        protected static RavenPerch Build(string name, float x)
        {
            Host.Give("FineWood", 4);
            Host.Give("Feathers", 4);
            Host.Give("BronzeNails", 5);
            Host.Build("Raven Perch", new Vector3(x, 0f, 0f));
            Host.Look(Host.Pieces().Count.ToString());
            Host.Key(KeyCode.N);
            Host.Type(name);
            return Host.Pieces().Last().GetComponent<RavenPerch>();
        }

        // Opens the perch with its raven window beside it.
        protected static void Open(RavenPerch perch)
        {
            Host.Look(perch.PerchName);
            Host.Open();
            Host.Frame();
        }

        protected static void Put(RavenPerch perch, string item, int amount)
        {
            Host.Give(item, amount);
            Open(perch);
            Host.Put(item, amount);
            Host.Close();
        }

        protected static void Write(RavenPerch perch, string note)
        {
            Open(perch);
            Host.Click("Write note");
            Host.Wait(0.5f);
            Host.Type(note);
            Host.Close();
        }

        // Presses K at the perch and returns what the game showed.
        protected static string Send(RavenPerch perch)
        {
            Host.Look(perch.PerchName);
            Host.Key(KeyCode.K);
            return News();
        }

        protected static ZDO Zdo(RavenPerch perch) => perch.GetComponent<ZNetView>().GetZDO();

        protected static Inventory Cargo(RavenPerch perch) => perch.GetComponent<Container>().GetInventory();

        // What the game showed since the last look: log lines, HUD messages, calls to peers.
        protected static string News() => string.Join("\n", Host.News());

        protected static string Window() => string.Join("\n", Host.Window());

        // The arguments of a routed call, as the game writes them.
        protected static byte[] Args(Action<ZPackage> write)
        {
            ZPackage pkg = new ZPackage();
            write(pkg);
            return pkg.GetArray();
        }
    }
}
