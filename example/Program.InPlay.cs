// The example host's steps for a custom endless run in play: the world spawns levels, the player enters them and the game
// makes its calls, and the lines say what the plug-in did.
using System;
using System.Collections.Generic;
using System.Linq;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

public static partial class Program
{
    static List<M_Region> run;

    /// <summary>The menu's settings for a run that starts in the Body Cavity, then climbs the Silos and the campaign; the world is built
    /// for it, and the run is played step by step.</summary>
    static void PlayCustomRun()
    {
        Placeholders.AddInPlayContent();
        foreach (var (slot, contents) in new[] { (0, "Body Cavity"), (1, "Silos"), (2, "Campaign") })
        {
            Settings.SettingStrings[$"slot_{slot}_contents"] = contents;
            Settings.SettingCounts[$"slot_{slot}_loops"] = 1;
        }
        Settings.SettingCounts["item_flashlight"] = 1;
        Settings.SettingCounts["climber_perk_1"] = 1;
        Settings.SettingCounts["slot_1_faces"] = 2;
        Settings.SettingCounts["silos_breakroom_amount"] = 1;
        Settings.SettingCounts["breakroom_vending_every"] = 1;
        Settings.SettingFloats["buff_jump"] = 0.5f;
        foreach (string mass in new[] { "mass_speed_mult", "mass_start_speed", "mass_accel_mult", "mass_rubberband_mult" }) Settings.SettingFloats[mass] = 1f;
        Placeholders.GameManager().gamemode = EndlessConfiguration.EndlessMode;
        WorldLoader loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        loader.Initialize();
        Placeholders.AddHandholds();
        run = EndlessConfiguration.EndlessMode.regions;
        Engine.Step();
        Console.WriteLine("Custom run in play: " + string.Join(" -> ", run.Select(r => r.name)));
        FirstLoopOnlyRegions();
        StartingKit();
        DeathFloorAtStart();
        LevelEnterDirector();
        RoachBank();
        NoEarlyWin();
        OccupiedLevelKept();
        DuctGate();
        UniversalBreakroom();
        CampaignEndingGoesOn();
        RoomsFaceTheWayIn();
    }

    static ENT_Player Player => ENT_Player.GetPlayer();

    static M_Region Region(string name) => run.First(r => r.name.StartsWith(name));

    static M_Level.LevelAssetHolder Holder(string levelName) => run.SelectMany(r => r.subregionGroups).SelectMany(g => g.subregions)
        .SelectMany(s => s.levelGroups).SelectMany(g => g.levelReferences).First(h => h.GetLevel() != null && h.GetLevel().levelName == levelName);

    /// <summary>The loader spawns the level, it becomes the current one and the player enters it a step inside its entrance.</summary>
    static M_Level Enter(M_Level level)
    {
        level.SetAsCurrentLevel();
        Player.transform.position = level.levelEntrance.position + new Vector3(0f, 1f, 1f);
        level.OnEnter();
        return level;
    }

    /// <summary>The generator asks each region of the run for its levels, twice round the ring.</summary>
    static void FirstLoopOnlyRegions()
    {
        M_Region previous = null;
        var counts = new List<int>();
        for (int loop = 0; loop < 2; loop++)
            foreach (M_Region region in run) { counts.Add(region.GetLevels(previous).Count); previous = region; }
        Console.WriteLine($"Opening region {run[0].name}: {counts[0]} level in the first loop, {counts[run.Count]} in the second");
    }

    /// <summary>The first level of the run is activated.</summary>
    static void StartingKit()
    {
        int bag = Inventory.instance.bagItems.Count;
        Placeholders.SpawnLevel("Spawn_Room", run[0]).OnLevelActivate();
        Console.WriteLine($"Run start: bag gained {string.Join(", ", Inventory.instance.bagItems.Skip(bag).Select(i => i.prefabName))}; perk {Player.GetPerk("climber_perk_1")?.id}");
    }

    /// <summary>The death floor starts.</summary>
    static void DeathFloorAtStart()
    {
        var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
        Engine.Step();
        Console.WriteLine($"Death floor started: perk \"{Player.GetPerk("endless_buff_jump").title}\" ({Player.GetPerk("endless_buff_jump").buff.buffs[0].id} " +
            $"{Player.GetPerk("endless_buff_jump").buff.buffs[0].amount}), speed {floor.GetCurrentSpeed()} x{floor.GetCurrentSpeedMult()}, held at {floor.transform.position.y}");
    }

    /// <summary>The player climbs a Silos room, a transition room, a cavity room, a nest room, a chimney and a room of the run's last
    /// region, whose next region is the first.</summary>
    static void LevelEnterDirector()
    {
        int bag = Inventory.instance.bagItems.Count;
        Enter(Placeholders.SpawnLevel("M1_Silos_Room", Region("Region_Silos")));
        int faces = DEN_Face.faces.Count;
        Enter(Placeholders.SpawnLevel("From_Silos", Region("CustomTransition_Silos")));
        bool held = EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates;
        Enter(Placeholders.SpawnLevel("M3_Cavity_Room", Region("Region_Habitation_BodyCavity")));
        Enter(Placeholders.SpawnLevel("M5_Nest_Room", Region("Region_Habitation_BodyCavity")));
        Enter(Placeholders.SpawnLevel("MX_Chimney_Transition_01", Region("Region_Silos")));
        bool cold = Event_Cold.IsActive();
        Enter(Placeholders.SpawnLevel("Room", run.Last()));
        Console.WriteLine($"Levels entered: {faces} faces in the Silos slot, floor held in the transition {held}, gear given " +
            $"{string.Join(", ", Inventory.instance.bagItems.Skip(bag).Select(i => i.prefabName))}; cold in the chimney {cold}, after it {Event_Cold.IsActive()}; " +
            $"cycles {EndlessConfiguration.cycles}");
    }

    /// <summary>The player has 40 roaches when a roach bank starts.</summary>
    static void RoachBank()
    {
        CL_GameManager.gMan.AddRoaches(40 - CL_GameManager.GetRoaches());
        var bank = new GameObject("Roach Bank").AddComponent<CH_RoachCollector>();
        Engine.Step();
        Console.WriteLine($"Roach bank: {bank.GetCurrentRoaches()} roaches, target {bank.GetBankTarget()}");
    }

    /// <summary>The game calls a win before the next level is spawned; the loader spawns it a frame later.</summary>
    static void NoEarlyWin()
    {
        CL_GameManager.gMan.Win();
        Engine.Step();
        M_Level next = Placeholders.SpawnLevel("M1_Silos_Room", Region("Region_Silos"));
        Engine.Step();
        Console.WriteLine($"Win before winning is on: won {CL_GameManager.gMan.won}, player taken to the next level {Player.transform.position == next.GetSpawnPosition()}");
    }

    /// <summary>The loader unloads the levels before the current one, and hides one, while the player still stands in it.</summary>
    static void OccupiedLevelKept()
    {
        List<WorldLoader.LevelInfo> tracked = WorldLoader.instance.currentBranch.levelTracker;
        M_Level occupied = tracked[tracked.Count - 3].GetLevel(), before = tracked[tracked.Count - 4].GetLevel();
        Player.transform.position = occupied.levelEntrance.position + new Vector3(0f, 1f, 1f);
        WorldLoader.instance.UnloadPreviousLevels(0);
        occupied.gameObject.SetActive(false);
        bool active = occupied.gameObject.activeSelf;
        Engine.Step();
        Console.WriteLine($"Levels before the current one unloaded: the occupied one kept {occupied != null} and shown {active}, the one before it kept {before != null}");
    }

    /// <summary>The loader spawns the To_Cavity duct and a room past it; the player climbs in and grabs the button.</summary>
    static void DuctGate()
    {
        M_Level duct = Placeholders.SpawnLevel(Holder("To_Cavity"), track: false);
        duct.OnSpawn(duct.region);
        Placeholders.Track(duct);
        WorldLoader.instance.GetComponent<HandholdManager>().LoadHandholds(duct.gameObject);
        M_Level beyond = Placeholders.SpawnLevel("M3_Cavity_Room", Region("Region_Habitation_BodyCavity"));
        Engine.Step();
        bool shut = !beyond.gameObject.activeSelf;
        Enter(duct);
        var button = duct.GetComponentInChildren<CL_Handhold>();
        button.Interact(Player.hands[0]);
        Engine.Step();
        Console.WriteLine($"Duct: {button.name} is a handhold; the room past it loaded before the grab {!shut}, after {beyond.gameObject.activeSelf}; " +
            $"lamp on {button.GetComponentInChildren<CL_Lamp>().lampActive}, other side shown {button.transform.Find("OtherSide").gameObject.activeSelf}");
    }

    /// <summary>The loader spawns the universal breakroom of the Silos transition, which is activated.</summary>
    static void UniversalBreakroom()
    {
        M_Level breakroom = Placeholders.SpawnLevel(Holder("Universal_Breakroom"));
        breakroom.OnLevelActivate();
        Console.WriteLine("Universal breakroom furnished with " + string.Join(", ", breakroom.transform.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("UniversalBreakroom"))));
    }

    /// <summary>The nest ending of the campaign slot spawns and ends the campaign; the generator goes on; a From_Anywhere room follows.</summary>
    static void CampaignEndingGoesOn()
    {
        M_Level ending = Placeholders.SpawnLevel(Holder("M5_Nest_Trough_Ending_01"), track: false);
        ending.OnSpawn(ending.region);
        Placeholders.Track(ending);
        Enter(ending);
        var genParams = new WorldLoader.GenerationParameters { forceResetGeneratorToGamemode = true };
        WorldLoader.instance.GenerateLevels(WorldLoader.instance.currentBranch, ref genParams);
        var state = ending.GetComponentInChildren<UT_GameStateController>();
        state.CutToBlack();
        state.Win();
        M_Level fromAnywhere = Placeholders.SpawnLevel("From_Anywhere", run.Last());
        Engine.Step();
        Console.WriteLine($"Campaign ending: blacked out {state.cutToBlack}, won {CL_GameManager.gMan.won}, generation goes on with " +
            $"{genParams.generator.name} after {genParams.lastRegion.name}; the player is in From_Anywhere {WorldLoader.instance.GetCurrentLevel().GetLevel() == fromAnywhere}");
    }

    /// <summary>A transition room whose exit is pitched and turned 30 degrees spawns, then a room after it.</summary>
    static void RoomsFaceTheWayIn()
    {
        M_Level transition = Placeholders.SpawnLevel("To_Silos", Region("Region_Silos"));
        transition.levelExit.rotation = Quaternion.Euler(-90f, 30f, 0f);
        M_Level room = Placeholders.SpawnLevel("M1_Silos_Room", Region("Region_Silos"), track: false);
        room.OnSpawn(room.region);
        Quaternion aligned = transition.levelExit.rotation * Quaternion.Inverse(room.levelEntrance.rotation) * room.transform.rotation;
        Console.WriteLine($"Room after a transition whose exit is at {transition.levelExit.eulerAngles}: placed on its entrance it turns to {aligned.eulerAngles}");
    }
}
