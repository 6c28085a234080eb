/*
 * Entry point of the mod under BepInEx: on load it binds the flight, cargo, limit, food and key
 * settings, applies every Harmony patch in the assembly, and waits for the game's vanilla prefabs
 * before it builds the perch piece. The perch is a copy of the wooden chest with its container
 * resized, a RavenPerch component added, the bird visuals prepared and an optional custom model.
 * Each frame it ticks the send window, and once a world session is active it runs the server tick
 * and turns key presses made while hovering a perch into destination, send or rename actions.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RavenPost
{
    /// <summary>
    /// The NetworkCompatibility attribute makes Jotunn require the mod on every peer, with matching
    /// minor versions.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.ravenpost.valheim";
        public const string ModName = "Raven Post";
        public const string ModVersion = "1.2.1";
        public const string PerchPrefabName = "piece_ravenperch";

        internal static ManualLogSource Log;
        /// <summary>
        /// Static, so other classes read the current values through .Value without needing the
        /// plugin instance.
        /// </summary>
        internal static ConfigEntry<float> SecondsPer100m, MinFlightSeconds, WeightSlowdown;
        internal static ConfigEntry<bool> AllowNonTeleportable;
        internal static ConfigEntry<float> MaxCargoWeight;
        internal static ConfigEntry<int> MaxFlightsPerPeriod, PeriodDays;
        internal static ConfigEntry<bool> LettersCountAsFlights;
        internal static ConfigEntry<bool> UseFood;
        internal enum HungryBehaviour { FlySlowly, Refuse }
        internal static ConfigEntry<HungryBehaviour> Hungry;
        internal static ConfigEntry<float> HungrySpeed, MaxFoodSpeed;
        internal static ConfigEntry<int> MaxMeals;
        internal static ConfigEntry<float> RawMeatSpeed;
        internal static ConfigEntry<string> RawMeatItems;
        internal static ConfigEntry<KeyCode> NextDestinationKey, SendKey, RenameKey;

        private Harmony _harmony;

        /// <summary>
        /// Every gameplay setting goes through this helper, which flags the entry admin-only
        /// through Jotunn's ConfigurationManagerAttributes; the key bindings below use plain
        /// descriptions and stay per player.
        /// </summary>
        internal static ConfigDescription Synced(string description) =>
            new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true });

        private void Awake()
        {
            // Assigned first because everything set up below logs through this static.
            Log = Logger;

            SecondsPer100m = Config.Bind("Flight", "SecondsPer100m", 10f,
                Synced("Real seconds a raven needs to fly 100 metres (in-game time, so sleeping speeds it up)."));
            MinFlightSeconds = Config.Bind("Flight", "MinFlightSeconds", 5f,
                Synced("Shortest possible delivery time, in seconds."));
            WeightSlowdown = Config.Bind("Flight", "WeightSlowdown", 0.5f,
                Synced("Extra flight time per 100 weight of cargo. 0.5 = +50% per 100 weight."));
            AllowNonTeleportable = Config.Bind("Cargo", "AllowNonTeleportable", true,
                Synced("Let ravens carry ore and metals that portals block."));
            MaxCargoWeight = Config.Bind("Cargo", "MaxCargoWeight", 0f,
                Synced("Heaviest cargo a raven will carry in one flight. 0 = no limit (500 is a good balanced value)."));
            MaxFlightsPerPeriod = Config.Bind("Limits", "MaxFlightsPerPeriod", 0,
                Synced("How many ravens each perch can send per period. 0 = unlimited."));
            PeriodDays = Config.Bind("Limits", "PeriodDays", 1,
                Synced("Length of the period in in-game days (1 = per day). Resets when a new period starts; sleeping counts."));
            LettersCountAsFlights = Config.Bind("Limits", "LettersCountAsFlights", false,
                Synced("Whether a letter sent without cargo uses up one of the perch's flights."));

            UseFood = Config.Bind("Food", "UseFood", true,
                Synced("Ravens eat one stored meal per flight; better food flies faster. Turn off to ignore food entirely."));
            Hungry = Config.Bind("Food", "HungryRaven", HungryBehaviour.FlySlowly,
                Synced("What a raven does with no meals stored: FlySlowly (at HungrySpeed) or Refuse to fly."));
            HungrySpeed = Config.Bind("Food", "HungrySpeed", 0.5f,
                Synced("Speed multiplier for a hungry raven when HungryRaven = FlySlowly. 0.5 = takes twice as long."));
            MaxMeals = Config.Bind("Food", "MaxMeals", 10,
                Synced("How many meals a perch can store."));
            MaxFoodSpeed = Config.Bind("Food", "MaxFoodSpeed", 4f,
                Synced("Fastest a meal can make a raven. Cooked food gives 1 + health / 50, e.g. 30 hp = x1.6, 75 hp = x2.5."));
            RawMeatSpeed = Config.Bind("Food", "RawMeatSpeed", 1.25f,
                Synced("Speed multiplier for raw meat."));
            RawMeatItems = Config.Bind("Food", "RawMeatItems",
                "RawMeat,DeerMeat,NeckTail,WolfMeat,LoxMeat,SerpentMeat,BugMeat,HareMeat,ChickenMeat,AsksvinMeat,VoltureMeat,BoneMawSerpentMeat",
                Synced("Comma-separated item prefab names ravens eat raw."));

            NextDestinationKey = Config.Bind("Keys", "NextDestination", KeyCode.J, "While looking at a perch: choose the next destination.");
            SendKey = Config.Bind("Keys", "Send", KeyCode.K, "While looking at a perch: send its cargo.");
            RenameKey = Config.Bind("Keys", "Rename", KeyCode.N, "While looking at a perch: rename it.");

            // Tier settings are bound here, before AddPerchPiece reads tier 0 from them.
            PerchTiers.Bind(Config);

            // Building the piece has to wait until the vanilla prefabs are loaded, because it
            // clones the wooden chest and looks up bird prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += AddPerchPiece;
            _harmony = new Harmony(ModGuid);
            // Patches every Harmony-annotated class in this assembly under the ModGuid id, so
            // OnDestroy removes exactly these patches.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(ModName + " " + ModVersion + " loaded");
        }

        private void AddPerchPiece()
        {
            // Unsubscribes first, so the piece is registered only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPerchPiece;

            PieceConfig data = new PieceConfig
            {
                Name = "Raven Perch",
                Description = "Ravens carry cargo from here to your other perches.",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("FineWood", 4, 0, true),
                    new RequirementConfig("Feathers", 4, 0, true),
                    new RequirementConfig("BronzeNails", 5, 0, true),
                }
            };

            // Cloned from the wooden chest, so the perch inherits its Container and its storage
            // behaviour.
            CustomPiece piece = new CustomPiece(PerchPrefabName, "piece_chest_wood", data);
            GameObject prefab = piece.PiecePrefab;

            Container container = prefab.GetComponent<Container>();
            container.m_name = "Raven Perch";
            // The prefab starts with the cargo grid size of tier 0.
            container.m_width = PerchTiers.Get(0).CargoWidth;
            container.m_height = PerchTiers.Get(0).CargoHeight;

            prefab.AddComponent<RavenPerch>();
            // Prepared here because the bird prefabs it copies are available at this point.
            RavenFlight.Prepare();
            try
            {
                // A failure while building the custom model is logged and the chest look kept, so
                // the piece still registers.
                PerchModel.Decorate(prefab);
            }
            catch (Exception e)
            {
                Log.LogError("Couldn't build the perch model, using the plain chest look: " + e);
            }
            PieceManager.Instance.AddPiece(piece);

            LetterItem.Register();
        }

        private void Update()
        {
            // Runs before the IsActive check, so the window is ticked even without a world
            // session.
            SendWindow.Tick();
            if (!PostOffice.IsActive)
            {
                return;
            }
            // Reached only after IsActive confirms that the network, object and RPC managers
            // exist.
            RavenNet.ServerTick();
            HandleKeys();
        }

        private static void HandleKeys()
        {
            Player player = Player.m_localPlayer;
            // No hotkeys while an inventory, menu, text field, console or focused chat is open, so
            // typing never triggers perch actions.
            if (!player || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
                Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()))
            {
                return;
            }

            GameObject hover = player.GetHoverObject();
            // Searches parents because the hovered object may be a child of the perch rather than
            // the perch itself.
            RavenPerch perch = hover ? hover.GetComponentInParent<RavenPerch>() : null;
            if (!perch)
            {
                return;
            }

            // An else-if chain, so at most one action runs per frame even if several keys go down
            // together.
            if (ZInput.GetKeyDown(NextDestinationKey.Value, false))
            {
                perch.NextDestination();
            }
            else if (ZInput.GetKeyDown(SendKey.Value, false))
            {
                perch.Send(player);
            }
            else if (ZInput.GetKeyDown(RenameKey.Value, false))
            {
                // The perch is passed as the receiver of the typed name, which is capped at 24
                // characters.
                TextInput.instance.RequestText(perch, "Name this perch", 24);
            }
        }

        private void OnDestroy()
        {
            // Null-conditional, so nothing fails if _harmony was never created.
            _harmony?.UnpatchSelf();
        }
    }
}
