// Stand-in: the game's prefabs that the mod uses, as plain objects: the player body and its grave, a boar, the pieces it
// clones or looks up (guard stone, torches, campfire, cooking station, sign, banners, bed, stations, chests, table, Karve, repair), the items
// and tools it names, with the components and values the mod reads from them; pieces and items carry a box collider of
// their size on the game's layers. The host fills the scene with them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GamePrefabs
{
    // Makes the prefabs under one inactive holder (so nothing on them wakes) and lists them in the scene's
    // prefabs and the item database; each item's name is added to the game's words.
    public static void Fill(ZNetScene scene, ObjectDB objectDB)
    {
        GameObject holder = new GameObject("GamePrefabs");
        holder.SetActive(false);

        GameObject Make(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            scene.m_prefabs.Add(prefab);
            return prefab;
        }

        // A solid box of the given size standing on the object's origin, the object on the given layer.
        void Body(GameObject prefab, string layer, Vector3 size)
        {
            prefab.layer = LayerMask.NameToLayer(layer);
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            box.size = size;
        }

        // Items lie on the ground as small boxes on the item layer.
        ItemDrop Item(string name, string token, string word, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
        {
            GameObject prefab = Make(name);
            Body(prefab, "item", new Vector3(0.4f, 0.3f, 0.4f));
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            objectDB.m_items.Add(prefab);
            Localization.instance.AddWord(token, word);
            return drop;
        }

        PieceTable Table(string name, params GameObject[] pieces)
        {
            GameObject table = new GameObject(name);
            table.transform.SetParent(holder.transform, false);
            PieceTable pieceTable = table.AddComponent<PieceTable>();
            pieceTable.m_pieces.AddRange(pieces);
            return pieceTable;
        }

        Piece.Requirement Cost(ItemDrop item, int amount) => new Piece.Requirement { m_resItem = item, m_amount = amount };

        const ItemDrop.ItemData.ItemType Material = ItemDrop.ItemData.ItemType.Material;
        ItemDrop wood = Item("Wood", "$item_wood", "Wood", Material, 50, 2f);
        ItemDrop fineWood = Item("FineWood", "$item_finewood", "Fine wood", Material, 50, 2f);
        ItemDrop stone = Item("Stone", "$item_stone", "Stone", Material, 50, 2f);
        ItemDrop resin = Item("Resin", "$item_resin", "Resin", Material, 50, 0.3f);
        ItemDrop iron = Item("Iron", "$item_iron", "Iron", Material, 30, 12f);
        Item("DeerHide", "$item_deerhide", "Deer hide", Material, 50, 1f);
        Item("Coins", "$item_coins", "Coins", Material, 999, 0.1f);
        Item("SurtlingCore", "$item_surtlingcore", "Surtling core", Material, 50, 1f);
        Item("Amber", "$item_amber", "Amber", Material, 50, 0.1f);
        Item("Ruby", "$item_ruby", "Ruby", Material, 50, 0.1f);
        Item("Bronze", "$item_bronze", "Bronze", Material, 30, 6f);
        Item("Flint", "$item_flint", "Flint", Material, 50, 1f);
        Item("ElderBark", "$item_elderbark", "Ancient bark", Material, 50, 1f);
        Item("RawMeat", "$item_boar_meat", "Boar meat", Material, 20, 1f);
        ItemDrop carrotSeeds = Item("CarrotSeeds", "$item_carrotseeds", "Carrot seeds", Material, 100, 0.1f);
        ItemDrop carrot = Item("Carrot", "$item_carrot", "Carrot", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f);
        carrot.m_itemData.m_shared.m_food = 10f;
        carrot.m_itemData.m_shared.m_foodStamina = 32f;
        ItemDrop.ItemData.SharedData cookedMeat = Item("CookedMeat", "$item_boar_meat_cooked", "Cooked boar meat",
            ItemDrop.ItemData.ItemType.Consumable, 20, 1f).m_itemData.m_shared;
        cookedMeat.m_food = 30f;
        cookedMeat.m_foodStamina = 10f;
        Item("ArmorLeatherChest", "$item_chest_leather", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1, 5f)
            .m_itemData.m_shared.m_armor = 6f;
        Item("ArmorLeatherLegs", "$item_legs_leather", "Leather pants", ItemDrop.ItemData.ItemType.Legs, 1, 5f)
            .m_itemData.m_shared.m_armor = 6f;
        Item("HelmetLeather", "$item_helmet_leather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet, 1, 1f)
            .m_itemData.m_shared.m_armor = 2f;
        Item("CapeDeerHide", "$item_cape_deerhide", "Deer hide cape", ItemDrop.ItemData.ItemType.Shoulder, 1, 4f)
            .m_itemData.m_shared.m_armor = 1f;
        ItemDrop.ItemData.SharedData pickaxe = Item("PickaxeAntler", "$item_pickaxe_antler", "Antler pickaxe",
            ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 2f).m_itemData.m_shared;
        pickaxe.m_skillType = Skills.SkillType.Pickaxes;
        pickaxe.m_damages.m_pickaxe = 20f;
        pickaxe.m_useDurability = true;
        ItemDrop.ItemData.SharedData axe = Item("AxeStone", "$item_axe_stone", "Stone axe",
            ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f).m_itemData.m_shared;
        axe.m_skillType = Skills.SkillType.Axes;
        axe.m_damages.m_chop = 15f;
        axe.m_useDurability = true;
        ItemDrop.ItemData.SharedData club = Item("Club", "$item_club", "Club",
            ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 2f).m_itemData.m_shared;
        club.m_skillType = Skills.SkillType.Clubs;
        club.m_damages.m_blunt = 12f;
        club.m_useDurability = true;

        // A piece: a box of its size (width, height, depth) on the piece layer.
        GameObject Build(string name, string token, string word, Piece.PieceCategory category, CraftingStation station, Vector3 size,
            params Piece.Requirement[] cost)
        {
            GameObject prefab = Make(name);
            Body(prefab, "piece", size);
            Localization.instance.AddWord(token, word);
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_category = category;
            piece.m_craftingStation = station;
            piece.m_resources = cost;
            prefab.AddComponent<WearNTear>();
            return prefab;
        }

        GameObject workbench = Build("piece_workbench", "$piece_workbench", "Workbench", Piece.PieceCategory.Crafting, null,
            new Vector3(2f, 1f, 1f), Cost(wood, 10));
        CraftingStation bench = workbench.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        GameObject stonecutter = Build("piece_stonecutter", "$piece_stonecutter", "Stonecutter", Piece.PieceCategory.Crafting, bench,
            new Vector3(1.5f, 1f, 1.5f), Cost(wood, 10), Cost(iron, 2));
        stonecutter.AddComponent<CraftingStation>().m_name = "$piece_stonecutter";

        // The guard stone's protected area, with its glow and ring as children.
        GameObject guardStone = Build("guard_stone", "$piece_guardstone", "Ward", Piece.PieceCategory.Misc, bench, new Vector3(0.6f, 1.8f, 0.6f));
        PrivateArea area = guardStone.AddComponent<PrivateArea>();
        area.m_radius = 32f;
        area.m_enabledEffect = new GameObject("WayEffect");
        area.m_enabledEffect.transform.SetParent(guardStone.transform, false);
        area.m_enabledEffect.SetActive(false);
        GameObject ring = new GameObject("AreaMarker");
        ring.transform.SetParent(guardStone.transform, false);
        ring.AddComponent<CircleProjector>();

        GameObject Torch(string name, string token, string word, params Piece.Requirement[] cost)
        {
            GameObject torch = Build(name, token, word, Piece.PieceCategory.Furniture, null, new Vector3(0.3f, 1.6f, 0.3f), cost);
            Fireplace fire = torch.AddComponent<Fireplace>();
            fire.m_name = token;
            fire.m_fuelItem = resin;
            return torch;
        }
        GameObject woodTorch = Torch("piece_groundtorch_wood", "$piece_groundtorchwood", "Standing wood torch", Cost(wood, 2), Cost(resin, 2));
        GameObject ironTorch = Torch("piece_groundtorch", "$piece_groundtorch", "Standing iron torch", Cost(iron, 2), Cost(resin, 2));

        // A campfire, whose heat while it burns is a burning area, and a cooking station set over it: meat cooks in
        // 25 s and burns to coal past twice that.
        ItemDrop coal = Item("Coal", "$item_coal", "Coal", Material, 50, 2f);
        GameObject firePit = Build("fire_pit", "$piece_firepit", "Campfire", Piece.PieceCategory.Misc, null, new Vector3(1.5f, 0.4f, 1.5f), Cost(stone, 5), Cost(wood, 2));
        Fireplace campfire = firePit.AddComponent<Fireplace>();
        campfire.m_name = "$piece_firepit";
        campfire.m_fuelItem = wood;
        campfire.m_secPerFuel = 5000f;
        campfire.m_enabledObject = new GameObject("_enabled");
        campfire.m_enabledObject.transform.SetParent(firePit.transform, false);
        BoxCollider heat = campfire.m_enabledObject.AddComponent<BoxCollider>();
        heat.size = new Vector3(1f, 1f, 1f);
        heat.isTrigger = true;
        campfire.m_enabledObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
        GameObject cooking = Build("piece_cookingstation", "$piece_cookingstation", "Cooking station", Piece.PieceCategory.Crafting, null,
            new Vector3(1.5f, 0.9f, 0.4f), Cost(wood, 2));
        CookingStation station = cooking.AddComponent<CookingStation>();
        station.m_name = "$piece_cookingstation";
        station.m_slots = new[] { new GameObject("slot0").transform, new GameObject("slot1").transform };
        station.m_fireCheckPoints = new[] { new GameObject("firecheck").transform };
        foreach (Transform point in station.m_slots.Concat(station.m_fireCheckPoints)) point.SetParent(cooking.transform, false);
        station.m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = objectDB.m_items.Find(item => item.name == "RawMeat").GetComponent<ItemDrop>(),
            m_to = objectDB.m_items.Find(item => item.name == "CookedMeat").GetComponent<ItemDrop>(),
            m_cookTime = 25f
        });
        station.m_overCookedItem = coal;

        GameObject sign = Build("sign", "$piece_sign", "Sign", Piece.PieceCategory.Furniture, bench, new Vector3(1f, 0.6f, 0.1f), Cost(wood, 1));
        sign.AddComponent<Sign>();
        GameObject banner1 = Build("piece_banner01", "$piece_banner01", "Banner", Piece.PieceCategory.Furniture, bench, new Vector3(0.6f, 2f, 0.1f));
        GameObject banner3 = Build("piece_banner03", "$piece_banner03", "Banner", Piece.PieceCategory.Furniture, bench, new Vector3(0.6f, 2f, 0.1f));
        GameObject bed = Build("bed", "$piece_bed", "Bed", Piece.PieceCategory.Furniture, bench, new Vector3(1.2f, 0.6f, 2.2f), Cost(wood, 8));
        bed.AddComponent<Bed>();
        GameObject table = Build("piece_table", "$piece_table", "Wood table", Piece.PieceCategory.Furniture, bench, new Vector3(2f, 1f, 1f), Cost(wood, 5));
        // The table's look: a mesh 2 m long, 1 m deep and 1 m high, standing on the table's origin.
        GameObject tableTop = new GameObject("New");
        tableTop.transform.SetParent(table.transform, false);
        tableTop.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f)) };

        GameObject Chest(string name, string token, string word, int width, int height, Vector3 size, params Piece.Requirement[] cost)
        {
            GameObject chest = Build(name, token, word, Piece.PieceCategory.Furniture, bench, size, cost);
            Container container = chest.AddComponent<Container>();
            container.m_name = token;
            container.m_width = width;
            container.m_height = height;
            return chest;
        }
        GameObject woodChest = Chest("piece_chest_wood", "$piece_chestwood", "Chest", 5, 2, new Vector3(1.4f, 0.8f, 0.8f), Cost(wood, 10));
        GameObject ironChest = Chest("piece_chest", "$piece_chest", "Reinforced chest", 6, 4, new Vector3(1.6f, 1f, 1f), Cost(fineWood, 10), Cost(iron, 2));

        GameObject repair = Build("piece_repair", "$piece_repair", "Repair", Piece.PieceCategory.Misc, null, Vector3.zero);
        repair.GetComponent<Piece>().m_repairPiece = true;
        Object.DestroyImmediate(repair.GetComponent<WearNTear>());
        Object.DestroyImmediate(repair.GetComponent<BoxCollider>());

        GameObject karve = Build("Karve", "$ship_karve", "Karve", Piece.PieceCategory.Misc, bench, new Vector3(2.5f, 2f, 9f));
        // A ship is on the vehicle layer.
        karve.layer = LayerMask.NameToLayer("vehicle");
        karve.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        karve.AddComponent<Rigidbody>();
        karve.AddComponent<Ship>();

        // One crop: the carrot sapling grows into a pickable carrot.
        GameObject ripeCarrot = Make("Pickable_Carrot");
        ripeCarrot.AddComponent<Pickable>().m_itemPrefab = carrot.gameObject;
        GameObject sapling = Build("sapling_carrot", "$piece_sapling_carrot", "Carrot seedling", Piece.PieceCategory.Misc, null,
            new Vector3(0.4f, 0.5f, 0.4f), Cost(carrotSeeds, 1));
        // Growing things do not block the way.
        sapling.layer = LayerMask.NameToLayer("piece_nonsolid");
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_growTime = 3000f;
        plant.m_growRadius = 0.5f;
        plant.m_needCultivatedGround = true;
        plant.m_grownPrefabs = new[] { ripeCarrot };

        // One tree: a beech that drops wood when felled.
        GameObject beech = Make("Beech1");
        TreeBase beechTree = beech.AddComponent<TreeBase>();
        beechTree.m_health = 40f;
        beechTree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject });

        // One boulder: broken with a pickaxe only, it leaves stone.
        GameObject boulder = Make("Rock_4");
        Destructible rock = boulder.AddComponent<Destructible>();
        rock.m_health = 50f;
        rock.m_damages.m_chop = HitData.DamageModifier.Immune;
        rock.m_damages.m_slash = HitData.DamageModifier.Immune;
        rock.m_spawnWhenDestroyed = stone.gameObject;
        BoxCollider rockBody = boulder.AddComponent<BoxCollider>();
        rockBody.center = new Vector3(0f, 1f, 0f);
        rockBody.size = new Vector3(3f, 2f, 3f);

        // One creature that can be tamed: a boar.
        GameObject boar = Make("Boar");
        Character boarBody = boar.AddComponent<Character>();
        boarBody.m_name = "$enemy_boar";
        boarBody.m_health = 20f;
        boar.AddComponent<MonsterAI>();
        boar.AddComponent<Tameable>();
        Localization.instance.AddWord("$enemy_boar", "Boar");

        ItemDrop.ItemData.SharedData hammer = Item("Hammer", "$item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f).m_itemData.m_shared;
        hammer.m_useDurability = true;
        hammer.m_buildPieces = Table("_HammerPieceTable", workbench, stonecutter, guardStone, woodTorch, ironTorch, sign,
            banner1, banner3, bed, table, woodChest, ironChest, karve, repair);
        ItemDrop.ItemData.SharedData cultivator = Item("Cultivator", "$item_cultivator", "Cultivator", ItemDrop.ItemData.ItemType.Tool, 1, 5f).m_itemData.m_shared;
        cultivator.m_useDurability = true;
        cultivator.m_buildPieces = Table("_CultivatorPieceTable", sapling);

        // The player's body; its grave holds what a dead player carried.
        GameObject grave = Make("Player_tombstone");
        Container sack = grave.AddComponent<Container>();
        sack.m_name = "$piece_tombstone";
        sack.m_width = 8;
        sack.m_height = 4;
        grave.AddComponent<TombStone>();

        GameObject player = Make("Player");
        player.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        player.AddComponent<Rigidbody>();
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Skills>();
        player.AddComponent<Talker>();
        Player body = player.AddComponent<Player>();
        body.m_name = "Human";
        body.m_tombstone = grave;
        player.AddComponent<PlayerController>();
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        visual.AddComponent<Animator>();
    }
}
