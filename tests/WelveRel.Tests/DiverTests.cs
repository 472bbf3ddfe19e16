/*
 * Tests the Hadal Diver slot of the custom endless run. A To_Diver room gets a summon rig, and the
 * diver gets its own hidden level sized by the length settings. Riding in and getting off move
 * both the player and the loader's current level. The constructor records the M_Level objects
 * already in the scene, then resets EndlessConfiguration's private statics, including the set of
 * pending diver summons. It then builds endless content, diver campaign content and a player, and
 * Dispose destroys every level not in that record along with the campaign level, loader and
 * player. A typical test builds a Silos-then-Diver run, generates part of it, rides in through the
 * To_Diver trigger and lets frames run; give-up timeouts are checked by capturing console output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
    public class DiverTests : IDisposable
    {
        readonly CL_Initializer initializer;
        /// <summary>
        /// The campaign level holding the original diver and the soundtrack; it is destroyed by
        /// name-independent reference in Dispose.
        /// </summary>
        readonly M_Level campaign;
        readonly ENT_Player player;
        /// <summary>
        /// Levels that existed before this test, so Dispose removes only the ones the test made.
        /// </summary>
        readonly M_Level[] existing;
        /// <summary>
        /// Set by BuildRun; it stays null when a test builds no run, which Dispose checks before
        /// destroying it.
        /// </summary>
        WorldLoader loader;

        public DiverTests()
        {
            _ = Host.Plugin;
            // The record is taken before any content is added below, so it holds only what earlier
            // tests left.
            existing = Object.FindObjectsOfType<M_Level>(true);
            Static("added").SetValue(null, false);
            Static("registeredRegionDatabase").SetValue(null, null);
            ((IDictionary)Static("objectCache").GetValue(null)).Clear();
            ((HashSet<M_Level>)Static("pendingDiverSummons").GetValue(null)).Clear();
            EndlessConfiguration.EndlessMode = null;
            Settings.SettingStrings.Clear();
            Settings.SettingCounts.Clear();
            Settings.SettingFloats.Clear();
            Host.UnloadContent();
            Placeholders.AddAssetManager();
            initializer = Placeholders.AddEndlessContent();
            campaign = Placeholders.AddDiverContent();
            player = Placeholders.Player();
        }

        /// <summary>The scene levels the test made (rooms, generated levels, the diver level) go, with the campaign level (the next test's
        /// is found by name), the loader and the player.</summary>
        public void Dispose()
        {
            // Except(existing) keeps earlier levels alive, and DestroyImmediate removes them at
            // once rather than at the end of the frame, so the next test's constructor does not
            // find them.
            foreach (M_Level level in Object.FindObjectsOfType<M_Level>(true).Except(existing)) Object.DestroyImmediate(level.gameObject);
            Object.DestroyImmediate(campaign.gameObject);
            // Only tests that built a run have a loader to destroy.
            if (loader != null) Object.DestroyImmediate(loader.gameObject);
            Object.DestroyImmediate(player.gameObject);
        }

        /// <summary>
        /// Same lookup as in the other endless tests: a private static of EndlessConfiguration by
        /// name, null if there is none.
        /// </summary>
        static FieldInfo Static(string name) => typeof(EndlessConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The game starts up and builds the world for the custom gamemode from these slots; the run's regions.</summary>
        List<M_Region> BuildRun(params (int slot, string contents)[] slots)
        {
            // Every slot gets one loop, and the returned loader is kept for level lookups and for
            // Dispose.
            loader = Host.BuildRun(initializer, slots.Select(s => (s.slot, s.contents, 1)).ToArray());
            return EndlessConfiguration.EndlessMode.regions;
        }

        /// <summary>A Silos slot then a Diver slot, generated up to the given region count of the run.</summary>
        List<M_Level> GenerateSilosToDiver(int regions = 4)
        {
            // With the default of 4, the generated regions are the Silos copy, the Silos-to-Diver
            // transition, the diver region and the transition after it. 2 stops before the diver
            // level, and 3 stops before the From_Anywhere room of that last transition.
            List<M_Region> run = BuildRun((0, "Silos"), (1, "Diver"));
            Placeholders.GenerateRun(loader, run.Take(regions).ToArray());
            // One frame runs before the tracker is read, so the generated levels are in place.
            Engine.Step();
            return loader.currentBranch.levelTracker.Select(l => l.GetLevel()).ToList();
        }

        /// <summary>
        /// First throws if no level has that name, which fails the test at once.
        /// </summary>
        static M_Level Named(List<M_Level> levels, string levelName) => levels.First(l => l.levelName == levelName);

        /// <summary>The player reaches the To_Diver room and walks into the trigger at its exit; frames run.</summary>
        DEN_HadalDiver RideIn(M_Level toDiver, float seconds = 6f)
        {
            // The room is activated and entered before the trigger fires, as when the player
            // reaches it. The diver is then searched for among inactive children as well, since it
            // can still be hidden.
            toDiver.OnLevelActivate();
            toDiver.OnEnter();
            Engine.TriggerEnter(toDiver.transform.Find("Trigger").GetComponent<BoxCollider>(), player.GetComponent<CharacterController>());
            // Frames run in 0.1-second steps for the given seconds, 6 by default, so the ride has
            // time to start.
            Engine.Run(seconds, 0.1f);
            return toDiver.GetComponentInChildren<DEN_HadalDiver>(true);
        }

        /// <summary>
        /// Console.Out is swapped for a StringWriter only while play runs and put back in finally,
        /// so a failure inside play does not leave later output going into the capture.
        /// </summary>
        static string Output(Action play)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { play(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void TheToDiverRoomGetsASummonRigWhoseTimerShowsTheDiver()
        {
            M_Level toDiver = Named(GenerateSilosToDiver(), "To_Diver");
            // A death floor is made before activation so the test can see that activating To_Diver
            // stops the mass; it is destroyed straight after that check.
            DEN_DeathFloor mass = new GameObject("Death Floor").AddComponent<DEN_DeathFloor>();

            toDiver.OnLevelActivate();
            bool massMoves = mass.IsActiveAndMoving();
            Object.DestroyImmediate(mass.gameObject);

            DiverSummonRig rig = toDiver.GetComponentInChildren<DiverSummonRig>(true);
            Assert.Equal(("HadalDiverRig", true), (rig.name, rig.gameObject.activeSelf));
            Assert.Equal(toDiver.transform.Find("Lever").position, rig.transform.position);
            Assert.True(rig.GetComponentInChildren<CL_HoldLever>(true).canUse);
            Assert.Same(rig, rig.Diver.GetComponent<EndlessDiverInstance>().Rig);
            // Until summoned, the diver's spawn root and its one trigger zone are off, and the
            // diver has no persistent exit listeners.
            Assert.False(rig.SpawnRoot.activeSelf);
            Assert.False(rig.SpawnRoot.GetComponentsInChildren<UT_TriggerZone>(true).Single().enabled);
            Assert.Equal(0, rig.Diver.exitEvent.GetPersistentEventCount());
            Assert.False(massMoves);

            // Playing the summon timer and running just over 3 seconds is what turns the spawn
            // root on and shows the diver.
            rig.SummonTimer.Play(true);
            Engine.Run(3.1f);

            Assert.True(rig.SpawnRoot.activeSelf);
        }

        [Fact]
        public void ADiverSlotGivesAHiddenDiverLevelAsLongAsTheDiver()
        {
            // With the diver multiplier at 2 the level is 100 long and the region height matches.
            // The local bounds are centred at half that height, 50, and are 16 wide. The diver's
            // segment groups come out as lengths 1, 8 and 1.
            Settings.SettingFloats["diver_length_mult"] = 2f;

            M_Region region = BuildRun((0, "Diver")).First(r => r.name == "Region_Shortcut_HadalDiver_slot_0_RuntimeCopy");

            M_Level level = region.GetLevels(null).Single().GetLevel();
            // The diver level is inactive in a built run and becomes visible only once the ride
            // starts.
            Assert.Equal(("CustomEndless_HadalDiver", false), (level.levelName, level.gameObject.activeSelf));
            Assert.Equal((100f, 100f), (level.GetLength(), region.regionHeight));
            Assert.Equal(new Bounds(new Vector3(0f, 50f, 0f), new Vector3(16f, 100f, 16f)), level.GetLocalBounds());
            Assert.Equal(new[] { 1, 8, 1 }, level.GetComponent<EndlessDiverLevel>().Diver.segmentGroups.Select(g => g.length));
        }

        [Fact]
        public void ASlotsOwnLengthMultiplierSetsItsDiverWhichIsAtLeast40Long()
        {
            // A slot's own multiplier takes effect for that slot: 1.5 gives slot 0 a height of 80.
            // Slot 1's 0 is raised to the minimum of 40.
            Settings.SettingFloats["slot_0_length_mult"] = 1.5f;
            Settings.SettingFloats["slot_1_length_mult"] = 0f;

            List<M_Region> run = BuildRun((0, "Diver"), (1, "Diver"));

            float Length(int slot) => run.First(r => r.name == $"Region_Shortcut_HadalDiver_slot_{slot}_RuntimeCopy").regionHeight;
            Assert.Equal((80f, 40f), (Length(0), Length(1)));
        }

        [Fact]
        public void RidingInPutsThePlayerInTheCurrentDiverLevelWithItsMusic()
        {
            List<M_Level> levels = GenerateSilosToDiver();
            M_Level diverLevel = Named(levels, "CustomEndless_HadalDiver");

            // After the ride-in, the diver must be this run's own diver. The loader's current
            // level is the diver level, and the player is placed at the diver's single locator.
            DEN_HadalDiver diver = RideIn(Named(levels, "To_Diver"));

            Assert.True(diver.gameObject.activeInHierarchy);
            Assert.Same(diver, diverLevel.GetComponent<EndlessDiverLevel>().Diver);
            Assert.Same(diverLevel, loader.GetCurrentLevel().GetLevel());
            Assert.True(diverLevel.GetComponent<EndlessDiverLevel>().Entered);
            Assert.True(diver.GetComponent<UT_ChamberLoader>().inChamber);
            Assert.Equal(diver.GetComponentsInChildren<UT_Locator>().Single().transform.position, player.transform.position);
            // The soundtrack controller sits on the campaign level, and riding in switches it to
            // Diver Song.
            Assert.Equal("Diver Song", campaign.GetComponentInChildren<UT_SoundtrackController>(true).playing.name);
        }

        [Fact]
        public void ATriggerAwayFromTheExitOrNotEnteredByThePlayerStartsNoRide()
        {
            List<M_Level> levels = GenerateSilosToDiver();
            M_Level toDiver = Named(levels, "To_Diver");
            BoxCollider trigger = toDiver.transform.Find("Trigger").GetComponent<BoxCollider>();
            toDiver.OnLevelActivate();

            // Two entries that must not start a ride: a collider that is not the player, and the
            // player after the trigger has been moved 13 units down, away from the room's exit.
            Engine.TriggerEnter(trigger, new GameObject("Prop").AddComponent<BoxCollider>());
            trigger.transform.position += new Vector3(0f, -13f, 0f);
            Engine.TriggerEnter(trigger, player.GetComponent<CharacterController>());
            Engine.Run(6f);

            Assert.NotSame(Named(levels, "CustomEndless_HadalDiver"), loader.GetCurrentLevel().GetLevel());
            // No summon may be left pending after either entry.
            Assert.Empty((HashSet<M_Level>)Static("pendingDiverSummons").GetValue(null));
        }

        [Fact]
        public void WithNoDiverLevelAfterTheEntranceTheRideGivesUpAfter30Seconds()
        {
            M_Level toDiver = Named(GenerateSilosToDiver(regions: 2), "To_Diver");

            // The ride runs 29 seconds without the give-up message. Another 1.5 seconds in
            // half-second steps passes 30, and only then is the message printed.
            string output = Output(() => RideIn(toDiver, 29f));
            string later = Output(() => Engine.Run(1.5f, 0.5f));

            Assert.DoesNotContain("did not generate", output);
            Assert.Contains("Custom Endless Hadal Diver did not generate after its entrance", later);
        }

        [Fact]
        public void GettingOffStopsTheDiverAndPutsThePlayerInTheNextFromAnywhere()
        {
            List<M_Level> levels = GenerateSilosToDiver();
            M_Level fromAnywhere = Named(levels, "From_Anywhere");
            // The From_Anywhere room is tilted, so the test can show that the player comes out
            // upright with only its 90° yaw.
            fromAnywhere.transform.rotation = Quaternion.Euler(20f, 90f, 10f);
            DEN_HadalDiver diver = RideIn(Named(levels, "To_Diver"));
            UT_PlayerForceMover pull = diver.GetComponentInChildren<UT_PlayerForceMover>();
            pull.active = true;

            // Getting off turns the pull off and zeroes every FX zone. It also leaves the chamber
            // and makes From_Anywhere current, with the player at its spawn.
            diver.ExitDiver();

            Assert.False(pull.active);
            Assert.All(diver.GetComponentsInChildren<FX_Zone>(), zone => Assert.Equal(0f, zone.amount));
            Assert.False(diver.GetComponent<UT_ChamberLoader>().inChamber);
            Assert.Equal(fromAnywhere.GetSpawnPosition(), player.transform.position);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), player.transform.rotation) < 0.01f, $"rotation {player.transform.eulerAngles}");
            Assert.Same(fromAnywhere, loader.GetCurrentLevel().GetLevel());
            // The diver is destroyed only after a frame, so it is checked after Engine.Step;
            // Unity's overloaded == reports a destroyed object as null.
            Engine.Step();
            Assert.True(diver == null);
        }

        /// <summary>
        /// Each case uses one of the game's own exit paths. For the pull cases, 1.4 seconds in the
        /// player is not yet in From_Anywhere, and after 0.2 seconds more they are; the controller
        /// exit takes effect at once.
        /// </summary>
        [Theory]
        [InlineData("controller exit", 0f)]
        [InlineData("pull mover on", 1.5f)]
        [InlineData("pull trigger entered", 1.5f)]
        public void EachOfTheGamesExitCallsLeavesAnEndlessDiver(string call, float pull)
        {
            List<M_Level> levels = GenerateSilosToDiver();
            DEN_HadalDiver diver = RideIn(Named(levels, "To_Diver"));
            UT_PlayerForceMover mover = diver.GetComponentInChildren<UT_PlayerForceMover>();

            if (call == "controller exit") mover.GetComponent<UT_HadalDiverController>().ExitDiver();
            else if (call == "pull mover on") mover.SetActive(true);
            else Engine.TriggerEnter(mover.GetComponent<BoxCollider>(), player.GetComponent<CharacterController>());
            if (pull > 0f)
            {
                Engine.Run(pull - 0.1f);
                Assert.NotSame(Named(levels, "From_Anywhere"), loader.GetCurrentLevel().GetLevel());
                Engine.Run(0.2f);
            }

            Assert.Same(Named(levels, "From_Anywhere"), loader.GetCurrentLevel().GetLevel());
        }

        [Fact]
        public void TheGameNeitherDestroysNorBlocksBoardingOfAnEndlessDiverOnly()
        {
            DEN_HadalDiver endless = RideIn(Named(GenerateSilosToDiver(), "To_Diver"));
            DEN_HadalDiver plain = Object.Instantiate(campaign.GetComponentInChildren<DEN_HadalDiver>(true));

            // The endless diver and a plain copy of the campaign diver are given the same three
            // events and the same destroy call.
            UT_EventController[] events = { endless.GetComponent<UT_EventController>(), plain.GetComponent<UT_EventController>() };

            foreach (UT_EventController diver in events)
            {
                foreach (string e in new[] { "noboard", "removepulltrigger", "dive" }) diver.PlayEvent(e);
                diver.GetComponent<DEN_HadalDiver>().DestroyDiver();
            }
            Engine.Step();

            // The endless diver plays only dive and survives the destroy call. The plain copy
            // plays all three events and is gone after the frame.
            Assert.Equal(new[] { "dive" }, events[0].played);
            Assert.Equal(new[] { "noboard", "removepulltrigger", "dive" }, events[1].played);
            Assert.True(endless != null && plain == null);
        }

        [Fact]
        public void WithNoFromAnywhereAfterTheDiverTheExitGivesUpAfter30SecondsAndCanBeTriedAgain()
        {
            // With 3 regions the diver level exists but no From_Anywhere follows it, so getting
            // off has nowhere to go.
            DEN_HadalDiver diver = RideIn(Named(GenerateSilosToDiver(regions: 3), "To_Diver"));
            EndlessDiverInstance marker = diver.GetComponent<EndlessDiverInstance>();

            diver.ExitDiver();
            // 31 seconds in half-second steps passes the 30-second limit. The exit then reports
            // that it did not generate and clears Exiting so it can be tried again, while the
            // diver stays.
            string output = Output(() => Engine.Run(31f, 0.5f));

            Assert.Contains("Custom Endless Hadal Diver exit did not generate", output);
            Assert.False(marker.Exiting);
            Assert.True(diver != null);
        }

        [Fact]
        public void WhileRidingTheClosestLevelIsTheDiverOnlyOnceEntered()
        {
            List<M_Level> levels = GenerateSilosToDiver();
            M_Level diverLevel = Named(levels, "CustomEndless_HadalDiver");
            // A point 30 up inside the diver level, found before the ride starts.
            Vector3 inside = diverLevel.transform.TransformPoint(new Vector3(0f, 30f, 0f));

            M_Level before = WorldLoader.GetClosestLevelToPosition(inside).GetLevel();
            RideIn(Named(levels, "To_Diver"));

            // Before the ride, that point resolves to the To_Diver room; after entering, it
            // resolves to the diver level, so the hidden level counts only once entered.
            Assert.Equal(("To_Diver", diverLevel), (before.levelName, WorldLoader.GetClosestLevelToPosition(inside).GetLevel()));
        }
    }
}
