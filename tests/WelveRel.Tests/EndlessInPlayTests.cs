/*
 * Tests what the custom endless gamemode does while a run is played. This covers gear and perks
 * given on entry, faces and death-floor holds, cycle and height wins, and level unloading. It also
 * covers breakroom furnishing, shortcuts, the campaign nest ending and room alignment. The
 * constructor snapshots every GameObject in the scene and resets EndlessConfiguration's statics,
 * the two patch statics, the setting dictionaries and the face list through reflection. It then
 * builds endless and in-play content, an inventory and a player; Dispose destroys only the root
 * objects made since the snapshot. A typical test fills settings and calls Play to build the run.
 * Enter then spawns a level of a region, makes it current, places the player above its entrance
 * and enters it, after which the checks read the inventory, faces, floor, win state or loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

namespace WelveRel.Tests
{
    public class EndlessInPlayTests : IDisposable
    {
        readonly CL_Initializer initializer;
        readonly Inventory inventory;
        readonly ENT_Player player;
        /// <summary>
        /// A field initializer runs before the constructor body, so this snapshot is taken before
        /// any content is added and holds only what was already there.
        /// </summary>
        readonly GameObject[] existing = Object.FindObjectsOfType<GameObject>(true);

        public EndlessInPlayTests()
        {
            _ = Host.Plugin;
            Static("added").SetValue(null, false);
            ((Dictionary<string, Object>)Static("objectCache").GetValue(null)).Clear();
            // The flags are set false and the remembered levels null, while checkCycle and canWin
            // start true, so nothing given, counted or cut off in an earlier test carries over.
            foreach (string flag in new[] { "gaveFlashlight", "gaveGun", "cutOff", "giveStartingItems", "BEGONE_FOUL_SPIRIT" }) Static(flag).SetValue(null, false);
            foreach (string level in new[] { "lastEnteredLevel", "lastEnteredLevelForCourse", "pendingTeleportLevel", "lastRegion" }) Static(level).SetValue(null, null);
            Static("checkCycle").SetValue(null, true);
            Static("canWin").SetValue(null, true);
            // Cycles, recently activated level IDs and spawned faces start empty, because several
            // tests count them.
            EndlessConfiguration.cycles = 0;
            EndlessConfiguration.recentActivatedLevelIds.Clear();
            EndlessConfiguration.spawnedFaces.Clear();
            // Height updates start halted here; the tests that need a free floor see it released
            // by entering a level.
            EndlessConfiguration.DeathFloorHeightPatch.haltHeightUpdates = true;
            // Pending floor heights and pending campaign endings are private statics of their
            // patch types and are reached the same way.
            typeof(EndlessConfiguration.DeathFloorHeightPatch).GetField("pendingTargetHeight", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(CampaignEndingWinPatch).GetField("pendingEnding", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            EndlessConfiguration.EndlessMode = null;
            Settings.SettingStrings.Clear();
            Settings.SettingCounts.Clear();
            Settings.SettingFloats.Clear();
            Settings.SettingToggles.Clear();
            // The game's own face list is emptied too, since face tests assert on its count.
            DEN_Face.faces.Clear();
            Host.UnloadContent();
            Placeholders.AddAssetManager();
            initializer = Placeholders.AddEndlessContent();
            Placeholders.AddInPlayContent();
            inventory = Placeholders.AddInventory();
            player = Placeholders.Player();
        }

        /// <summary>What the test made leaves the world, so no later test runs into it.</summary>
        public void Dispose()
        {
            // Only roots are destroyed, because destroying a root takes its children with it; the
            // null check skips anything already destroyed.
            foreach (GameObject made in Object.FindObjectsOfType<GameObject>(true).Except(existing))
                if (made != null && made.transform.parent == null) Object.DestroyImmediate(made);
        }

        /// <summary>
        /// Public is included as well, so the lookup finds these statics whether or not they are
        /// public.
        /// </summary>
        static FieldInfo Static(string name) => typeof(EndlessConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);

        /// <summary>The game starts up and builds the world for the custom gamemode from the slots; the run's regions.</summary>
        List<M_Region> Play(params (int slot, string contents, int loops)[] slots)
        {
            Host.BuildRun(initializer, slots);
            return EndlessConfiguration.EndlessMode.regions;
        }

        /// <summary>The loader spawns the next level of the region, it becomes the current one and the player enters it,
        /// standing this high above its entrance.</summary>
        M_Level Enter(string levelName, M_Region region, float height = 1f)
        {
            // The player is put 1 unit forward of the entrance at the given height before OnEnter
            // runs. Checks made on entry, such as the height win, therefore see that position.
            M_Level level = Placeholders.SpawnLevel(levelName, region);
            level.SetAsCurrentLevel();
            player.transform.position = level.levelEntrance.position + new Vector3(0f, height, 1f);
            level.OnEnter();
            return level;
        }

        /// <summary>The first level of the run with this name.</summary>
        static M_Level.LevelAssetHolder Holder(string levelName) => EndlessConfiguration.EndlessMode.regions.SelectMany(r => r.subregionGroups)
            .SelectMany(g => g.subregions).SelectMany(s => s.levelGroups).SelectMany(g => g.levelReferences)
            .First(h => h.GetLevel() != null && h.GetLevel().levelName == levelName);

        /// <summary>
        /// The campaign gamemode from the base database; Single throws if there is not exactly one.
        /// </summary>
        static M_Gamemode Campaign => CL_AssetManager.GetBaseAssetDatabase().gamemodeAssets.Single(g => g.name == "GM_Campaign");

        /// <summary>
        /// Prefab names in bag order, so item checks compare both what was given and the order.
        /// </summary>
        string[] Bag => inventory.bagItems.Select(item => item.prefabName).ToArray();

        [Fact]
        public void EnteringLevelsGivesTheGearOnceKeepsTheFacesAndHoldsTheFloorInTransitions()
        {
            // Two faces for slot 0, each expected 20 below the player once the Silos level is
            // entered.
            Settings.SettingCounts["slot_0_faces"] = 2;
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));

            Enter("M1_Silos_01", run[0]);
            Assert.Equal(2, DEN_Face.faces.Count);
            Assert.All(DEN_Face.faces, face => Assert.Equal(player.transform.position.y - 20f, face.transform.position.y));
            Assert.False(EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates);
            // From_Silos is the transition into Body Cavity, and entering it halts the floor's
            // height updates.
            Enter("From_Silos", run[1]);
            Assert.True(EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates);
            // Walking through the cavity and nest rooms gives the starting gear once, in the order
            // checked below, clears the faces and releases the floor.
            Enter("M3_Cavity_01", run[2]);
            Enter("M3_Cavity_02", run[2]);
            Enter("M5_Nest_01", run[2]);
            Enter("M5_Nest_02", run[2]);

            Assert.Equal(new[] { "Item_Flashlight", "Item_Flaregun", "Item_Flaregun_Ammo", "Item_Flaregun_Ammo", "Item_Flaregun_Ammo",
                "Item_Handgun", "Item_10mm_Ammo", "Item_10mm_Ammo", "Item_10mm_Ammo" }, Bag);
            Assert.Empty(DEN_Face.faces);
            Assert.False(EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates);

            // With the plain Endless gamemode set on the game manager, entering a transition
            // neither spawns faces nor halts the floor.
            Placeholders.GameManager().gamemode = Placeholders.AddGamemode("Endless");
            Enter("To_Silos", run[0]);
            Assert.Empty(DEN_Face.faces);
            Assert.False(EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates);
        }

        [Fact]
        public void EachLoopCountsOneCycleAndTheSetCyclesWinOnEnteringTheFirstRegion()
        {
            // Cycle win on, with 2 cycles needed.
            Settings.SettingToggles["cycles_win_enabled"] = true;
            Settings.SettingCounts["cycles_win_amount"] = 2;
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));

            // run[0] is the Silos copy and run[3] the transition back into it. The repeated run[3]
            // entry adds nothing, so these five entries count 2 cycles without winning yet.
            foreach (M_Region region in new[] { run[0], run[3], run[3], run[0], run[3] }) Enter("Room", region);
            Assert.Equal(2, EndlessConfiguration.cycles);
            Assert.False(CL_GameManager.gMan.won);
            // Entering run[2], the cavity region, still does not win; the win comes only on
            // entering the first region.
            Enter("Room", run[2]);
            Assert.False(CL_GameManager.gMan.won);
            Enter("Room", run[0]);

            Assert.True(CL_GameManager.gMan.won);
        }

        [Fact]
        public void TheRunIsWonAtTheSetHeight()
        {
            // Height win on at 15.
            Settings.SettingToggles["height_win_enabled"] = true;
            Settings.SettingFloats["height_win_amount"] = 15f;
            List<M_Region> run = Play((0, "Silos", 1));

            // 14 above the first room's entrance is short of the goal. Entering the next room,
            // even only 6 above its entrance, then wins.
            Enter("Room", run[0], 14f);
            Assert.False(CL_GameManager.gMan.won);
            Enter("Room", run[0], 6f);

            Assert.True(CL_GameManager.gMan.won);
        }

        [Fact]
        public void AnEntrywayIsSkippedToTheLevelAfterIt()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            // The lab level is spawned after the entryway, so entering the entryway moves the
            // player straight to the lab's spawn position.
            M_Level entryway = Placeholders.SpawnLevel("M3_Habitation_Entryway_01", run[0]);
            M_Level next = Placeholders.SpawnLevel("M3_Habitation_Lab_01", run[0]);
            entryway.SetAsCurrentLevel();

            entryway.OnEnter();

            Assert.Equal(next.GetSpawnPosition(), player.transform.position);
        }

        [Fact]
        public void AChimneyStartsTheColdAndTheNextLevelStopsIt()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            // The freezing buff is given first so the test can see the level after the chimney
            // remove it.
            player.Buff(new BuffContainer { id = "freezing" });

            Enter("MX_Chimney_Transition_01", run[0]);
            Event_Cold cold = Object.FindObjectOfType<Event_Cold>();
            Assert.True(Event_Cold.IsActive());
            // The snow and blizzard are started by hand, so their stopping is checked too.
            cold.snowEffect.Play();
            cold.blizzardAudio.Play();
            Enter("Room", run[0]);

            Assert.False(Event_Cold.IsActive());
            Assert.False(cold.gameObject.activeSelf);
            Assert.False(cold.snowEffect.isPlaying || cold.blizzardAudio.isPlaying);
            Assert.False(player.curBuffs.HasBuffContainer("freezing"));
        }

        [Fact]
        public void AfterATransitionTheEarlierLevelsUnloadInAFrameOnceThePlayerClimbsPastTheEntrance()
        {
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));
            // One frame runs before any level is entered, so the built run is in place.
            Engine.Step();
            M_Level first = Enter("Room", run[3]);
            M_Level transition = Enter("To_Silos", run[3]);
            M_Level room = Enter("Room", run[0]);
            WorldLoader.LevelInfo[] tracked = WorldLoader.instance.currentBranch.levelTracker.ToArray();
            Engine.Step();

            // Climbing 5 units passes the room's entrance. After a 1.1-second real sleep, both
            // earlier levels are still loaded.
            player.transform.position += Vector3.up * 5f;
            System.Threading.Thread.Sleep(1100);
            Assert.True(tracked[0].loaded && tracked[1].loaded);
            // Frames are then stepped every 20 ms of wall-clock time for up to 5 seconds, until
            // the first room is destroyed.
            for (DateTime until = DateTime.UtcNow.AddSeconds(5); first != null && DateTime.UtcNow < until; System.Threading.Thread.Sleep(20)) Engine.Step();

            // Both the room before the transition and the transition itself unload, while the
            // current room stays.
            Assert.True(first == null && transition == null);
            Assert.NotNull(room);
        }

        [Fact]
        public void WithConsumahEachLevelUnloadsTheEarlierOnesHidesTheFloorAndSometimesBringsAHunter()
        {
            // Consumah is on. The death floor is made before the rooms are entered, and the random
            // seed is fixed at 1 so the hunter rolls repeat.
            Settings.SettingToggles["fun_consumah"] = true;
            List<M_Region> run = Play((0, "Silos", 1));
            var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
            UnityEngine.Random.InitState(1);
            M_Level first = Enter("Room", run[0]);

            int hunted = 0;
            // Over 30 rooms, each entered 6 above its entrance, a hunter is counted whenever a
            // room has one. A hunter that appears must stand at its room's entrance.
            for (int i = 0; i < 30; i++)
            {
                M_Level room = Enter("Room", run[0], 6f);
                GameEntity hunter = room.GetComponentsInChildren<GameEntity>().SingleOrDefault(e => e.name.StartsWith("Denizen_Hunter_BindingVariant"));
                if (hunter != null) hunted++;
                Assert.True(hunter == null || hunter.transform.position == room.levelEntrance.position);
            }
            Engine.Step();

            // Some rooms but not all bring a hunter, the first room has been unloaded, and the
            // floor's private visualActive flag is false, so the floor is hidden.
            Assert.InRange(hunted, 1, 29);
            Assert.True(first == null);
            Assert.False((bool)typeof(DEN_DeathFloor).GetField("visualActive", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(floor));
        }

        [Fact]
        public void EnteringFromAnywhereUnloadsTheLevelsBeforeIt()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            M_Level first = Enter("Room", run[0]);

            // Entering From_Anywhere and running one frame destroys the room before it.
            M_Level fromAnywhere = Enter("From_Anywhere", run[0]);
            Engine.Step();

            Assert.True(first == null);
            Assert.NotNull(fromAnywhere);
        }

        [Fact]
        public void TheRunStartsWithTheSetItemsAndPerks()
        {
            // Counts become gear: 1 handgun kit gives a handgun and two 10 mm ammo, 2 flashlights
            // give two flashlights, and a climber_perk_1 count of 1 gives that perk only.
            Settings.SettingCounts["item_flashlight"] = 2;
            Settings.SettingCounts["item_handgun_kit"] = 1;
            Settings.SettingCounts["climber_perk_1"] = 1;
            List<M_Region> run = Play((0, "Silos", 1));
            // Cycles are set to 3 before activation to show the run start puts them back to 0.
            EndlessConfiguration.cycles = 3;

            // Two levels activate, yet the bag holds each item only as many times as its count.
            Placeholders.SpawnLevel("Room", run[0]).OnLevelActivate();
            Placeholders.SpawnLevel("Room", run[0]).OnLevelActivate();

            Assert.Equal(new[] { "Item_Handgun", "Item_10mm_Ammo", "Item_10mm_Ammo", "Item_Flashlight", "Item_Flashlight" }, Bag);
            Assert.NotNull(player.GetPerk("climber_perk_1"));
            Assert.Null(player.GetPerk("climber_perk_2"));
            Assert.Equal(0, EndlessConfiguration.cycles);
        }

        [Fact]
        public void TheDeathFloorStartsWithTheMassSettingsAndGivesTheBuffPerks()
        {
            // Jump and infinite-charge buffs are set, along with the death floor's speed
            // multiplier, start speed and rubber-band multiplier.
            Settings.SettingFloats["buff_jump"] = 0.5f;
            Settings.SettingToggles["buff_inf_charge"] = true;
            Settings.SettingFloats["mass_speed_mult"] = 2f;
            Settings.SettingFloats["mass_start_speed"] = 3f;
            Settings.SettingFloats["mass_rubberband_mult"] = 0.5f;
            Play((0, "Silos", 1));
            var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();

            // One frame after the floor is made, the mass settings are on it and the buffs are
            // given as perks.
            Engine.Step();

            // The jump buff becomes an endless_buff_jump perk titled Jump Height with one addJump
            // buff of 0.5. A buff left unset, such as stamina, gives no perk.
            BuffContainer.Buff jump = player.GetPerk("endless_buff_jump").buff.buffs.Single();
            Assert.Equal(("Jump Height", "addJump", 0.5f), (player.GetPerk("endless_buff_jump").title, jump.id, jump.amount));
            Assert.Equal("infiniteCharge", player.GetPerk("endless_infcharge").buff.buffs.Single().id);
            Assert.Null(player.GetPerk("endless_buff_stamina"));
            Assert.Equal((2f, 3f, 0.5f), (floor.GetCurrentSpeedMult(), floor.GetCurrentSpeed(), floor.rubberbandMult));
        }

        [Fact]
        public void WhileTheFloorIsHeldItStaysAndTheLastHeightAskedForIsAppliedOnRelease()
        {
            // Speed and start speed are both 1, so the floor's movement after release can be seen.
            Settings.SettingFloats["mass_speed_mult"] = Settings.SettingFloats["mass_start_speed"] = 1f;
            List<M_Region> run = Play((0, "Silos", 1));
            var floor = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
            // Inside the To_Silos transition the floor is held at 0 even after a second of frames.
            Enter("To_Silos", run[0]);
            Engine.Run(1f);
            Assert.Equal(0f, floor.transform.position.y);

            // Both height requests are held while the floor is held.
            floor.SetHeight(12f);
            floor.SetHeightRelativeToTransform(5f, player.transform);
            Assert.Equal(0f, floor.transform.position.y);
            float asked = player.transform.position.y + 5f;
            // Entering the next room releases the floor, and only the last request, player y + 5,
            // is applied; a 1-second step then carries it above that height.
            Enter("Room", run[0]);
            Assert.Equal(asked, floor.transform.position.y);
            Engine.Step(1f);

            Assert.True(floor.transform.position.y > asked);
        }

        [Fact]
        public void TheRoachBankStartsFromTheCountWithFiveMorePerCycleAndTakesOffWhatIsAddedAt999()
        {
            // The game manager's private static roach count, set to 30 before the run is built.
            FieldInfo roaches = typeof(CL_GameManager).GetField("roaches", BindingFlags.NonPublic | BindingFlags.Static);
            roaches.SetValue(null, 30);
            Play((0, "Silos", 1));
            EndlessConfiguration.cycles = 2;
            var bank = new GameObject("Roach Bank").AddComponent<CH_RoachCollector>();

            // After a frame, a bank made with 2 cycles reads 30 and targets 20.
            Engine.Step();
            Assert.Equal((30, 20), (bank.GetCurrentRoaches(), bank.GetBankTarget()));
            // Adding 5 roaches at 30 leaves the bank at 30.
            CL_GameManager.gMan.AddRoaches(5);
            Assert.Equal(30, bank.GetCurrentRoaches());
            // At 999 the same 5 is taken off the bank instead, so 30 becomes 25.
            roaches.SetValue(null, 999);
            CL_GameManager.gMan.AddRoaches(5);

            Assert.Equal(25, bank.GetCurrentRoaches());
        }

        [Fact]
        public void AWinBeforeWinningIsOnTakesThePlayerToTheNextLevelInstead()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            // An objective is added so the test can see that the stopped win clears the
            // objectives.
            UI_ObjectiveViewer.objectives.Add("Climb");
            Enter("Room", run[0]);
            M_Level next = Placeholders.SpawnLevel("Room", run[0]);

            // With the campaign-or-challenge win off, Win does not win; it moves the player to the
            // spawn of the level spawned after the current one.
            CL_GameManager.gMan.Win();
            Assert.Equal((false, next.GetSpawnPosition()), (CL_GameManager.gMan.won, player.transform.position));
            Assert.Empty(UI_ObjectiveViewer.objectives);
            // Once the toggle is on, the same call wins.
            Settings.SettingToggles["campaign_or_challenge_win"] = true;
            CL_GameManager.gMan.Win();

            Assert.True(CL_GameManager.gMan.won);
        }

        [Fact]
        public void WithTheNextLevelNotYetThereThePlayerIsTakenToItOnceItLoads()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            M_Level room = Enter("Room", run[0]);
            // With generation paused there is no next level to go to when Win is called.
            room.pauseGeneration = true;

            // Win unpauses generation and leaves the player where Enter put them, at entrance +
            // (0, 1, 1), for half a second.
            CL_GameManager.gMan.Win();
            Engine.Run(0.5f);
            Assert.False(room.pauseGeneration);
            Assert.Equal(room.levelEntrance.position + new Vector3(0f, 1f, 1f), player.transform.position);
            // The next room spawns, and one frame later the player is at its spawn position.
            M_Level next = Placeholders.SpawnLevel("Room", run[0]);
            Engine.Step();

            Assert.Equal(next.GetSpawnPosition(), player.transform.position);
        }

        [Fact]
        public void TouchingTheCavityShortcutTakesThePlayerOnOnceAndReleasesTheFloor()
        {
            List<M_Region> run = Play((0, "Body Cavity", 1));
            // One frame runs before the exit level is spawned from the run's own
            // S3_BodyCavity_Exit reference.
            Engine.Step();
            M_Level exit = Placeholders.SpawnLevel(Holder("S3_BodyCavity_Exit"));
            exit.SetAsCurrentLevel();
            M_Level next = Placeholders.SpawnLevel("Room", run[0]);
            // The floor is held by hand so the touch can be seen releasing it.
            EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates = true;
            TeleportTrigger shortcut = exit.GetComponentInChildren<TeleportTrigger>();
            // The shortcut has no UT_TriggerZone, so it is driven through Touch calling its
            // OnTriggerEnter.
            Assert.True(shortcut.GetComponent<UT_TriggerZone>() == null);

            // The first touch moves the player to the next room's spawn and releases the floor.
            Touch(shortcut, player.GetComponent<CharacterController>());
            Assert.Equal(next.GetSpawnPosition(), player.transform.position);
            Assert.False(EndlessConfiguration.DeathFloorHeightPatch.HaltHeightUpdates);
            // After the player is moved back to the origin, a second touch does not move them
            // again.
            player.transform.position = Vector3.zero;
            Touch(shortcut, player.GetComponent<CharacterController>());

            Assert.Equal(Vector3.zero, player.transform.position);
        }

        [Fact]
        public void TheLevelThePlayerStandsInIsNeitherDestroyedNorHidden()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            M_Level occupied = Enter("Room", run[0]);
            M_Level ahead = Placeholders.SpawnLevel("Room", run[0]);
            M_Level further = Placeholders.SpawnLevel("Room", run[0]);
            // In tracker order, index 0 is the occupied room and index 1 the room ahead.
            List<WorldLoader.LevelInfo> tracked = WorldLoader.instance.currentBranch.levelTracker;

            // Destroying the occupied room and the room ahead, then hiding the occupied room and
            // the further one, is refused only for the occupied room.
            tracked[0].DestroyLevelObject();
            tracked[1].DestroyLevelObject();
            Engine.Step();
            occupied.gameObject.SetActive(false);
            further.gameObject.SetActive(false);

            Assert.True(occupied != null && occupied.gameObject.activeSelf);
            Assert.True(ahead == null);
            Assert.False(further.gameObject.activeSelf);
            // Under the plain Endless gamemode the occupied room can be hidden.
            Placeholders.GameManager().gamemode = Placeholders.AddGamemode("Endless");
            occupied.gameObject.SetActive(false);
            Assert.False(occupied.gameObject.activeSelf);
        }

        [Fact]
        public void ALevelOfASharedRegionCopyGetsItsRegionsFacesNotSlotOnes()
        {
            // One face for the Silos region and four for slot 1. The slots are 2 and 5, so slot 1
            // holds nothing.
            Settings.SettingCounts["silos_faces"] = 1;
            Settings.SettingCounts["slot_1_faces"] = 4;
            Play((2, "Silos", 1), (5, "Body Cavity", 1));

            // The Silos level is entered in the region its own reference points to, and gets the
            // single face of the Silos setting.
            Enter("M_Silos_Endless_01", Holder("M_Silos_Endless_01").GetLevel().region);

            Assert.Single(DEN_Face.faces);
        }

        [Fact]
        public void ALevelNamedForNoRegionInASharedRegionCopyGetsItsRegionsFaces()
        {
            // To_Cavity names no region. With Pipeworks before Body Cavity, it gets Body Cavity's
            // one face.
            Settings.SettingCounts["body cavity_faces"] = 1;
            Play((2, "Pipeworks", 1), (5, "Body Cavity", 1), (6, "Nest", 1));

            Enter("To_Cavity", Holder("To_Cavity").region);

            Assert.Single(DEN_Face.faces);
        }

        [Fact]
        public void TheDuctButtonIsAHandholdWhoseGrabOpensTheWayOn()
        {
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));
            HandholdManager handholds = Placeholders.AddHandholds();
            M_Level before = Enter("Room", run[0]);
            // The duct is the run's To_Cavity level, spawned into the Body Cavity transition, and
            // its handholds are loaded. The room beyond it is spawned in the cavity region.
            M_Level duct = Placeholders.SpawnLevel(Holder("To_Cavity"));
            duct.OnSpawn(run[1]);
            handholds.LoadHandholds(duct.gameObject);
            M_Level beyond = Placeholders.SpawnLevel("Room", run[2]);
            Engine.Step();

            Transform button = duct.transform.Find("ButtonOfDoomAndDespair");
            var handhold = button.GetComponent<CL_Handhold>();
            // The duct's button is set up as a grabbable handhold, with a box collider, the
            // Handhold tag and layer 10.
            Assert.True(handhold != null && button.GetComponent<BoxCollider>() != null && button.GetComponent<ObjectTagger>().tags.Contains("Handhold"));
            Assert.Equal(10, button.gameObject.layer);
            // The room beyond is hidden while the duct is shut.
            Assert.False(beyond.gameObject.activeSelf);
            duct.SetAsCurrentLevel();
            player.transform.position = duct.levelEntrance.position + Vector3.up;
            // The player stands just above the duct entrance and grabs the button.
            handhold.Interact(player.hands[0]);
            Engine.Step();

            // After the grab, the lamp and light go off and OtherSide shows. The room before is
            // unloaded and the room beyond is shown.
            Assert.False(button.GetComponentInChildren<CL_Lamp>().lampActive || button.GetComponentInChildren<Light>().enabled);
            Assert.True(button.Find("OtherSide").gameObject.activeSelf);
            Assert.True(before == null);
            Assert.True(beyond.gameObject.activeSelf);
        }

        [Fact]
        public void WhileTheDuctIsShutAPlacePastItResolvesToTheDuctAndTheRoomsBeforeStay()
        {
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));
            M_Level before = Enter("Room", run[0]);
            M_Level duct = Placeholders.SpawnLevel(Holder("To_Cavity"));
            duct.OnSpawn(run[1]);
            M_Level beyond = Placeholders.SpawnLevel("Room", run[2]);
            // A point 5 units past the entrance of the room beyond.
            Vector3 past = beyond.levelEntrance.position + new Vector3(0f, 1f, 5f);

            // While the duct is shut, that point resolves to the duct, and unloading the loader's
            // first levels leaves the room before in place.
            Assert.Same(duct, WorldLoader.GetClosestLevelToPosition(past).GetLevel());
            WorldLoader.instance.UnloadLevelRange(0, 1);
            Engine.Step();
            Assert.True(before != null);
            // Grabbing the duct's handhold opens it, and the same point then resolves to the room
            // beyond.
            duct.GetComponentInChildren<CL_Handhold>().Interact(player.hands[0]);

            Assert.Same(beyond, WorldLoader.GetClosestLevelToPosition(past).GetLevel());
        }

        [Fact]
        public void EachUniversalBreakroomIsFurnishedByItsEveryAndAfterSettings()
        {
            // Two Silos breakrooms: perk machine every 2, ATM every 1 but only after 2, and
            // vending every 1.
            Settings.SettingCounts["silos_breakroom_amount"] = 2;
            Settings.SettingCounts["breakroom_perk_machine_every"] = 2;
            Settings.SettingCounts["breakroom_atm_every"] = 1;
            Settings.SettingCounts["breakroom_atm_after"] = 2;
            Settings.SettingCounts["breakroom_vending_every"] = 1;
            List<M_Region> run = Play((0, "Silos", 1), (1, "Body Cavity", 1));
            // The Universal_Breakroom references are taken from the transition region's first
            // subregion and spawned in order.
            M_Level[] breakrooms = run[1].subregionGroups[0].subregions[0].levelGroups.SelectMany(g => g.levelReferences)
                .Where(h => h.GetLevel().levelName == "Universal_Breakroom").Select(h => Placeholders.SpawnLevel(h)).ToArray();

            foreach (M_Level breakroom in breakrooms) breakroom.OnLevelActivate();
            Engine.Step();

            string[] Furnished(M_Level breakroom) => breakroom.transform.Cast<Transform>().Select(t => t.name).Where(n => n.StartsWith("UniversalBreakroom")).ToArray();
            // With these settings the first breakroom gets the perk machine and the second the
            // ATM, and both get a vending machine.
            Assert.Equal(new[] { "UniversalBreakroomPerkMachine", "UniversalBreakroomVendingMachine" }, Furnished(breakrooms[0]));
            Assert.Equal(new[] { "UniversalBreakroomATM", "UniversalBreakroomVendingMachine" }, Furnished(breakrooms[1]));
            Transform vending = breakrooms[0].transform.Find("UniversalBreakroomVendingMachine");
            // The vending machine's computer ID is empty and it has no spawn-chance component,
            // while the perk machine keeps one.
            Assert.Equal("", vending.GetComponent<OS_Computer_Interface>().computerID);
            Assert.True(vending.GetComponent<UT_SpawnChance>() == null);
            Assert.True(breakrooms[0].transform.Find("UniversalBreakroomPerkMachine").GetComponent<UT_SpawnChance>() != null);
        }

        [Fact]
        public void AnAbyssBreakroomLosesItsUpgradesAndACheckpointsVendingMachinesBecomeConsoles()
        {
            Settings.SettingToggles["checkpoint_save"] = true;
            Play((0, "Silos", 1));
            // The region name and the region display name mark the two kinds of room. An abyss
            // breakroom is told by the region name, a checkpoint by its region's display name.
            var abyss = ScriptableObject.CreateInstance<M_Region>();
            abyss.name = "Region_Abyss_Breakroom";
            var checkpoint = ScriptableObject.CreateInstance<M_Region>();
            checkpoint.regionName = "Checkpoint";
            M_Level breakroom = Placeholders.SpawnLevel("Abyss_Breakroom_01", abyss);
            Placeholders.AddProps(breakroom, "Prop_UpgradeConsole", "Bench");
            M_Level saferoom = Placeholders.SpawnLevel("Checkpoint_01", checkpoint);
            Placeholders.AddProps(saferoom, "Prop_VendingMachine.01");
            saferoom.transform.Find("Prop_VendingMachine.01").localPosition = new Vector3(1f, 2f, 3f);

            breakroom.OnLevelActivate();
            saferoom.OnLevelActivate();
            Engine.Step();

            // The abyss breakroom keeps its bench but loses its upgrade console.
            Assert.Equal(new[] { "Entrance", "Exit", "Bench" }, breakroom.transform.Cast<Transform>().Select(t => t.name));
            Transform console = saferoom.transform.Cast<Transform>().Last();
            // With checkpoint_save on, the checkpoint's vending machine is replaced by a console
            // at the same local position, (1, 2, 3).
            Assert.Equal(("Prop_UpgradeConsole_ScreenAndDisk Variant", new Vector3(1f, 2f, 3f)), (console.name, console.localPosition));
            Assert.Null(saferoom.transform.Find("Prop_VendingMachine.01"));
        }

        [Fact]
        public void WithBothCheckpointTogglesACheckpointsT2MachineBecomesAConsoleToo()
        {
            // Both checkpoint toggles are on, so even the T2 machine becomes an UpgradeConsole.
            Settings.SettingToggles["checkpoint_save"] = true;
            Settings.SettingToggles["checkpoint_experimental"] = true;
            Play((0, "Silos", 1));
            var checkpoint = ScriptableObject.CreateInstance<M_Region>();
            checkpoint.regionName = "Checkpoint";
            M_Level saferoom = Placeholders.SpawnLevel("Checkpoint_01", checkpoint);
            Placeholders.AddProps(saferoom, "Prop_VendingMachine_T2");

            saferoom.OnLevelActivate();
            Engine.Step();

            Assert.Equal(new[] { "Entrance", "Exit", "UpgradeConsole" }, saferoom.transform.Cast<Transform>().Select(t => t.name));
        }

        [Fact]
        public void TheOpeningRegionOfABodyCavityStartGivesItsLevelsOnlyInTheFirstLoop()
        {
            List<M_Region> run = Play((0, "Body Cavity", 1));
            M_Region previous = null;
            var loops = new List<int>[] { new List<int>(), new List<int>() };

            // GetLevels runs for every region twice, each time with the region before as previous.
            foreach (List<int> loop in loops)
                foreach (M_Region region in run)
                {
                    loop.Add(region.GetLevels(previous).Count);
                    previous = region;
                }

            // The first region, Region_To_Cavity, gives 1 level on the first pass and 0 on the
            // second. Every later region gives the same non-zero count on both passes.
            Assert.Equal("Region_To_Cavity", run[0].name);
            Assert.Equal(new[] { 1, 0 }, loops.Select(loop => loop[0]));
            Assert.Equal(loops[0].Skip(1), loops[1].Skip(1));
            Assert.All(loops[1].Skip(1), count => Assert.True(count > 0));
        }

        [Fact]
        public void TheCampaignNestEndingGoesOnIntoTheNextFromAnywhereRoom()
        {
            List<M_Region> run = Play((0, "Campaign", 1), (1, "Silos", 1));
            M_Region nest = run.Single(r => r.regionName == "nest");
            // The ending is spawned untracked, given the nest region, and only then tracked.
            M_Level ending = Placeholders.SpawnLevel(Holder("M5_Nest_Trough_Ending_01"), track: false);
            ending.OnSpawn(nest);
            Placeholders.Track(ending);
            ending.SetAsCurrentLevel();
            WorldLoader loader = WorldLoader.instance;
            // The loader is put on branch 1 with a second branch 2 beside it, so the test can see
            // the extra branch dropped.
            loader.currentBranch.id = 1;
            loader.branchTracker.Add(new WorldLoader.BranchInfo { id = 2 });
            // The parameters ask for campaign generation from nest. They are passed by ref, so the
            // checks below read what GenerateLevels and the ending changed.
            var genParams = new WorldLoader.GenerationParameters { generator = Campaign, startRegion = nest, forceResetGeneratorToGamemode = true };

            loader.GenerateLevels(loader.currentBranch, ref genParams);
            var state = ending.GetComponentInChildren<UT_GameStateController>();
            // After CutToBlack, Win and a frame, the ending is no longer the last level and
            // generation is not paused.
            state.CutToBlack();
            state.Win();
            Engine.Step();
            Assert.Equal((false, false), (ending.lastLevel, ending.pauseGeneration));
            // Generation goes on in the endless mode, starting after nest with no start region and
            // no forced reset. Only the current branch is left, and neither the black-out nor the
            // win took effect.
            Assert.Equal((EndlessConfiguration.EndlessMode, nest, null, false), (genParams.generator, genParams.lastRegion, genParams.startRegion, genParams.forceResetGeneratorToGamemode));
            Assert.Equal(new[] { loader.currentBranch }, loader.branchTracker);
            Assert.False(state.cutToBlack || CL_GameManager.gMan.won);
            // The next From_Anywhere room becomes current a frame after it spawns, with the player
            // at its spawn.
            M_Level fromAnywhere = Placeholders.SpawnLevel("From_Anywhere", run[1]);
            Engine.Step();

            Assert.Equal(fromAnywhere.GetSpawnPosition(), player.transform.position);
            Assert.Same(fromAnywhere, loader.GetCurrentLevel().GetLevel());
        }

        [Fact]
        public void OutsideTheCustomGamemodeTheNestEndingBlacksOutAndWins()
        {
            Play((0, "Campaign", 1));
            var state = Placeholders.SpawnLevel(Holder("M5_Nest_Trough_Ending_01")).GetComponentInChildren<UT_GameStateController>();
            // Under GM_Campaign the same ending's calls black out and win.
            CL_GameManager.gMan.gamemode = Campaign;

            state.CutToBlack();
            state.Win();

            Assert.True(state.cutToBlack && CL_GameManager.gMan.won);
        }

        [Fact]
        public void ARoomAfterATransitionFacesThePreviousExitsHeadingUpright()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            M_Level transition = Placeholders.SpawnLevel("To_Silos", run[0]);
            // The transition's exit is pitched -90 with a 30° yaw.
            transition.levelExit.rotation = Quaternion.Euler(-90f, 30f, 0f);
            M_Level room = Placeholders.SpawnLevel("Room", run[0], track: false);

            // The room spawned after it is aligned on OnSpawn. Composing the exit rotation with
            // the room's rotation relative to its entrance leaves only the 30° yaw, so the room
            // stands upright.
            room.OnSpawn(run[0]);

            Quaternion aligned = transition.levelExit.rotation * Quaternion.Inverse(room.levelEntrance.rotation) * room.transform.rotation;
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), aligned) < 0.01f, $"aligned {aligned.eulerAngles}");
        }

        [Fact]
        public void AFromRoomWhoseExitWouldFoldBackIsTurnedHalfRound()
        {
            List<M_Region> run = Play((0, "Silos", 1));
            HandholdManager handholds = Placeholders.AddHandholds();
            M_Level transition = Placeholders.SpawnLevel("To_Silos", run[0]);
            M_Level room = Placeholders.SpawnLevel("From_Silos", run[0], track: false);
            // The From room starts turned 180°, so its exit would fold back toward the transition.
            room.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            // After its handholds are loaded, the room's exit lies more than 9.9 further along z
            // than its entrance. The entrance sits at the transition's exit, facing the same way.
            handholds.LoadHandholds(room.gameObject);

            Assert.True(room.levelExit.position.z - room.levelEntrance.position.z > 9.9f);
            Assert.Equal(transition.levelExit.position, room.levelEntrance.position);
            Assert.True(Quaternion.Angle(transition.levelExit.rotation, room.levelEntrance.rotation) < 0.01f);
        }

        /// <summary>The physics engine tells the trigger's behaviour that a collider entered it.</summary>
        static void Touch(MonoBehaviour trigger, Collider other) =>
            trigger.GetType().GetMethod("OnTriggerEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trigger, new object[] { other });
    }
}
