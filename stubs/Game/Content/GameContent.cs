// Stand-in for the game's content: the prefabs its scene registers at start, as far as the project looks them up by name
// (doors, lights, saplings, the cargo crate, tames with their attacks, portals, stations, chests, wards, the ballista and its bolts, a copper
// deposit) with the items they name. Fields the stand-in does not set keep the component's own defaults.
using System;
using UnityEngine;

public static class GameContent
{
    /// <summary>Registers the game's prefabs with a scene (called from its Awake).</summary>
    public static void Register(ZNetScene scene)
    {
        GameObject Prefab(string name, params Type[] components)
        {
            GameObject prefab = ZNetScene.CreatePrefab(name, components);
            scene.AddPrefab(prefab);
            return prefab;
        }
        ItemDrop Item(string name, int maxStackSize = 0, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            ItemDrop item = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            if (maxStackSize == 0) return item;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = name; shared.m_maxStackSize = maxStackSize; shared.m_itemType = type;
            return item;
        }
        Switch Lever(GameObject parent, Vector3 local)
        {
            var go = new GameObject("switch");
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go.AddComponent<Switch>();
        }

        // Doors and gates that players build (all of one door's shape).
        foreach (string name in new[] { "wood_door", "wood_gate", "wood_fence_gate", "darkwood_gate", "iron_grate", "stave_gate",
                                        "piece_dvergr_wood_door", "piece_hexagonal_door", "flametal_gate", "ashwood_door" })
            Prefab(name, typeof(Piece), typeof(Door)).AddComponent<BoxCollider>().size = new Vector3(2, 2, 0.2f);

        // Torches, braziers and fireplaces.
        foreach (string name in new[] { "piece_groundtorch_wood", "piece_groundtorch", "piece_groundtorch_green", "piece_groundtorch_blue",
                                        "piece_walltorch", "piece_brazierceiling01", "piece_brazierfloor01", "piece_brazierfloor02",
                                        "fire_pit", "hearth", "bonfire" })
            Prefab(name, typeof(Piece), typeof(Fireplace));
        scene.GetPrefab("piece_groundtorch").GetComponent<Fireplace>().m_maxFuel = 6f;

        // A beech: its sapling grows into the tree, which leaves a stump.
        GameObject stump = Prefab("Beech_Stub", typeof(Destructible));
        GameObject tree = Prefab("Beech1", typeof(TreeBase));
        tree.GetComponent<TreeBase>().m_stubPrefab = stump;
        Prefab("Beech_Sapling", typeof(Plant)).GetComponent<Plant>().m_grownPrefabs = new[] { tree };

        // The floating four-slot cargo crate.
        Container crate = Prefab("CargoCrate", typeof(Container), typeof(Floating)).GetComponent<Container>();
        crate.m_width = 2; crate.m_height = 2;

        // Tames (the friendly skeleton too) and portals.
        foreach (string name in new[] { "Wolf", "Boar", "Lox", "Asksvin", "Hen", "Moose", "Skeleton_Friendly" })
        {
            GameObject animal = Prefab(name, typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncTransform), typeof(Humanoid), typeof(MonsterAI), typeof(Tameable));
            CapsuleCollider capsule = animal.GetComponent<CapsuleCollider>();
            capsule.center = Vector3.up; capsule.radius = name == "Lox" ? 1.2f : 0.5f; capsule.height = name == "Lox" ? 3f : 2f;
            // Players order the wolf, lox, asksvin and skeleton to follow or stay; the boar, hen and moose are petted.
            animal.GetComponent<Tameable>().m_commandable = name is "Wolf" or "Lox" or "Asksvin" or "Skeleton_Friendly";
            // All but the boar and the hen fight, with an attack of their own against enemies.
            if (name is "Boar" or "Hen") continue;
            ItemDrop attack = Item(name + "_attack", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            attack.m_itemData.m_shared.m_attack.m_attackAnimation = "attack";
            animal.GetComponent<Humanoid>().m_defaultItems = new[] { attack.gameObject };
        }
        foreach (string name in new[] { "portal_wood", "portal_stone" })
        {
            GameObject portal = Prefab(name, typeof(TeleportWorld));
            var trigger = new GameObject("trigger");
            trigger.transform.SetParent(portal.transform, false);
            trigger.AddComponent<TeleportWorldTrigger>();
            BoxCollider box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true; box.center = new Vector3(0f, 1.5f, 0f); box.size = new Vector3(2f, 3f, 0.5f);
        }

        // Stations with their intakes, chests and wards.
        ItemDrop ore = Item("CopperOre", 30), coal = Item("Coal", 50), copper = Item("Copper", 30);
        foreach (string name in new[] { "smelter", "charcoal_kiln", "blastfurnace", "windmill", "piece_spinningwheel", "eitrrefinery", "piece_FrostKiln" })
        {
            GameObject station = Prefab(name, typeof(Piece), typeof(Smelter));
            Smelter smelter = station.GetComponent<Smelter>();
            smelter.m_addOreSwitch = Lever(station, new Vector3(0, 1, 1.5f));
            smelter.m_addWoodSwitch = Lever(station, new Vector3(1.5f, 1, 0));
            smelter.m_fuelItem = coal;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
        }
        ShieldGenerator shield = Prefab("piece_shieldgenerator", typeof(Piece), typeof(ShieldGenerator)).GetComponent<ShieldGenerator>();
        shield.m_addFuelSwitch = Lever(shield.gameObject, new Vector3(0, 1, 1.5f));
        shield.m_fuelItems.Add(Item("Bones", 50));
        Fermenter fermenter = Prefab("fermenter", typeof(Piece), typeof(BoxCollider), typeof(Fermenter)).GetComponent<Fermenter>();
        fermenter.m_addSwitch = Lever(fermenter.gameObject, new Vector3(0, 1, 1.5f));
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBase", 10), m_to = Item("HoneyMead", 10, ItemDrop.ItemData.ItemType.Consumable) });
        Incinerator incinerator = Prefab("incinerator", typeof(Piece), typeof(Container), typeof(Incinerator)).GetComponent<Incinerator>();
        incinerator.m_container = incinerator.GetComponent<Container>();
        incinerator.m_container.m_rootObjectOverride = incinerator.GetComponent<ZNetView>();
        incinerator.m_container.m_width = 5; incinerator.m_container.m_height = 4;
        incinerator.m_incinerateSwitch = Lever(incinerator.gameObject, new Vector3(0, 1, -1));
        foreach (string name in new[] { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal", "piece_chest_grausten", "piece_chest_barrel" })
            Prefab(name, typeof(Piece), typeof(Container));
        scene.GetPrefab("piece_chest_wood").GetComponent<Container>().m_width = 5;
        foreach (string name in new[] { "guard_stone", "dverger_guardstone", "guard_stone_test" })
            Prefab(name, typeof(Piece), typeof(PrivateArea));

        // The player-built ballista and the bolts it takes (20 bolts, 1 s between shots).
        Turret turret = Prefab("piece_turret", typeof(Piece), typeof(Turret)).GetComponent<Turret>();
        foreach (string name in new[] { "TurretBoltWood", "TurretBolt", "TurretBoltFlametal", "TurretBoltBloodgold" })
            turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item(name) });
        turret.m_maxAmmo = 20; turret.m_attackCooldown = 1f;

        // A copper deposit (one section) that drops copper ore.
        MineRock rock = Prefab("MineRock_Copper", typeof(MineRock)).GetComponent<MineRock>();
        var section = new GameObject("section");
        section.transform.SetParent(rock.transform, false);
        section.AddComponent<BoxCollider>();
        rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore.gameObject });
    }
}
