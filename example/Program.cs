// The example host: loads the plug-in as BepInEx would, then plays the game's calls and prints what the plug-in changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bralarel.WelveRel;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;

public static partial class Program
{
    public static void Main()
    {
        // The plug-in assembly is loaded from the host's own base directory before any game object
        // exists. Every later call therefore runs with the plug-in in place.
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "WelveRel.dll"));

        // ScriptableObjects must be made through `CreateInstance`. The three flags are printed
        // after `Initialize` to show what it set.
        var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
        gamemode.Initialize();
        Console.WriteLine($"Gamemode initialised: allowLeaderboardScoring={gamemode.allowLeaderboardScoring}, " +
            $"allowCheatedScores={gamemode.allowCheatedScores}, allowAchievements={gamemode.allowAchievements}");

        // The asset manager is added before any step that looks up prefabs through
        // `CL_AssetManager`.
        Placeholders.AddAssetManager();
        ENT_Player player = Placeholders.Player();
        Inventory inventory = Placeholders.AddInventory();
        // The steps share one player and inventory, so their order matters. `CraftingHelpers`
        // takes the crafter that the last `Craft` call left in the right hand. `RideTheDiver` and
        // `SettingsMenu` rely on the endless content that `CustomEndless` set up, and
        // `SettingsMenu` removes the panels that earlier steps created.
        WeaponBuffs(player);
        ItemDataModules(player, inventory);
        JumpMonitor(player);
        FromAnywhereFacesTheWayIn();
        PlayerActionsAndInspectedDeath(player, inventory);
        ChooseCharacter();
        PlayStoner();
        CraftWithTheAmalgamator(player);
        AmalgamatorEffects(player);
        InfusedGuns(player);
        SoulItemReturn(player);
        InfusionsAtUse(player);
        CraftingHelpers(player);
        PlayStudent(player);
        CustomEndless();
        WavesAndFun(player, inventory);
        Creatures(player);
        PrototypeCourse(player, inventory);
        RideTheDiver(player);
        SettingsMenu();
        PlayCustomRun();
    }

    /// <summary>The game starts up and fills its play pane; the player sets the run's slots in the settings menu (Silos once,
    /// Pipeworks twice) and closes it; the world is built for the Custom Endless gamemode.</summary>
    static void CustomEndless()
    {
        // The endless content is activated before the play pane exists. The following step lets
        // start-up run and fill the pane.
        Placeholders.AddEndlessContent().gameObject.SetActive(true);
        UI_PlayPane pane = Placeholders.AddPlayPane();
        Engine.Step();
        M_Gamemode mode = EndlessConfiguration.EndlessMode;
        // The last gamemode button in the pane is printed, since any mode added at start-up is
        // checked for there.
        Console.WriteLine($"Start-up added {mode.name} (\"{mode.gamemodeName}\") to the base database: {CL_AssetManager.GetBaseAssetDatabase().gamemodeAssets.Contains(mode)}; " +
            $"play pane button: {pane.GetComponentsInChildren<UI_Gamemode_Button>().Last().title}");
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(mode);
        // Slot 0 gets Silos for one loop and slot 1 gets Pipeworks for two. The keys are built
        // from the slot index, as in "slot_1_loops" = 2.
        foreach (var (slot, region, loops) in new[] { (0, "Silos", 1), (1, "Pipeworks", 2) })
        {
            UISettingsManager.instance.SetString($"slot_{slot}_contents", region);
            UISettingsManager.instance.SetInt($"slot_{slot}_loops", loops);
        }
        panel.settingRoot.gameObject.SetActive(false);
        Placeholders.GameManager().gamemode = mode;
        // The loader is not kept. Only the regions it leaves on the mode are printed.
        new GameObject("WorldLoader").AddComponent<WorldLoader>().Initialize();
        Console.WriteLine("Custom run regions: " + string.Join(" -> ", mode.regions.Select(r => r.name)) + " -> (back to the first)");
    }

    /// <summary>
    /// This helper wraps one buff in a container that carries the same id. For example,
    /// `Buff(player, "weaponRecoil", 2f)` applies a container "weaponRecoil" that holds one buff of
    /// amount 2.
    /// </summary>
    static void Buff(ENT_Player player, string id, float amount)
    {
        var container = new BuffContainer { id = id };
        container.buffs.Add(new BuffContainer.Buff { id = id, amount = amount });
        player.Buff(container);
    }

    /// <summary>The player carries speed, recoil and grip buffs, holds a gun and swings a sword.</summary>
    static void WeaponBuffs(ENT_Player player)
    {
        // The gun goes in hands[1] and the sword in hands[0]. `ItemDataModules` later uses the
        // same hands.
        var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[1]);
        var sword = Placeholders.HandItem<HandItem_Melee>(player.hands[0]);
        Buff(player, "weaponSpeedUp", 0.5f);
        Buff(player, "weaponSpeedDown", 0.2f);
        Buff(player, "weaponRecoil", 2f);
        Buff(player, "ironGrip", 1f);
        // `Animator.Play` on layer 0 at normalised time 0.5 starts the swing halfway through.
        // After the step, the sword's animator speed is read mid-swing.
        sword.anim.Play("Swing", 0, 0.5f);
        Engine.Step();
        gun.Shoot();
        // The velocity is captured right after the shot so that the sword hit's own push can be
        // printed as the difference.
        Vector3 afterShot = player.velocity;
        sword.Hit();
        player.hands[0].DamageGripStrength(0.5f);
        Console.WriteLine($"Weapon buffs: gun animator speed {gun.anim.speed:F2}, sword mid-swing {sword.anim.speed:F2}; " +
            $"recoil push {afterShot} after a shot, {player.velocity - afterShot} after a sword hit; grip after damage {player.hands[0].gripStrength:F2}");
        // Unity's `Destroy` is deferred to the end of the frame, so both objects still exist while
        // the line above reads them.
        UnityEngine.Object.Destroy(gun.gameObject);
        UnityEngine.Object.Destroy(sword.gameObject);
    }

    /// <summary>Items whose data carries the Awakened flags: a returned soul item, an auto-reloading gun, a rebar, a rapier, an exhausted hand.</summary>
    static void ItemDataModules(ENT_Player player, Inventory inventory)
    {
        // The template item carries "uses=2". The module is initialised with a fresh Perk before
        // it is updated once per simulated second below.
        var soul = new SoulItemReturnModule { Template = new Item { data = { "uses=2" } } };
        soul.Initialize(ScriptableObject.CreateInstance<Perk>(), true);
        var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[1]);
        gun.maxAmmo = 6;
        var reload = gun.gameObject.AddComponent<AutoReloadHandItem>();
        reload.Shoot = gun;
        reload.Interval = 30f;
        var rebarSource = new Item { data = { "strain=0.6", "AwakenedNoOverheat=1" } };
        var rebar = new GameObject("Rebar").AddComponent<Projectile_ReturnRebar>();
        // `sourceItem` is a non-public instance field declared on the base Projectile type. If the
        // field is missing, `GetField` returns null and `SetValue` throws.
        typeof(Projectile).GetField("sourceItem", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rebar, rebarSource);
        FieldInfo lastDashTime = typeof(HandItem_Melee_Rapier).GetField("lastDashTime", BindingFlags.Static | BindingFlags.NonPublic);
        // `lastDashTime` is static, so it is set with a null target. It is printed again at the
        // end to show whether the rapier with "AwakenedDashCooldown=1" changed it.
        lastDashTime.SetValue(null, 3f);
        Placeholders.HandItem<HandItem_Melee_Rapier>(player.hands[0], "AwakenedDashCooldown=1");

        // This runs 121 one-second steps, just past two minutes. Each is followed by a module
        // update, so both the soul item's return and the gun's 30-second reload interval have time
        // to act.
        for (int second = 0; second < 121; second++)
        {
            Engine.Step(1f);
            soul.Update();
        }
        ENT_Player.Hand hand = player.hands[0];
        // Grip is set to 0.05 and stamina is applied twice, so the exhausted hand's grabWait is
        // read after two updates.
        hand.gripStrength = 0.05f;
        player.HandStamina(hand);
        player.HandStamina(hand);

        Console.WriteLine($"Item-data modules: soul item back in the bag: {inventory.bagItems.Count} ({string.Join(",", inventory.bagItems[0].data)}); " +
            $"gun ammo after 121 s: {typeof(HandItem_Shoot).GetField("ammo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gun)}/{gun.maxAmmo}; " +
            $"rebar source {rebarSource.data[0]}; rapier lastDashTime {lastDashTime.GetValue(null)}; exhausted hand grabWait {hand.grabWait:F2}");
        UnityEngine.Object.Destroy(rebar.gameObject);
    }

    /// <summary>The player jumps off a floor and lands, moved through its CharacterController each frame.</summary>
    static void JumpMonitor(ENT_Player player)
    {
        // The floor is at height 0 and the body starts 1 unit above it. It falls and settles
        // during the first ten frames.
        Placeholders.Floor(0f);
        var body = player.GetComponent<CharacterController>();
        body.transform.position = new Vector3(0f, 1f, 0f);
        var velocity = Vector3.zero;
        // There are 210 frames of 0.01 s, 2.1 s in all. At frame 10 the launch sets (3, 6, 0).
        // With 9.81 × 0.01 ≈ 0.098 taken off vertical speed each frame, the rise lasts about 0.61
        // s and the peak is about 1.8 units. Landing comes about 1.2 s later, around frame 133,
        // roughly 3.7 units across, well inside the loop.
        for (int frame = 0; frame < 210; frame++)
        {
            if (frame == 10) velocity = new Vector3(3f, 6f, 0f);
            Engine.Step(0.01f);
            // Gravity is applied before each move. Zeroing the velocity once grounded keeps it
            // from building up while the body rests on the floor.
            velocity.y -= 9.81f * 0.01f;
            body.Move(velocity * 0.01f);
            if (body.isGrounded) velocity = Vector3.zero;
        }
        Console.WriteLine($"Jump monitor: launch speed {PlayerImpulseMonitor.LastRecordedLaunchSpeed:F2}, flight {PlayerImpulseMonitor.LastFlightTime:F2} s, " +
            $"horizontal {PlayerImpulseMonitor.LastActualHorizontalDist:F2}, vertical {PlayerImpulseMonitor.LastActualVerticalDist:F2}, " +
            $"implied velocity {PlayerImpulseMonitor.ImpliedHorizontalVelocity:F2} across, {PlayerImpulseMonitor.ImpliedVerticalVelocity:F2} up");
    }

    /// <summary>The loader spawns a room at yaw 90 (exit turned 30), then a From_Anywhere room at yaw 45.</summary>
    static void FromAnywhereFacesTheWayIn()
    {
        // A fresh loader gets one branch, and the earlier room is tracked in it. This gives the
        // From_Anywhere room a previous level whose exit it can face.
        var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        loader.currentBranch = new WorldLoader.BranchInfo();
        loader.branchTracker.Add(loader.currentBranch);
        // The room is placed at yaw 90 with its exit turned 30. The exit's world yaw is printed
        // next to the new room's entrance yaw so the two can be compared.
        M_Level previous = Placeholders.Level("Room", Quaternion.Euler(0f, 90f, 0f), Quaternion.Euler(0f, 30f, 0f));
        loader.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(previous));
        M_Level fromAnywhere = Placeholders.Level("From_Anywhere", Quaternion.Euler(0f, 45f, 0f), Quaternion.identity);
        // `OnSpawn` gets a fresh, empty region. Only the entrance rotation is read afterwards.
        fromAnywhere.OnSpawn(ScriptableObject.CreateInstance<M_Region>());
        Console.WriteLine($"From_Anywhere spawned: previous exit yaw {previous.GetLevelExit().eulerAngles.y:F0}, " +
            $"entrance yaw {fromAnywhere.GetLevelEntrance().eulerAngles.y:F0}");
    }

    /// <summary>The player drops an item, tosses a prop, hits a denizen, then dies to damage tagged "unseen".</summary>
    static void PlayerActionsAndInspectedDeath(ENT_Player player, Inventory inventory)
    {
        CL_GameManager gameManager = Placeholders.GameManager();
        // The piton goes into the world from the inventory, then the crate is set as hand 0's grab
        // target so that `DropGrabbedProp(0)` has something to release.
        inventory.DropItemIntoWorld(Placeholders.SpawnItem("Item_Piton"));
        player.hands[0].grabTarget = new GameObject("Crate", typeof(Rigidbody)).AddComponent<CL_Prop>();
        player.DropGrabbedProp(0);
        // The damage names the player as its source, so the hit counts as the player's.
        new GameObject("Denizen").AddComponent<GameEntity>().Damage(new Damageable.DamageInfo { sourceEntity = player });
        // The null-conditional reads print blanks for any action the tracker did not record.
        Console.WriteLine($"Player actions recorded: dropped {UnseenPlayerInteractionTracker.droppedItem?.name} " +
            $"(v{UnseenPlayerInteractionTracker.droppedItemVersion}), tossed {UnseenPlayerInteractionTracker.tossedProp?.name} " +
            $"(v{UnseenPlayerInteractionTracker.tossedPropVersion}), hit {UnseenPlayerInteractionTracker.hitEntity?.name} " +
            $"(v{UnseenPlayerInteractionTracker.hitEntityVersion})");
        // The player dies to damage tagged "unseen". The death text is then taken from the score
        // screen without the flag that `GetScoreScreen` receives as false.
        player.Kill("damage", new Damageable.DamageInfo { tags = new List<string> { "unseen" } });
        Console.WriteLine($"Killed by damage tagged unseen: death text \"{gameManager.statManager.GetScoreScreen(false).deathText}\"");
    }

    /// <summary>The gamemode screen lists a mode's settings; the player switches the Student on.</summary>
    static void ChooseCharacter()
    {
        M_Gamemode mode = Placeholders.AddGamemode("Endless", "Hardmode");
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(mode);
        // Every setting row the panel built is collected and printed with its title, toggle state
        // and whether its colour equals `Color.yellow`.
        UI_GamemodeSetting[] rows = panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>();
        Console.WriteLine("Gamemode settings: " + string.Join(", ", rows.Select(r => $"{r.titleText.text} (on={r.toggle.isOn}, yellow={r.gamemodeSetting.color == Color.yellow})")));
        // `Single` throws unless exactly one row has the id "Student". Toggling it on is followed
        // by reading the saved Climber and Student settings.
        rows.Single(r => r.gamemodeSetting.id == "Student").toggle.isOn = true;
        Console.WriteLine($"Student switched on: saved Climber={mode.HasActiveSetting("Climber")}, Student={mode.HasActiveSetting("Student")}");
    }

    /// <summary>A run with the Stoner setting on: pickups become rocks in the bag, and the player throws a piton rock.</summary>
    static void PlayStoner()
    {
        // A fresh inventory is added first, so the bag counts below start from this step alone.
        Placeholders.AddInventory();
        M_Gamemode mode = Placeholders.AddGamemode("Stoner Run");
        // The Stoner setting is saved before `Initialize`, so the mode starts with it on.
        // Registration of the rock item is printed right after.
        StatManager.saveData.SetSetting(mode.gamemodeName, "Stoner", true);
        mode.Initialize();
        Console.WriteLine($"Rock item registered: {CL_AssetManager.GetItemObjectPrefab("Item_Stoner_Rock") != null}");
        // Ammo is picked up and then a piton. After each pickup, the bag size and its distinct
        // prefab names are printed.
        foreach (string id in new[] { "Item_10mm_Ammo", "Item_Piton" })
        {
            Inventory.instance.AddItemToInventoryScreen(Placeholders.SpawnItem(id));
            Console.WriteLine($"Picked up {id}: the bag holds {Inventory.instance.bagItems.Count} items, all {string.Join("/", Inventory.instance.bagItems.Select(i => i.prefabName).Distinct())}");
        }

        // The last bag item comes from the piton pickup. Its hand item is instantiated, activated
        // and given the item before `Use`.
        Item rock = Inventory.instance.bagItems.Last();
        HandItem hand = UnityEngine.Object.Instantiate(rock.handItemAsset);
        hand.gameObject.SetActive(true);
        hand.item = rock;
        hand.Use();
        Engine.Step();
        // `Single` throws unless exactly one projectile exists after the step, which is the thrown
        // rock.
        Projectile thrown = UnityEngine.Object.FindObjectsOfType<Projectile>().Single();
        Console.WriteLine($"Threw a piton rock: {thrown.name} (damage {thrown.damage}); the bag holds {Inventory.instance.bagItems.Count} rocks");
    }

    /// <summary>A gamemode starts (the Amalgamator's items and recipes are registered); the player holds two Power
    /// Reagents and the pestle up to the Amalgamator, then a lone Power Reagent.</summary>
    static void CraftWithTheAmalgamator(ENT_Player player)
    {
        Placeholders.AddGamemode("Amalgamator Run").Initialize();
        string[] ids = { "Awakened_Amalgamator", "Item_Demalgamator", "Item_AmalgamatedInjector", "Item_Amalgamate_CubeBase", "Item_Amalgamate_Pestle",
            "Item_Time_Reagent", "Item_Power_Reagent", "Item_Magic_Reagent", "Item_Body_Reagent", "Item_Soul_Reagent", "Item_Piton_Holiday",
            "Item_Rebar_Holiday", "Item_RebarRope_Holiday", "Denizen_SlugGrub_Christmas" };
        Console.WriteLine("Amalgamator items registered: " + string.Join(", ", ids.Where(id => CL_AssetManager.GetItemObjectPrefab(id) != null)));
        // The recipe table is a non-public static field, read through reflection. Its first and
        // last entries are printed with their input counts.
        var recipes = (List<AwakenedAmalgamator.CombinationRecipe>)typeof(AwakenedAmalgamator).GetField("Recipes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Console.WriteLine($"Recipe table: {recipes.Count} recipes, from {recipes[0].Id} ({recipes[0].InputCount} inputs) " +
            $"to {recipes[recipes.Count - 1].Id} ({recipes[recipes.Count - 1].InputCount} input)");

        // A clone of the Amalgamator's item data is put in the right hand, and its hand item is
        // cast to the crafter that takes the held items.
        Item amalgamator = CL_AssetManager.GetItemObjectPrefab("Awakened_Amalgamator").itemData.GetClone();
        Inventory.instance.AddItemToHand(amalgamator, player.hands[1]);
        var crafter = (HandItem_Crafter)amalgamator.GetHandItem();
        Item_Object[] held = new[] { "Item_Power_Reagent", "Item_Power_Reagent", "Item_Amalgamate_Pestle" }.Select(id => Placeholders.SpawnItem(id).GetDropObject(false)).ToArray();
        // The items in the world are captured before crafting, so `Except` below finds only what
        // the craft made.
        Item_Object[] before = UnityEngine.Object.FindObjectsOfType<Item_Object>();
        foreach (Item_Object item in held) crafter.PickUp(item);
        Engine.Run(1.2f);
        // `item == null` uses Unity's overloaded check and is true for destroyed objects. Each
        // input is printed as used or kept, while its item data is still readable.
        Console.WriteLine($"Crafted after 1.2 s: {string.Join(", ", held.Select(item => item.itemData.itemName + (item == null ? " used" : " kept")))}; " +
            $"made {string.Join(", ", UnityEngine.Object.FindObjectsOfType<Item_Object>().Except(before).Select(item => item.itemData.itemName))}");

        // The crafter is stopped before the lone reagent is held. The item count is taken first,
        // so the difference printed afterwards counts only new items.
        crafter.StopUse();
        Item_Object lone = Placeholders.SpawnItem("Item_Power_Reagent").GetDropObject(false);
        int items = UnityEngine.Object.FindObjectsOfType<Item_Object>().Length;
        crafter.PickUp(lone);
        Engine.Run(2f);
        Console.WriteLine($"A lone Power Reagent held for 2 s: {(lone != null ? "kept" : "used")}, {UnityEngine.Object.FindObjectsOfType<Item_Object>().Length - items} items made");
        crafter.StopUse();
    }

    /// <summary>The player holds items of these prefabs up to the crafter (in the right hand) until its timer runs out;
    /// gives what the craft made and the held items that are left.</summary>
    static (Item_Object[] made, Item_Object[] kept) Craft(ENT_Player player, string crafterId, params string[] ids)
    {
        // This is the same flow as the first Amalgamator craft, with any crafter. The items are
        // held for 1.2 s and the crafter is stopped. "made" is every Item_Object that was not
        // present before, and "kept" is the held items not destroyed. Callers use `Single()` on
        // one of the two lists to require exactly one result.
        Item item = CL_AssetManager.GetItemObjectPrefab(crafterId).itemData.GetClone();
        Inventory.instance.AddItemToHand(item, player.hands[1]);
        var crafter = (HandItem_Crafter)item.GetHandItem();
        Item_Object[] held = ids.Select(id => Placeholders.SpawnItem(id).GetDropObject(false)).ToArray();
        Item_Object[] before = UnityEngine.Object.FindObjectsOfType<Item_Object>();
        foreach (Item_Object entity in held) crafter.PickUp(entity);
        Engine.Run(1.2f);
        crafter.StopUse();
        return (UnityEngine.Object.FindObjectsOfType<Item_Object>().Except(before).ToArray(), held.Where(entity => entity != null).ToArray());
    }

    /// <summary>
    /// Only entries that start with "Awakened" are kept. For example, the data {"strain=0.6",
    /// "AwakenedNoOverheat=1"} gives "AwakenedNoOverheat=1".
    /// </summary>
    static string Markers(Item item) => string.Join(", ", item.data.Where(entry => entry.StartsWith("Awakened")));

    /// <summary>Crafts with effects: an infusion, a trinket copied, two injectors combined, the Body Reagent's imprint,
    /// a recipe note, the Demalgamator's reverse craft and the advanced effects.</summary>
    static void AmalgamatorEffects(ENT_Player player)
    {
        Item_Object injector = Craft(player, "Awakened_Amalgamator", "Item_Time_Reagent", "Item_Injector").kept.Single();
        Console.WriteLine($"Effects: Time Reagent + Injector: the injector stays, marked {Markers(injector.itemData)}");
        Console.WriteLine($"Soul Reagent + trinket: {Craft(player, "Awakened_Amalgamator", "Item_Soul_Reagent", "Item_Trinket_Nugget").made.Length} trinkets");
        // The combined injector's hand item asset is cast to `HandItem_Buff`. Its main buff and
        // each secondary buff are printed by first buff id, amount and time.
        Item_Object combined = Craft(player, "Awakened_Amalgamator", "Item_Injector", "Item_Injector").made.Single();
        var hand = (HandItem_Buff)combined.itemData.handItemAsset;
        Console.WriteLine($"Two injectors: {combined.itemData.itemName}, buffs " +
            string.Join(", ", new[] { hand.buff }.Concat(hand.secondaryBuffs).Select(b => $"{b.buffs[0].id} {b.buffs[0].amount:F1} for {b.buffTime:F1}")));
        // After this craft the imprint perk is read. The player's injector buff is then removed,
        // so any "Item_Injector" buff seen after the next, unrelated craft comes from the imprint.
        Craft(player, "Awakened_Amalgamator", "Item_Body_Reagent", "Item_Injector");
        Perk imprint = player.GetPerk("amalgamator_craft_buff_perk");
        player.RemoveBuff("Item_Injector");
        Craft(player, "Awakened_Amalgamator", "Item_Power_Reagent", "Item_Power_Reagent", "Item_Amalgamate_Pestle");
        Console.WriteLine($"Body Reagent + Injector: perk {imprint.title}; the next craft grants {string.Join(", ", player.curBuffs.currentBuffs.Where(b => b.id == "Item_Injector").Select(b => b.id))}");
        Item_Object note = Craft(player, "Awakened_Amalgamator", "Item_Note_01", "Item_Power_Reagent").made.Single();
        // The note's text is split on newlines and its third line is printed. This throws if the
        // text has fewer than three lines.
        Console.WriteLine($"Recipe paper + Power Reagent: {note.itemData.itemName}: \"{note.itemData.GetFirstDataStringByType("text", false).Split('\n')[2]}\"");
        Console.WriteLine($"Demalgamator on a Magic Reagent: {string.Join(", ", Craft(player, "Item_Demalgamator", "Item_Magic_Reagent").made.Select(i => i.itemData.itemName))}");
        // Each advanced recipe asserts exactly one made item, except the piton craft, which prints
        // how many pitons came from two.
        Item_Object anchor = Craft(player, "Awakened_Amalgamator", "Item_Food_Bar", "Item_Piton", "Item_Power_Reagent").made.Single();
        Item_Object rabbit = Craft(player, "Awakened_Amalgamator", "Item_Injector", "Item_Body_Reagent", "Item_Power_Reagent").made.Single();
        Item_Object[] pitons = Craft(player, "Awakened_Amalgamator", "Item_Piton", "Item_Piton", "Item_Power_Reagent").made;
        Item_Object eye = Craft(player, "Awakened_Amalgamator", "Item_BlinkEye", "Item_Time_Reagent", "Item_Time_Reagent").made.Single();
        Item_Object demalgamator = Craft(player, "Awakened_Amalgamator", "Item_Artifact_Craftcube", "Item_Amalgamate_Pestle", "Item_Soul_Reagent").made.Single();
        Console.WriteLine($"Advanced: {anchor.itemData.itemName} and {rabbit.itemData.itemName}; " +
            $"{pitons.Length} pitons from 2 ({Markers(pitons[0].itemData)}); {eye.itemData.itemName} ({Markers(eye.itemData)}); {demalgamator.itemData.itemName}");
    }

    /// <summary>Two Time Reagents give a one-shot gun (a rubble thrower) a magazine; it is held, then destroyed with a shot left.</summary>
    static void InfusedGuns(ENT_Player player)
    {
        // The rubble infused with two Time Reagents must remain as the single kept item. "ammo=1"
        // is added before it goes into the left hand, so one shot is left.
        Item gun = Craft(player, "Awakened_Amalgamator", "Item_Time_Reagent", "Item_Time_Reagent", "Item_Rubble").kept.Single().itemData;
        gun.data.Add("ammo=1");
        Inventory.instance.AddItemToHand(gun, player.hands[0]);
        var shoot = (HandItem_Shoot)gun.GetHandItem();
        Console.WriteLine($"Infused gun: {Markers(gun)}: maxAmmo {shoot.maxAmmo}, ammo {gun.GetFirstDataStringByType("ammo", false)}, " +
            $"reloads {shoot.canReload}, destroyed after a shot {shoot.destroyItemAfterShoot}");
        // The gun is dropped from hand 0 and then destroyed. The last check shows whether it came
        // back to the left hand.
        Inventory.instance.DropItemFromHand(Vector3.zero, 0, true, false, false);
        gun.Destroy(true);
        Console.WriteLine($"Destroyed with a shot left: destroyed {gun.hasBeenDestroyed}, back in the left hand {player.hands[0].inventoryHand.currentItem == gun}");
    }

    /// <summary>A Soul Reagent marks a piton; the piton is destroyed and two minutes pass.</summary>
    static void SoulItemReturn(ENT_Player player)
    {
        Item piton = Craft(player, "Awakened_Amalgamator", "Item_Soul_Reagent", "Item_Piton").kept.Single().itemData;
        // The bag size is taken before the piton is destroyed. Both counts below are differences
        // from it: one at 119 s and one at 121 s, which straddles two minutes.
        int bag = Inventory.instance.bagItems.Count;
        piton.Destroy(true);
        Engine.Run(119f, 0.5f);
        int early = Inventory.instance.bagItems.Count - bag;
        Engine.Run(2f, 0.5f);
        Console.WriteLine($"Soul item return: a piton marked {Markers(piton)} destroyed; {early} back after 119 s, " +
            $"{Inventory.instance.bagItems.Count - bag} ({Inventory.instance.bagItems.Last().prefabName}) after 121 s, when the perk " +
            $"\"{player.GetOldPerks().Last().title}\" has run out");
    }

    /// <summary>Infused items at use: a Power-infused injector and the amalgamated injector are used, a Student eats,
    /// and the player looks at the amalgamated injector.</summary>
    static void InfusionsAtUse(ENT_Player player)
    {
        // The Power-infused injector's first buff amount is read once the injector is in hand. The
        // printed "1 before" is the comparison value.
        Item injector = Craft(player, "Awakened_Amalgamator", "Item_Power_Reagent", "Item_Injector").kept.Single().itemData;
        Inventory.instance.AddItemToHand(injector, player.hands[0]);
        Console.WriteLine($"Infusions at use: a Power-infused injector in hand buffs {((HandItem_Buff)injector.GetHandItem()).buff.buffs[0].amount:F1} (1 before)");
        Item_Object combined = Craft(player, "Awakened_Amalgamator", "Item_Injector", "Item_Injector").made.Single();
        Inventory.instance.AddItemToHand(combined.itemData, player.hands[0]);
        ((HandItem_Buff)combined.itemData.GetHandItem()).Activate();
        Console.WriteLine($"The amalgamated injector used: buffs for {string.Join(", ", player.curBuffs.currentBuffs.Where(b => b.id.StartsWith("AwakenedAmalgamator_")).Select(b => b.buffTime.ToString("F1")))}");

        M_Gamemode mode = Placeholders.AddGamemode("Student Run");
        // The Student setting is saved before `StartFreshGamemode`, so the run starts as a Student
        // before the food bar is eaten.
        StatManager.saveData.SetSetting(mode.gamemodeName, "Student", true);
        mode.StartFreshGamemode();
        Item food = Placeholders.SpawnItem("Item_Food_Bar");
        Inventory.instance.AddItemToHand(food, player.hands[0]);
        // Grip is set to 0.2 just before eating, so any change made by eating is visible below the
        // maximum.
        player.hands[0].gripStrength = 0.2f;
        ((HandItem_Food)food.GetHandItem()).Eat();
        Console.WriteLine($"A Student eats a food bar (grip +0.5): grip {player.hands[0].gripStrength:F1}");

        // A UI manager is created before the hover, so the description that `OnHover` fills can be
        // read.
        CL_UIManager ui = new GameObject("UI").AddComponent<CL_UIManager>();
        combined.OnHover();
        Console.WriteLine("Looking at the amalgamated injector: " + ui.description.Replace("\n", " | "));
    }

    /// <summary>With the inventory open and a barnacle on the player, the Amalgamator picks up a crate beside a loose piton, then
    /// fourteen rounds of ammunition; then the player draws an injector left-handed and places a yellow piton.</summary>
    static void CraftingHelpers(ENT_Player player)
    {
        // The right hand still holds the crafter from the last `Craft` in `InfusionsAtUse`. The
        // cast throws if another item is there.
        var crafter = (HandItem_Crafter)player.hands[1].GetHandItem();
        crafter.StopUse();
        Inventory.instance.ShowInventory(true);
        new GameObject("Barnacle").AddComponent<DEN_Barnacle>().Grapple(player);
        var pitonHand = (HandItem_Piton)CL_AssetManager.GetItemObjectPrefab("Item_Piton").itemData.handItemAsset;
        // The loose piton is placed at one unit along X, beside the crate. Its secure flag shows
        // whether picking up the crate hammered it.
        var loose = UnityEngine.Object.Instantiate(pitonHand.pitonWorldObject, Vector3.right, Quaternion.identity).GetComponent<CL_Handhold>();
        var crate = UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("Prop_Crate_Small_01", "")).GetComponent<CL_Prop>();
        crafter.PickUp(crate);
        Engine.Run(0.5f);
        // `grapplers` is non-public on GameEntity and is read through reflection to count the
        // barnacles still holding the player.
        var grapplers = (List<Grappler>)typeof(GameEntity).GetField("grapplers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
        Console.WriteLine($"Amalgamator open: inventory still open {Inventory.instance.IsShowingInventory()}, barnacles holding the player {grapplers.Count}, " +
            $"crate passes through the player {Physics.GetIgnoreCollision(crate.GetComponent<Collider>(), player.GetComponent<CharacterController>())}, loose piton hammered {loose.secure}");

        // Fourteen ammo items are held, then 1.1 s passes. `Single` then requires exactly one
        // entity whose name starts with "DEN_RatKing".
        foreach (int i in Enumerable.Range(0, 14)) crafter.PickUp(Placeholders.SpawnItem("Item_10mm_Ammo").GetDropObject(false));
        Engine.Run(1.1f);
        GameEntity ratKing = UnityEngine.Object.FindObjectsOfType<GameEntity>().Single(e => e.name.StartsWith("DEN_RatKing"));
        // The target starts at 100 health. It is touched once at once and again one second later,
        // and the health after the first touch is kept for comparison.
        var target = new GameObject("Target").AddComponent<GameEntity>();
        target.health = 100f;
        ratKing.GetComponentInChildren<UT_DamageTrigger>().Damage(target);
        float early = target.health;
        Engine.Run(1f);
        ratKing.GetComponentInChildren<UT_DamageTrigger>().Damage(target);
        Console.WriteLine($"Fourteen rounds made a {ratKing.name}: its touch leaves {early} health at once, {target.health} a second later");
        crafter.StopUse();
        Inventory.instance.ShowInventory(false);

        Item injector = CL_AssetManager.GetItemObjectPrefab("Item_Injector").itemData.GetClone();
        injector.InitializeInHand(player.hands[0]);
        // A negative X scale mirrors the injector as a left-hand item. The step lets that scale
        // take effect before it is read back.
        injector.GetHandItem().transform.localScale = new Vector3(-1f, 1f, 1f);
        Engine.Step();
        Item yellow = CL_AssetManager.GetItemObjectPrefab("Item_Piton").itemData.GetClone();
        // The variant colour and jump boost entries are appended before the piton is put in hand,
        // so they are in its data when it is placed.
        yellow.data.AddRange(new[] { "AwakenedVariantColor=FFFF00FF", "AwakenedPitonJumpBoost=2" });
        yellow.InitializeInHand(player.hands[1]);
        ((HandItem_Piton)yellow.GetHandItem()).PitonHit(new RaycastHit { point = new Vector3(0f, 2f, 3f), normal = Vector3.back });
        CL_Handhold placed = UnityEngine.Object.FindObjectsOfType<CL_Handhold>().Single(h => h.modules.Count > 0);
        // The item's drop object is activated and stepped before its colour filter is read.
        Item_Object dropped = yellow.GetDropObject(true);
        dropped.gameObject.SetActive(true);
        Engine.Step();
        Console.WriteLine($"Left-hand injector X scale {injector.GetHandItem().transform.localScale.x}; yellow piton placed at {placed.transform.position} " +
            $"(jump boost {placed.modules.OfType<HandholdModule_JumpBoost>().Single().jumpBoost}); dropped, it is tinted {dropped.GetComponent<CraftedItemColorFilter>().Color}");
    }

    /// <summary>The player picks the Student on the gamemode screen; the run starts with a hammer in the bag; the player is offered perks, takes Observation and Meditative Nature,
    /// holds a nugget left and opens the Amalgamator right, tries to draw a rebar left, and crafts with tired hands.</summary>
    static void PlayStudent(ENT_Player player)
    {
        Inventory inventory = Placeholders.AddInventory();
        M_Gamemode mode = Placeholders.AddGamemode("Student Run", "Hardmode");
        UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
        panel.Initialize(mode);
        // The Student toggle is switched on before `Initialize` and `StartFreshGamemode`. The
        // hammer is placed in the bag between those two calls, so the fresh start sees it.
        panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>().Single(row => row.gamemodeSetting.id == "Student").toggle.isOn = true;
        mode.Initialize();
        Item hammer = CL_AssetManager.GetItemObjectPrefab("Item_Hammer").itemData.GetClone();
        inventory.AddItemToInventoryCenter(hammer);
        mode.StartFreshGamemode();
        Console.WriteLine($"Student run: perk {player.GetPerk("student_amalgamator_perk")?.title}, hammer destroyed {hammer.hasBeenDestroyed}, " +
            $"bag {string.Join(", ", inventory.bagItems.Select(i => i.prefabName))}");

        // The draft is the base perk assets plus the first two "student_normal" perks. The count
        // is taken before drawing, and the list is printed again after `GetRandomPerk` has used
        // it.
        List<Perk> offered = CL_AssetManager.GetBaseAssetDatabase().perkAssets.Concat(WelveRelTrue.PerkRegistry.Get("student_normal").Take(2)).ToList();
        int offeredCount = offered.Count;
        Perk drawn = new GameObject("Perk Page").AddComponent<App_PerkPage>().GetRandomPerk(offered);
        // `Single` throws unless exactly one perk in the normal and experimental Student
        // registries has this id.
        Func<string, Perk> student = id => WelveRelTrue.PerkRegistry.Get("student_normal").Concat(WelveRelTrue.PerkRegistry.Get("student_experimental")).Single(p => p.id == id);
        player.AddPerk(student(WelveRelTrue.StudentPerks.Observation), 1, true);
        Console.WriteLine($"Perk draft of {offeredCount} kept {string.Join(", ", offered.Select(p => p.id))}, drew {drawn.id}; " +
            $"Observation gave {string.Join(", ", CL_AssetManager.GetBaseAssetDatabase().perkAssets.Where(p => player.GetPerk(p.id) != null).Select(p => p.id))}");

        player.AddPerk(student(WelveRelTrue.StudentPerks.Meditative), 1, true);
        Item nugget = CL_AssetManager.GetItemObjectPrefab("Item_Trinket_Nugget").itemData.GetClone();
        inventory.AddItemToHand(nugget, player.hands[0]);
        Item amalgamator = inventory.bagItems.First(i => i.prefabName == "Awakened_Amalgamator");
        inventory.AddItemToHand(amalgamator, player.hands[1]);
        var crafter = (HandItem_Crafter)amalgamator.GetHandItem();
        // Both hands drop to 0.2 grip before crafting, so the grip values printed after the craft
        // show what it cost.
        foreach (ENT_Player.Hand hand in player.hands) hand.gripStrength = 0.2f;
        foreach (string id in new[] { "Item_Power_Reagent", "Item_Power_Reagent", "Item_Amalgamate_Pestle" }) crafter.PickUp(Placeholders.SpawnItem(id).GetDropObject(false));
        // After 0.7 s the crafter is still open when a rebar is offered to the left hand. Another
        // 0.5 s then completes the 1.2 s craft.
        Engine.Run(0.7f);
        Item rebar = CL_AssetManager.GetItemObjectPrefab("Item_Rebar").itemData.GetClone();
        inventory.AddItemToHand(rebar, player.hands[0]);
        Console.WriteLine($"Amalgamator open: gravity {player.curBuffs.GetBuff("addGravity")}, left hand locked {player.hands[0].IsLocked()}, " +
            $"nugget dropped {nugget.GetDropObject(false) != null}, rebar for the left hand went to the bag {inventory.bagItems.Contains(rebar)}");
        Engine.Run(0.5f);
        var blacklist = (List<string>)typeof(AwakenedAmalgamator).GetField("StudentRecipeBlacklist", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Console.WriteLine($"Crafted: grip {player.hands[0].gripStrength}/{player.hands[1].gripStrength}, blacklist {string.Join(" | ", blacklist)}");
        // The single step after `StopUse` lets the crafter's gravity buff and left-hand lock be
        // read after closing.
        crafter.StopUse();
        Engine.Step();
        Console.WriteLine($"Amalgamator closed: gravity {player.curBuffs.GetBuff("addGravity")}, left hand locked {player.hands[0].IsLocked()}");
    }
}
