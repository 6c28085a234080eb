using System.Collections.Generic;
using System.Linq;
using RavenPost;
using UnityEngine;
using Xunit;

// The plug-in keeps state in statics, so it is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenPost.Tests
{
    // Each test plays in a fresh world of the one host that loaded the plug-in, as the game program does.
    public abstract class WorldTest
    {
        protected static readonly ValheimHost Host = LoadOnce();

        private static ValheimHost LoadOnce()
        {
            ValheimHost host = new ValheimHost();
            host.LoadPlugins(typeof(Plugin).Assembly);
            return host;
        }

        protected WorldTest()
        {
            Host.StartWorld(load: false);
            Host.Frame();
            Host.News();
        }

        // Builds a perch at x and names it with N, as a player does.
        protected RavenPerch Build(string name, float x)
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

        protected static ZDO Zdo(RavenPerch perch) => perch.GetComponent<ZNetView>().GetZDO();

        protected static Inventory Cargo(RavenPerch perch) => perch.GetComponent<Container>().GetInventory();

        // What the game showed since the last look: log lines and HUD messages.
        protected static string News() => string.Join("\n", Host.News());

        protected static string Window() => string.Join("\n", Host.Window());
    }
}
