// Stand-in for the game's own start-up: the prefabs the game ships (built plainly from components, only those the mod
// clones or reads), the world's singletons, the local player, and the frame step. The host (example/, tests) calls these
// in the game's order and raises Jotunn's events between them.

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
            StatusEffect se = name == "Rested" ? ScriptableObject.CreateInstance<SE_Stats>() : ScriptableObject.CreateInstance<StatusEffect>();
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
        GameObject fireball = Projectile("Imp_fireball_projectile", fire: 20f);
        Projectile("staff_thunderblood_projectile", fire: 0f);
        Projectile("staff_lightning_projectile", fire: 0f);
        Projectile("projectile_beam", fire: 0f);
        GameObject staffFireball = Projectile("staff_fireball_projectile", fire: 40f);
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
        Weapon("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 22f, projectile: Projectile("bow_projectile", fire: 0f), ammo: "$ammo_arrows");
        Weapon("draugr_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 25f, projectile: PrefabRootChild("bow_projectile"), ammo: "");
        Weapon("skeleton_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, pierce: 20f, projectile: PrefabRootChild("bow_projectile"), ammo: "");
        Weapon("imp_fireball_attack", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.ElementalMagic, fire: 20f, projectile: fireball, ammo: "");
        Weapon("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, fire: 40f, projectile: staffFireball, ammo: "");
        foreach (string name in new[] { "StaffGreenRoots", "StaffSkeleton", "StaffLightning" })
            Weapon(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, fire: 10f);
        GameObject staffShield = Weapon("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic, blunt: 5f);
        staffShield.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack = new Attack();   // this staff has no secondary attack
        new GameObject("attach").transform.SetParent(staffShield.transform, false);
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
            Prefab(name).AddComponent<CraftingStation>().m_name = "$piece_" + name.Replace("piece_", "");
        GameObject tombstone = Prefab("Player_tombstone");
        tombstone.AddComponent<ZNetView>();
        Container grave = tombstone.AddComponent<Container>();
        grave.m_width = 8;
        grave.m_height = 4;
        tombstone.AddComponent<TombStone>();
        tombstone.AddComponent<BoxCollider>();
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
        foreach (string name in new[] { "Hair1", "Hair2", "Beard1", "Beard2" }) Item(name, ItemDrop.ItemData.ItemType.Customization, s => { });

        // Creatures.
        GameObject ragdoll = Prefab("Player_ragdoll");
        ragdoll.AddComponent<Ragdoll>();
        CreatePlayerPrefab(ragdoll);
        Creature("Goblin", Character.Faction.PlainsMonsters, 175f, "Club");
        Creature("GoblinBrute", Character.Faction.PlainsMonsters, 800f, "Club");
        Creature("Greyling", Character.Faction.ForestMonsters, 20f, "KnifeFlint");
        Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, "Club");
        Creature("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f, "Club");
        Creature("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f, "imp_fireball_attack");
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
        Creature("Blob", Character.Faction.Undead, 50f, "KnifeFlint");
        Creature("BlobElite", Character.Faction.Undead, 150f, "KnifeFlint");
        Creature("Abomination", Character.Faction.ForestMonsters, 800f, "Club");
        Creature("Wraith", Character.Faction.Undead, 300f, "SwordIron");
        Creature("Leech", Character.Faction.ForestMonsters, 60f, "KnifeFlint");
        Creature("Surtling", Character.Faction.Demon, 30f, "imp_fireball_attack");
        Creature("Skeleton", Character.Faction.Undead, 40f, "AxeStone", "skeleton_bow", "ShieldWood");
        Creature("Skeleton_Friendly", Character.Faction.PlayerSpawned, 40f, "AxeStone");
        Creature("Wolf_spiritcaller", Character.Faction.PlayerSpawned, 80f, "KnifeFlint");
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
        GameCamera.instance = s_world.AddComponent<GameCamera>();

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
        if (old != null)
        {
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
        if (biomes != null) player.m_knownBiome.UnionWith(biomes);
        if (uniques != null) player.m_uniques.UnionWith(uniques);
        if (skills != null) player.GetSkills().m_skillData = skills;
        player.m_guardianSE = ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        player.Load(player.m_customData);
        player.OnSpawned(false);
        return player;
    }

    public static void Frame(float dt) => EngineLoop.Step(dt);

    private static void CreatePlayerPrefab(GameObject ragdoll)
    {
        GameObject go = Prefab("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.height = 1.8f;
        collider.radius = 0.4f;
        collider.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<VisEquipment>();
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
        player.m_name = "Player";
        player.m_health = 25f;
        player.m_faction = Character.Faction.Players;
        player.m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } } };
    }

    private static GameObject Creature(string name, Character.Faction faction, float health, string weapon, string bow = null, string shield = null)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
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

    private static GameObject Projectile(string name, float fire)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.2f;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_ttl = 4f;
        return go;
    }
}
