// Stand-in for the game's own content, as plain data: the vanilla prefabs that Raven Post clones
// or looks up (wood chest, workbench, wooden pole, crow) and the items it and its jobs name,
// with the names their $tokens localize to. Meshes are boxes.
using System;
using Jotunn.Managers;
using UnityEngine;

/// <summary>
/// Make builds one inactive holder, kept across scene loads, and fills it with the item, chest,
/// workbench, pole and crow prefabs. Each prefab is registered under its name in Jotunn's vanilla
/// table, and the words for the item tokens are written straight into Localization's word table.
/// Prefab parents each object to the holder and adds its components, and Box hangs bounds-only
/// meshes under the pieces and the crow.
/// </summary>
internal static class VanillaContent
{
    // prefab, token, name, weight, stack, teleportable, food health (cooked food is consumable)
    private static readonly (string, string, string, float, int, bool, float)[] s_items =
    {
        ("Wood", "item_wood", "Wood", 2f, 50, true, 0f),
        ("FineWood", "item_finewood", "Fine wood", 2f, 50, true, 0f),
        ("Feathers", "item_feathers", "Feathers", 0.1f, 50, true, 0f),
        ("BronzeNails", "item_bronzenails", "Bronze nails", 0.5f, 100, true, 0f),
        ("LeatherScraps", "item_leatherscraps", "Leather scraps", 0.5f, 50, true, 0f),
        ("Coal", "item_coal", "Coal", 2f, 50, true, 0f),
        ("CopperOre", "item_copperore", "Copper ore", 10f, 30, false, 0f),
        ("Bronze", "item_bronze", "Bronze", 6f, 30, false, 0f),
        ("Iron", "item_iron", "Iron", 12f, 30, false, 0f),
        ("Guck", "item_guck", "Guck", 1f, 50, true, 0f),
        ("Silver", "item_silver", "Silver", 12f, 30, false, 0f),
        ("WolfPelt", "item_wolfpelt", "Wolf pelt", 1f, 50, true, 0f),
        ("BlackMetal", "item_blackmetal", "Black metal", 12f, 30, false, 0f),
        ("LinenThread", "item_linenthread", "Linen thread", 0.2f, 50, true, 0f),
        ("BlackCore", "item_blackcore", "Black core", 5f, 20, true, 0f),
        ("Eitr", "item_eitr", "Refined eitr", 1f, 50, true, 0f),
        ("Carapace", "item_carapace", "Carapace", 2f, 50, true, 0f),
        ("FlametalNew", "item_flametal", "Flametal", 12f, 30, false, 0f),
        ("CelestialFeather", "item_celestialfeather", "Celestial feather", 0.5f, 50, true, 0f),
        ("MoltenCore", "item_moltencore", "Molten core", 5f, 20, true, 0f),
        ("RawMeat", "item_boar_meat", "Boar meat", 1f, 20, true, 0f),
        ("DeerMeat", "item_deer_meat", "Deer meat", 1f, 20, true, 0f),
        ("NeckTail", "item_necktail", "Neck tail", 1f, 20, true, 0f),
        ("WolfMeat", "item_wolf_meat", "Wolf meat", 1f, 20, true, 0f),
        ("LoxMeat", "item_loxmeat", "Lox meat", 1f, 20, true, 0f),
        ("SerpentMeat", "item_serpentmeat", "Serpent meat", 1f, 20, true, 0f),
        ("BugMeat", "item_bug_meat", "Seeker meat", 1f, 20, true, 0f),
        ("HareMeat", "item_hare_meat", "Hare meat", 1f, 20, true, 0f),
        ("ChickenMeat", "item_chicken_meat", "Chicken meat", 1f, 20, true, 0f),
        ("AsksvinMeat", "item_asksvin_meat", "Asksvin tail", 1f, 20, true, 0f),
        ("VoltureMeat", "item_volture_meat", "Volture meat", 1f, 20, true, 0f),
        ("BoneMawSerpentMeat", "item_bonemawmeat", "Bonemaw meat", 1f, 20, true, 0f),
        ("CookedMeat", "item_boar_meat_cooked", "Cooked boar meat", 1f, 20, true, 30f),
        ("NeckTailGrilled", "item_necktailgrilled", "Grilled neck tail", 1f, 20, true, 25f),
        ("SerpentStew", "item_serpentstew", "Serpent stew", 1f, 10, true, 80f),
    };

    internal static void Make()
    {
        GameObject holder = new GameObject("VanillaPrefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        Localization.instance._words["piece_chestwood"] = "Chest";

        foreach ((string prefab, string token, string display, float weight, int stack, bool teleportable, float food) in s_items)
        {
            ItemDrop.ItemData.SharedData shared = Prefab(holder, prefab, typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + token;
            shared.m_description = "$" + token + "_description";
            shared.m_weight = weight;
            shared.m_maxStackSize = stack;
            shared.m_teleportable = teleportable;
            shared.m_food = food;
            shared.m_itemType = food > 0f ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
            Localization.instance._words[token] = display;
            Localization.instance._words[token + "_description"] = display + ", as found in the world.";
        }

        GameObject chest = Prefab(holder, "piece_chest_wood", typeof(ZNetView), typeof(Container), typeof(WearNTear));
        Container container = chest.GetComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        chest.GetComponent<WearNTear>().m_new = Box(chest, "New", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f), false);

        GameObject bench = Prefab(holder, "piece_workbench", typeof(ZNetView), typeof(WearNTear));
        bench.GetComponent<WearNTear>().m_new = Box(bench, "New", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), false);

        GameObject pole = Prefab(holder, "wood_pole2", typeof(ZNetView), typeof(WearNTear));
        pole.GetComponent<WearNTear>().m_new = Box(pole, "New", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f), false);

        GameObject crow = Prefab(holder, "Crow", typeof(RandomFlyingBird), typeof(Animator), typeof(Collider), typeof(Rigidbody));
        crow.GetComponent<Animator>().parameters = new[]
        {
            new AnimatorControllerParameter { name = "flying" },
            new AnimatorControllerParameter { name = "flapping" },
        };
        RandomFlyingBird bird = crow.GetComponent<RandomFlyingBird>();
        bird.m_flyingModel = Box(crow, "flying", new Vector3(0f, 0.1f, 0f), new Vector3(0.8f, 0.2f, 0.4f), true);
        bird.m_landedModel = Box(crow, "landed", new Vector3(0f, 0.2f, 0f), new Vector3(0.25f, 0.4f, 0.4f), true);
        bird.m_landedModel.SetActive(false);
    }

    // Parented to the inactive holder before its scripts are added, so no prefab ever wakes.
    private static GameObject Prefab(GameObject holder, string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        foreach (Type type in components)
        {
            go.AddComponent(type);
        }
        PrefabManager.Instance.Vanilla[name] = go;
        return go;
    }

    private static GameObject Box(GameObject parent, string name, Vector3 center, Vector3 size, bool skinned)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        // Each box is a mesh with bounds set and no vertices, unlike the game's modelled pieces,
        // so it draws nothing and only its bounds give it a size.
        Mesh mesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        if (skinned)
        {
            go.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }
        return go;
    }
}
