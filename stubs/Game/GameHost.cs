// Stand-in for the game's own start-up: the prefabs the game ships (built plainly from components, only those the mod
// clones or reads), the world's singletons, the local player, and the frame step. The host (example/, tests) calls these
// in the game's order and raises Jotunn's events between them.

using System.Linq;

public static class GameHost
{
    /// <summary>Inactive parent of every prefab, so prefabs run no Awake/Start of their own.</summary>
    public static GameObject PrefabRoot;
    private static GameObject s_world;

    public static void CreatePrefabs()
    {
        if (PrefabRoot != null) return;
        PrefabRoot = new GameObject("_GamePrefabs");
        PrefabRoot.SetActive(false);
        Object.DontDestroyOnLoad(PrefabRoot);
        var scene = PrefabRoot.AddComponent<ZNetScene>();
        var db = PrefabRoot.AddComponent<ObjectDB>();
        ZNetScene.instance = scene;
        ObjectDB.instance = db;

        foreach (string name in new[] { "Rested", "Burning", "Poison", "Wet", "Frost", "Cold", "Freezing", "Spirit", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth" })
        {
            StatusEffect se = name == "Rested" ? ScriptableObject.CreateInstance<SE_Stats>() : name == "Poison" ? ScriptableObject.CreateInstance<SE_Poison>() : ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_ttl = name.StartsWith("GP_") ? 300f : name == "Rested" ? 480f : 10f;
            db.m_StatusEffects.Add(se);
        }

        // Materials, drops and food.
        foreach (string name in new[] { "Coins", "Flint", "LeatherScraps", "Entrails", "Ooze", "IronScrap", "Chain", "Bloodbag", "Coal", "SurtlingCore",
            "DeerHide", "BoneFragments", "Guck", "Wood", "Resin", "FineWood", "Bronze", "ElderBark", "Iron", "Silver", "Crystal", "FreezeGland", "BlackMetal",
            "LinenThread", "Needle", "YggdrasilWood", "Eitr", "Sap", "Blackwood", "FlametalNew", "CharredBone", "Honey" })
            Item(name, ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        foreach (string name in new[] { "Blueberries", "Raspberry", "Thistle" })
            Item(name, ItemDrop.ItemData.ItemType.Consumable, s => { s.m_food = 10f; s.m_foodStamina = 20f; s.m_foodBurnTime = 600f; s.m_maxStackSize = 50; });
        Item("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, s => s.m_maxStackSize = 10);
        foreach (string name in new[] { "ArrowWood", "ArrowFlint" })
            Item(name, ItemDrop.ItemData.ItemType.Ammo, s => { s.m_ammoType = "$ammo_arrows"; s.m_damages.m_pierce = 22f; s.m_maxStackSize = 100; });

        // Weapons and their attacks.
        GameObject fireball = Projectile("Imp_fireball_projectile");
        Projectile("staff_thunderblood_projectile");
        Projectile("staff_lightning_projectile");
        Projectile("projectile_beam");
        GameObject staffFireball = Projectile("staff_fireball_projectile");
        Weapon("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, blunt: 12f);
        Weapon("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, slash: 10f);
        Weapon("AxeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, slash: 16f);
        Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, slash: 10f);
        Weapon("KnifeCopper", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, slash: 14f);
        Weapon("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, slash: 35f);
        Weapon("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, slash: 32f);
        Weapon("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, slash: 55f);
        Weapon("MaceBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, blunt: 35f);
        Weapon("Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, slash: 60f);
        Weapon("FistFenrirClaw", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Unarmed, slash: 60f);
        Weapon("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 22f, projectile: Projectile("bow_projectile"), ammo: "$ammo_arrows");
        Weapon("draugr_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 25f, projectile: PrefabRootChild("bow_projectile"), ammo: "");
        Weapon("skeleton_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 20f, projectile: PrefabRootChild("bow_projectile"), ammo: "");
        Weapon("imp_fireball_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.ElementalMagic, fire: 20f, projectile: fireball, ammo: "");
        Weapon("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, fire: 40f, projectile: staffFireball, ammo: "");
        foreach (string name in new[] { "StaffGreenRoots", "StaffSkeleton", "StaffLightning" })
            Weapon(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, fire: 10f);
        GameObject staffShield = Weapon("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic, blunt: 5f);
        staffShield.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack = new Attack();   // this staff has no secondary attack
        var staffAttach = new GameObject("attach").transform;
        staffAttach.SetParent(staffShield.transform, false);
        var staffModel = new GameObject("staff", typeof(MeshFilter), typeof(MeshRenderer));   // a placeholder rod of a staff's size
        staffModel.transform.SetParent(staffAttach, false);
        staffModel.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "staff", bounds = new Bounds { center = new Vector3(0f, 0.9f, 0f), size = new Vector3(0.08f, 1.8f, 0.08f) } };
        foreach (string name in new[] { "ShieldWood", "ShieldWoodTower", "ShieldBronzeBuckler", "ShieldBoneTower", "ShieldBanded", "ShieldIronBuckler", "ShieldIronTower",
            "ShieldSilver", "ShieldSerpentscale", "ShieldBlackmetal", "ShieldBlackmetalTower", "ShieldCarapace", "ShieldCarapaceBuckler", "ShieldFlametal", "ShieldFlametalTower" })
            Item(name, ItemDrop.ItemData.ItemType.Shield, s => { s.m_blockPower = 20f; s.m_skillType = Skills.SkillType.Blocking; s.m_maxQuality = 4; });

        // Armour: chest, legs and helmets by material.
        Armor("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest, 4f, 0f);
        Armor("ArmorLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 4f, 0f);
        Armor("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 2f, 0f);
        Armor("ArmorTrollLeatherChest", ItemDrop.ItemData.ItemType.Chest, 6f, 0f);
        Armor("ArmorTrollLeatherLegs", ItemDrop.ItemData.ItemType.Legs, 6f, 0f);
        Armor("HelmetTrollLeather", ItemDrop.ItemData.ItemType.Helmet, 3f, 0f);
        Armor("ArmorMageChest", ItemDrop.ItemData.ItemType.Chest, 4f, 0f);
        Armor("ArmorMageLegs", ItemDrop.ItemData.ItemType.Legs, 4f, 0f);
        Armor("HelmetMage", ItemDrop.ItemData.ItemType.Helmet, 2f, 0f);
        Armor("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1f, 0f);
        Armor("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1f, 0f);
        Armor("HelmetPointyHat", ItemDrop.ItemData.ItemType.Helmet, 1f, 0f);
        Armor("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder, 1f, 0f);
        Armor("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, 8f, -0.05f);
        Armor("ArmorBronzeLegs", ItemDrop.ItemData.ItemType.Legs, 8f, -0.05f);
        Armor("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, 4f, 0f);

        // Stations and chests.
        foreach (string name in new[] { "piece_workbench", "forge", "piece_magetable", "piece_cauldron" })
        {
            GameObject station = Prefab(name);
            station.AddComponent<ZNetView>();
            station.AddComponent<CraftingStation>();
        }
        GameObject tombstone = Prefab("Player_tombstone");
        tombstone.AddComponent<ZNetView>();
        Container grave = tombstone.AddComponent<Container>();
        grave.m_width = 8;
        grave.m_height = 4;
        tombstone.AddComponent<TombStone>();
        tombstone.AddComponent<BoxCollider>();
        GameObject firePit = Prefab("fire_pit");   // a campfire, lit when built
        firePit.layer = LayerMask.NameToLayer("piece");
        firePit.AddComponent<ZNetView>();
        firePit.AddComponent<BoxCollider>();
        firePit.AddComponent<Fireplace>();
        foreach (string name in new[] { "TreasureChest_forestcrypt", "TreasureChest_fCrypt", "TreasureChest_sunkencrypt" })
        {
            GameObject chest = Prefab(name);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Container>();
        }
        // The forest-crypt chest's body: a placeholder mesh (the mimic wears a copy of it).
        var chestBody = new GameObject("chest", typeof(MeshFilter), typeof(MeshRenderer));
        chestBody.transform.SetParent(ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt").transform, false);
        chestBody.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "chest" };
        // Its treasure (a mimic made from it drops this).
        ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt").GetComponent<Container>().m_defaultItems.AddRange(new[] { ZNetScene.instance.GetPrefab("BoneFragments"), ZNetScene.instance.GetPrefab("ArrowFlint") });
        foreach (string name in new[] { "HairNone", "Hair1", "Hair2", "BeardNone", "Beard1", "Beard2" }) Item(name, ItemDrop.ItemData.ItemType.Customization, s => { });

        // Farm and field: a turnip sapling that grows into a pickable turnip, a raspberry bush that refills, a mead
        // barrel (mead base to healing mead) and a copper vein.
        Item("Turnip", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 50);
        Item("MeadBaseHealthMinor", ItemDrop.ItemData.ItemType.Material, s => s.m_maxStackSize = 10);
        GameObject Pick(string name, string item, float respawnMinutes)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<BoxCollider>();
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = ZNetScene.instance.GetPrefab(item);
            pickable.m_respawnTimeMinutes = respawnMinutes;
            return go;
        }
        Pick("RaspberryBush", "Raspberry", 300f);
        GameObject sapling = Prefab("sapling_turnip");
        sapling.AddComponent<ZNetView>();
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_growTime = 4000f;
        plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        plant.m_grownPrefabs = new[] { Pick("Pickable_Turnip", "Turnip", 0f) };
        GameObject barrel = Prefab("fermenter");
        barrel.AddComponent<ZNetView>();
        barrel.AddComponent<BoxCollider>();
        barrel.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
        {
            m_from = ZNetScene.instance.GetPrefab("MeadBaseHealthMinor").GetComponent<ItemDrop>(),
            m_to = ZNetScene.instance.GetPrefab("MeadHealthMinor").GetComponent<ItemDrop>(),
            m_producedItems = 6,
        });
        GameObject vein = Prefab("rock4_copper");
        vein.AddComponent<ZNetView>();
        vein.AddComponent<MineRock5>();
        var rock = new GameObject("rock", typeof(MeshFilter), typeof(MeshRenderer));   // a placeholder boulder standing on the ground
        rock.transform.SetParent(vein.transform, false);
        rock.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "rock", bounds = new Bounds { center = new Vector3(0f, 1f, 0f), size = new Vector3(2f, 2f, 2f) } };

        // Creatures.
        GameObject ragdoll = Prefab("Player_ragdoll");
        ragdoll.AddComponent<ZNetView>();
        ragdoll.AddComponent<VisEquipment>();   // the body keeps the look of whoever fell
        ragdoll.AddComponent<Ragdoll>();
        CreatePlayerPrefab(ragdoll);
        CreateDragonPrefab();
        Creature("Goblin", Character.Faction.PlainsMonsters, 175f, "Club");
        Creature("GoblinBrute", Character.Faction.PlainsMonsters, 800f, "Club");
        Creature("Greyling", Character.Faction.ForestMonsters, 20f, "KnifeFlint");
        Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, "Club");
        Creature("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f, "Club");
        // The poison attacks: a blob's cloud, a leech's bite, a shaman's bolt.
        void Poisonous(string name, float poison, float pierce = 0f, GameObject projectile = null)
            => Weapon(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, pierce: pierce, projectile: projectile)
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_poison = poison;
        Poisonous("blob_attack", 90f);
        Poisonous("blobelite_attack", 115f);
        Poisonous("leech_bite", 70f, pierce: 20f);
        Poisonous("GreydwarfShaman_attack", 30f, projectile: Projectile("GreydwarfShaman_projectile"));
        Creature("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f, "GreydwarfShaman_attack");
        Creature("Troll", Character.Faction.ForestMonsters, 600f, "Club");
        Creature("Ghost", Character.Faction.Undead, 60f, "KnifeFlint");
        Creature("Bjorn", Character.Faction.ForestMonsters, 400f, "AxeFlint");
        GameObject boar = Creature("Boar", Character.Faction.ForestMonsters, 10f, "KnifeFlint");
        boar.AddComponent<Procreation>();
        boar.AddComponent<Tameable>();
        Creature("Deathsquito", Character.Faction.PlainsMonsters, 10f, "KnifeFlint");
        Creature("Neck", Character.Faction.ForestMonsters, 5f, "KnifeFlint");
        Creature("Draugr", Character.Faction.Undead, 100f, "AxeBronze", "draugr_bow", "ShieldWood");
        Creature("Draugr_Elite", Character.Faction.Undead, 200f, "SwordIron", "draugr_bow", "ShieldBanded");
        Creature("Blob", Character.Faction.Undead, 50f, "blob_attack");
        Creature("BlobElite", Character.Faction.Undead, 150f, "blobelite_attack");
        Creature("Abomination", Character.Faction.ForestMonsters, 800f, "Club");
        Creature("Wraith", Character.Faction.Undead, 300f, "SwordIron");
        Creature("Leech", Character.Faction.ForestMonsters, 60f, "leech_bite");
        Creature("Surtling", Character.Faction.Demon, 30f, "imp_fireball_attack");
        Creature("Skeleton", Character.Faction.Undead, 40f, "AxeStone", "skeleton_bow", "ShieldWood");
        GameObject skeleton = Creature("Skeleton_Friendly", Character.Faction.PlayerSpawned, 40f, "AxeStone");
        GameObject wolf = Creature("Wolf_spiritcaller", Character.Faction.PlayerSpawned, 80f, "KnifeFlint");
        foreach (GameObject summon in new[] { skeleton, wolf })   // summons start tamed; their Tameable commands and unsummons them
        {
            summon.GetComponent<Character>().m_tamed = true;
            summon.AddComponent<Tameable>();
        }
        // The bosses, each with the key its death sets (the dragon's body on its look, built above).
        foreach (var (name, key, health) in new[] { ("Eikthyr", "defeated_eikthyr", 500f), ("gd_king", "defeated_gdking", 2500f),
            ("Bonemass", "defeated_bonemass", 5000f), ("Dragon", "defeated_dragon", 7500f), ("GoblinKing", "defeated_goblinking", 10000f),
            ("SeekerQueen", "defeated_queen", 12500f), ("Fader", "defeated_fader", 20000f), ("FrozenKing_p3", "defeated_frozenking_p3", 20000f) })
        {
            Character boss = Creature(name, Character.Faction.ForestMonsters, health, "Club").GetComponent<Character>();
            boss.m_boss = true;
            boss.m_defeatSetGlobalKey = key;
        }
    }

    /// <summary>The world session: its singletons, then a first frame that runs Game.Start (whose postfixes register the routed RPCs).</summary>
    public static void StartWorld()
    {
        if (s_world != null) return;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        s_world = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(s_world);
        s_world.AddComponent<ZNet>();
        s_world.AddComponent<ZoneSystem>();
        s_world.AddComponent<EnvMan>();
        s_world.AddComponent<SpawnSystem>();
        s_world.AddComponent<MessageHud>();
        s_world.AddComponent<Console>();
        s_world.AddComponent<DamageText>();
        s_world.AddComponent<UnifiedPopup>();
        s_world.AddComponent<InventoryGui>();
        GameCamera.instance = new GameObject("_GameCamera").AddComponent<GameCamera>();   // its own object: it moves with the player
        Object.DontDestroyOnLoad(GameCamera.instance.gameObject);

        var canvasGo = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        canvasGo.transform.SetParent(s_world.transform, false);
        var hudGo = new GameObject("hud", typeof(RectTransform));
        hudGo.transform.SetParent(canvasGo.transform, false);
        var hud = hudGo.AddComponent<Hud>();
        hud.m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        hud.m_rootObject.transform.SetParent(hudGo.transform, false);
        var hotkeys = new GameObject("HotKeyBar", typeof(RectTransform));
        hotkeys.transform.SetParent(hud.m_rootObject.transform, false);
        hotkeys.AddComponent<HotkeyBar>().m_elementSpace = 70f;

        // Flat ground to stand on and aim at.
        var ground = new GameObject("terrain", typeof(BoxCollider));
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.SetParent(s_world.transform, false);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.GetComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);

        s_world.AddComponent<Game>();
        Frame(0.02f);   // the first frame runs Game.Start, as Unity does
    }

    /// <summary>Spawns (or respawns) the local player with its saved custom data, as the game does on entering a world.</summary>
    public static Player SpawnLocalPlayer()
    {
        Dictionary<string, string> saved = null;
        HashSet<string> biomes = null, uniques = null;
        Dictionary<Skills.SkillType, Skills.Skill> skills = null;
        Player old = Player.m_localPlayer;
        long id = 0L;
        if (old != null)
        {
            id = old.GetPlayerID();
            saved = old.m_customData;
            biomes = old.m_knownBiome;
            uniques = old.m_uniques;
            skills = old.GetSkills().m_skillData;
            Object.DestroyImmediate(old.gameObject);
        }
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        if (saved != null) foreach (var kv in saved) player.m_customData[kv.Key] = kv.Value;
        // A character just made on the new-character screen enters with what its profile keeps, and its own id, once;
        // any other keeps the id it had.
        if (FejdStartup.m_profile != null)
        {
            foreach (var kv in FejdStartup.m_profile.m_customData) player.m_customData[kv.Key] = kv.Value;
            player.SetSkinColor(FejdStartup.m_profile.m_skinColor);
            FejdStartup.m_profile = null;
        }
        else if (id != 0L) player.SetPlayerID(id, player.GetPlayerName());
        if (biomes != null) player.m_knownBiome.UnionWith(biomes);
        if (uniques != null) player.m_uniques.UnionWith(uniques);
        if (skills != null) player.GetSkills().m_skillData = skills;
        player.m_guardianSE = ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        player.Load(player.m_customData);
        player.OnSpawned(false);
        return player;
    }

    /// <summary>Back at the start menu (the world's local player gone), the player opens the new-character screen.</summary>
    public static FejdStartup OpenCharacterCreator()
    {
        if (Player.m_localPlayer != null) Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        FejdStartup menu = FejdStartup.instance != null ? FejdStartup.instance : new GameObject("FejdStartup").AddComponent<FejdStartup>();
        menu.OnCharacterNew();
        return menu;
    }

    public static void Frame(float dt) => EngineLoop.Step(dt);

    private static void CreatePlayerPrefab(GameObject ragdoll)
    {
        GameObject go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Rigidbody>().mass = 10f;   // a body a hit pushes back a little, not across the field
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.height = 1.8f;
        collider.radius = 0.4f;
        collider.center = new Vector3(0f, 0.9f, 0f);
        VisEquipment vis = go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
        go.AddComponent<Talker>();
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        var visual = new GameObject("Visual", typeof(Animator), typeof(CharacterAnimEvent));
        visual.transform.SetParent(go.transform, false);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.m_eye = eye.transform;
        player.m_visual = visual;
        BuildBody(visual.transform, vis);
        player.m_name = "Player";
        player.m_health = 25f;
        player.m_faction = Character.Faction.Players;
        player.m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } } };
    }

    // The player's body: a skeleton under the visual with the game's bone names (+x the character's right, +z
    // forward), the helmet attach point under the head, and a skinned placeholder mesh per body model (0 man,
    // 1 woman): a box along each bone and a ball for the head, every vertex bound to its own bone.
    private static void BuildBody(Transform visual, VisEquipment vis)
    {
        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = visual.TransformPoint(at);
            bones.Add(t);
            return t;
        }
        var armature = new GameObject("Armature").transform;
        armature.SetParent(visual, false);
        Transform hips = Bone("Hips", armature, new Vector3(0f, 1f, 0f));
        Transform spine2 = Bone("Spine2", Bone("Spine1", Bone("Spine", hips, new Vector3(0f, 1.1f, 0f)), new Vector3(0f, 1.25f, 0f)), new Vector3(0f, 1.4f, 0f));
        Transform head = Bone("Head", Bone("Neck", spine2, new Vector3(0f, 1.5f, 0f)), new Vector3(0f, 1.6f, 0f));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform shoulder = Bone(side + "Shoulder", spine2, new Vector3(0.06f * x, 1.45f, 0f));
            Transform forearm = Bone(side + "ForeArm", Bone(side + "Arm", shoulder, new Vector3(0.18f * x, 1.45f, 0f)), new Vector3(0.45f * x, 1.45f, 0f));
            Transform hand = Bone(side + "Hand", forearm, new Vector3(0.7f * x, 1.45f, 0f));
            if (x > 0f) vis.m_rightHand = hand;
            Transform leg = Bone(side + "Leg", Bone(side + "UpLeg", hips, new Vector3(0.1f * x, 0.95f, 0f)), new Vector3(0.1f * x, 0.5f, 0f));
            Bone(side + "Foot", leg, new Vector3(0.1f * x, 0.08f, 0.05f));
        }
        var helmet = new GameObject("Helmet_attach").transform;
        helmet.SetParent(head, false);
        helmet.localPosition = new Vector3(0f, 0.1f, 0f);
        vis.m_helmet = helmet;

        var bodyGo = new GameObject("body", typeof(SkinnedMeshRenderer));
        bodyGo.transform.SetParent(visual, false);
        var body = bodyGo.GetComponent<SkinnedMeshRenderer>();
        body.bones = bones.ToArray();
        var material = new Material(Shader.Find("Custom/Player")) { name = "PlayerMaterial" };
        material.SetColor("_SkinColor", Color.white);
        body.sharedMaterial = material;
        Mesh Model(string name, float girth, float headRadius)
        {
            var parts = new List<SkinPart>();
            for (int b = 0; b < bones.Count; b++)
            {
                Transform child = bones[b] == head ? null : bones.FirstOrDefault(c => c.parent == bones[b]);
                if (child != null) parts.Add(Box(b, 0, bones[b].position, child.position, girth));
            }
            parts.Add(Ball(bones.IndexOf(head), 0, head.position + new Vector3(0f, 0.1f, 0.02f), headRadius));
            return SkinnedMesh(name, parts, bones, bodyGo.transform);
        }
        vis.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = Model("body_male", 0.06f, 0.11f) },
            new VisEquipment.PlayerModel { m_mesh = Model("body_female", 0.05f, 0.1f) },
        };
        body.sharedMesh = vis.m_models[0].m_mesh;
        vis.m_bodyModel = body;
    }

    // The dragon (Moder): its look (the boss's body is added with the bosses), a skeleton with a head and jaw and a
    // skinned placeholder mesh of two submeshes (body, head) that the Dragonborn head is cut from. It faces +z; spikes
    // run back from the head.
    private static void CreateDragonPrefab()
    {
        GameObject go = Prefab("Dragon");
        var visual = new GameObject("Visual").transform;
        visual.SetParent(go.transform, false);
        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = at;
            bones.Add(t);
            return t;
        }
        Transform root = Bone("Root", visual, new Vector3(0f, 2f, -1f));
        Transform spine = Bone("Spine", root, new Vector3(0f, 2.2f, 0f));
        Transform neck = Bone("Neck", spine, new Vector3(0f, 2.6f, 1f));
        Transform head = Bone("Head", neck, new Vector3(0f, 3f, 1.8f));
        Transform jaw = Bone("Jaw", head, new Vector3(0f, 2.9f, 2f));
        var bodyGo = new GameObject("Dragon_body", typeof(SkinnedMeshRenderer));
        bodyGo.transform.SetParent(visual, false);
        var smr = bodyGo.GetComponent<SkinnedMeshRenderer>();
        smr.bones = bones.ToArray();
        smr.sharedMaterials = new[] { new Material(Shader.Find("Custom/Creature")) { name = "DragonBody" }, new Material(Shader.Find("Custom/Creature")) { name = "DragonHead" } };
        var parts = new List<SkinPart>
        {
            Box(0, 0, root.position, spine.position, 0.5f),
            Box(1, 0, spine.position, neck.position, 0.4f),
            Box(2, 0, neck.position, head.position, 0.25f),
            Box(3, 1, head.position, new Vector3(0f, 3.1f, 2.6f), 0.15f),
            Box(4, 1, jaw.position, new Vector3(0f, 2.85f, 2.55f), 0.08f),
            Box(3, 1, new Vector3(0.1f, 3.15f, 1.8f), new Vector3(0.15f, 3.3f, 1.2f), 0.03f),
            Box(3, 1, new Vector3(-0.1f, 3.15f, 1.8f), new Vector3(-0.15f, 3.3f, 1.2f), 0.03f),
        };
        smr.sharedMesh = SkinnedMesh("Dragon", parts, bones, bodyGo.transform);
    }

    // One piece of a placeholder skinned mesh: its vertices (world space at build time), triangles, UVs, the one
    // bone they follow and the submesh they go in.
    private sealed class SkinPart
    {
        public int Bone, Submesh;
        public Vector3[] Vertices;
        public Vector2[] Uv;
        public int[] Triangles;
    }

    // A box around the segment a-b, reaching half past each end.
    private static SkinPart Box(int bone, int submesh, Vector3 a, Vector3 b, float half)
    {
        Vector3 min = Vector3.Min(a, b) - Vector3.one * half, max = Vector3.Max(a, b) + Vector3.one * half;
        var vertices = new Vector3[8];
        var uv = new Vector2[8];
        for (int c = 0; c < 8; c++)
        {
            vertices[c] = new Vector3((c & 1) == 0 ? min.x : max.x, (c & 2) == 0 ? min.y : max.y, (c & 4) == 0 ? min.z : max.z);
            uv[c] = new Vector2((c & 1) * 0.25f, (c & 2) * 0.125f);
        }
        int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        return new SkinPart { Bone = bone, Submesh = submesh, Vertices = vertices, Uv = uv, Triangles = faces };
    }

    // A ball of 12 meridians and 7 rings between the poles; its UVs lie in the head's corner of the texture.
    private static SkinPart Ball(int bone, int submesh, Vector3 centre, float radius)
    {
        const int around = 12, rings = 8;
        var vertices = new List<Vector3> { centre + Vector3.up * radius };
        var uv = new List<Vector2> { new Vector2(0.45f, 0.9f) };
        for (int r = 1; r < rings; r++)
        {
            float polar = (float)Math.PI * r / rings;
            for (int m = 0; m < around; m++)
            {
                float azimuth = 2f * (float)Math.PI * m / around;
                vertices.Add(centre + radius * new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth)));
                uv.Add(new Vector2(0.4f + 0.1f * m / around, 0.9f - 0.1f * r / rings));
            }
        }
        vertices.Add(centre - Vector3.up * radius);
        uv.Add(new Vector2(0.45f, 0.8f));
        int last = vertices.Count - 1;
        var triangles = new List<int>();
        for (int m = 0; m < around; m++)
        {
            int next = (m + 1) % around;
            triangles.AddRange(new[] { 0, 1 + next, 1 + m });
            for (int r = 0; r < rings - 2; r++)
            {
                int a = 1 + r * around + m, b = 1 + r * around + next, c = a + around, d = b + around;
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }
            triangles.AddRange(new[] { last, 1 + (rings - 2) * around + m, 1 + (rings - 2) * around + next });
        }
        return new SkinPart { Bone = bone, Submesh = submesh, Vertices = vertices.ToArray(), Uv = uv.ToArray(), Triangles = triangles.ToArray() };
    }

    // The parts as one readable mesh in the renderer's space, each vertex fully on its part's bone, with the bones'
    // bind poses as they stand now.
    private static Mesh SkinnedMesh(string name, List<SkinPart> parts, List<Transform> bones, Transform renderer)
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var submeshes = new List<List<int>>();
        foreach (SkinPart part in parts)
        {
            while (submeshes.Count <= part.Submesh) submeshes.Add(new List<int>());
            int first = vertices.Count;
            vertices.AddRange(part.Vertices.Select(renderer.InverseTransformPoint));
            uv.AddRange(part.Uv);
            weights.AddRange(part.Vertices.Select(_ => new BoneWeight { boneIndex0 = part.Bone, weight0 = 1f }));
            submeshes[part.Submesh].AddRange(part.Triangles.Select(t => first + t));
        }
        var mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray(), boneWeights = weights.ToArray() };
        mesh.subMeshCount = submeshes.Count;
        for (int s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s].ToArray(), s);
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.localToWorldMatrix).ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject Creature(string name, Character.Faction faction, float health, string weapon, string bow = null, string shield = null)
    {
        GameObject go = ZNetScene.instance.GetPrefab(name) ?? Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = 10f;   // a body a hit pushes back a little, not across the field
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.height = 1.8f;
        collider.radius = 0.5f;
        collider.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<ZSyncAnimation>();
        Humanoid humanoid = go.AddComponent<Humanoid>();
        go.AddComponent<MonsterAI>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        humanoid.m_eye = eye.transform;
        humanoid.m_name = "$enemy_" + name.ToLowerInvariant();
        humanoid.m_health = health;
        humanoid.m_faction = faction;
        humanoid.m_defaultItems = new[] { ZNetScene.instance.GetPrefab(weapon) };
        humanoid.m_randomWeapon = bow != null ? new[] { ZNetScene.instance.GetPrefab(bow) } : new GameObject[0];
        humanoid.m_randomShield = shield != null ? new[] { ZNetScene.instance.GetPrefab(shield) } : new GameObject[0];
        humanoid.m_deathEffects = new EffectList();
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("Coins"), m_amountMin = 1, m_amountMax = 3, m_chance = 0.5f });
        return go;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static GameObject PrefabRootChild(string name) => ZNetScene.instance.GetPrefab(name);

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> setup)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(),
            m_description = "$item_" + name.ToLowerInvariant() + "_description",
            m_itemType = type,
            m_maxStackSize = 1,
            m_maxQuality = 1,
            m_weight = 1f,
            m_maxDurability = 100f,
        };
        setup(shared);
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = go, m_stack = 1, m_quality = 1, m_durability = shared.m_maxDurability };
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    private static GameObject Weapon(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float blunt = 0f, float slash = 0f, float pierce = 0f,
        float fire = 0f, GameObject projectile = null, string ammo = "")
    {
        return Item(name, type, s =>
        {
            s.m_skillType = skill;
            s.m_damages.m_blunt = blunt;
            s.m_damages.m_slash = slash;
            s.m_damages.m_pierce = pierce;
            s.m_damages.m_fire = fire;
            s.m_attackForce = 20f;
            s.m_ammoType = ammo;
            s.m_maxQuality = 4;
            s.m_attack = new Attack { m_attackAnimation = "swing", m_attackStamina = 10f, m_attackProjectile = projectile };
            s.m_secondaryAttack = s.m_attack.Clone();
            s.m_aiAttackRange = projectile != null ? 30f : 2f;
            s.m_aiAttackInterval = 2f;
            s.m_aiAttackMaxAngle = 15f;
            s.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
        });
    }

    private static void Armor(string name, ItemDrop.ItemData.ItemType type, float armor, float movement)
        => Item(name, type, s => { s.m_armor = armor; s.m_movementModifier = movement; s.m_maxQuality = 4; });

    private static GameObject Projectile(string name)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.2f;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_ttl = 4f;
        return go;
    }
}
