/*
 * Checks that the custom endless gamemode is added at start-up, gets its own play-pane button, and
 * turns menu slots into a run of region copies. The constructor resets EndlessConfiguration's
 * private statics and the CustomUIManager setting dictionaries through reflection, then builds
 * fresh asset and endless content. That way each test starts with no gamemode, no cached objects
 * and no settings left by an earlier one. Most tests then set a few settings and call BuildRun
 * with (slot, contents, loops) tuples. They then check the names, order and links of the regions
 * in EndlessMode.regions, where each slot becomes copies of its region followed by a transition
 * into the next slot's contents.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Xunit;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

namespace WelveRel.Tests
{
    public class CustomEndlessTests
    {
        /// <summary>
        /// Activating this initializer's game object starts the game up; tests either activate it
        /// themselves or hand it to Host.BuildRun.
        /// </summary>
        readonly CL_Initializer initializer;

        public CustomEndlessTests()
        {
            // Host.Plugin is read before anything is reset, so whatever reading it sets up is in
            // place before the statics below are cleared.
            _ = Host.Plugin;
            Host.UnloadContent();
            // The "added" flag, the registered region database, the object cache and EndlessMode
            // are all cleared, so start-up finds nothing from an earlier test and builds the
            // gamemode again.
            Static("added").SetValue(null, false);
            Static("registeredRegionDatabase").SetValue(null, null);
            ((Dictionary<string, Object>)Static("objectCache").GetValue(null)).Clear();
            EndlessConfiguration.EndlessMode = null;
            // All four setting dictionaries are emptied, so any setting a test does not set stays
            // at its default.
            Settings.SettingStrings.Clear();
            Settings.SettingCounts.Clear();
            Settings.SettingFloats.Clear();
            Settings.SettingToggles.Clear();
            Placeholders.AddAssetManager();
            initializer = Placeholders.AddEndlessContent();
        }

        /// <summary>
        /// Looks up a private static field of EndlessConfiguration by name; a misspelt name gives
        /// null, and the SetValue or GetValue call on it then throws, failing the test in its
        /// constructor.
        /// </summary>
        static FieldInfo Static(string name) => typeof(EndlessConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// An expression-bodied property, so the base database is fetched on each use and reflects
        /// the asset manager made in this test's constructor.
        /// </summary>
        static WKAssetDatabase Database => CL_AssetManager.GetBaseAssetDatabase();

        /// <summary>The game starts up, then builds the world for the custom gamemode; the run's regions by name.</summary>
        List<string> BuildRun(params (int slot, string contents, int loops)[] slots)
        {
            Host.BuildRun(initializer, slots);
            // Names are read in run order, so a region that a slot loops twice appears twice in
            // the returned list.
            return EndlessConfiguration.EndlessMode.regions.Select(r => r.name).ToList();
        }

        [Fact]
        public void StartUpAddsTheCustomEndlessGamemode()
        {
            // Only the initializer is activated here and no slots are given, so the mode exists
            // but its region list is still empty.
            initializer.gameObject.SetActive(true);

            M_Gamemode mode = EndlessConfiguration.EndlessMode;
            // The custom mode borrows the Silos endless mode's win screen, so the same object must
            // be found on both, with its tip text set for the custom mode.
            M_Gamemode endless = Database.gamemodeAssets.Single(g => g.name == "GM_Endless_Silos");
            Assert.Equal(("GM_Custom_Endless", "Custom Endless"), (mode.name, mode.gamemodeName));
            Assert.Contains(mode, Database.gamemodeAssets);
            Assert.Empty(mode.regions);
            Assert.Same(endless.winScreen, mode.winScreen);
            Assert.Equal("YOU BEAT YOUR ARBITRARY SELF-IMPOSED GOAL", mode.winScreen.tipText.text);
            Assert.NotNull(mode.capsuleArt);
        }

        [Fact]
        public void ThePlayPaneGetsACustomEndlessButton()
        {
            initializer.gameObject.SetActive(true);
            UI_PlayPane pane = Placeholders.AddPlayPane();

            Engine.Step();

            // Single fails if the pane has no button with this object name or more than one.
            UI_Gamemode_Button button = pane.GetComponentsInChildren<UI_Gamemode_Button>().Single(b => b.name == "Mode Selection Button - Custom Endless");
            Assert.Same(EndlessConfiguration.EndlessMode, button.gamemode);
            Assert.Equal("Custom Endless", button.title);
            // Sibling index 1 puts the button second among the pane's buttons, and its only child
            // is the Title object.
            Assert.Equal(1, button.transform.GetSiblingIndex());
            Assert.Equal(new[] { "Title" }, button.transform.Cast<Transform>().Select(t => t.name));
        }

        [Fact]
        public void MenuValuesReachTheRunWhenTheSettingsClose()
        {
            UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
            // Initialize is given a gamemode titled Custom Endless, so the panel shows the custom
            // settings; the slot values are then set through the menu's settings manager.
            panel.Initialize(Placeholders.AddGamemode("Custom Endless"));
            UISettingsManager.instance.SetString("slot_0_contents", "Pipeworks");
            UISettingsManager.instance.SetInt("slot_0_loops", 1);

            // Hiding the setting root is what closes the settings; the values then appear as
            // states of CustomUIManager.
            panel.settingRoot.gameObject.SetActive(false);

            Assert.Equal(("Pipeworks", 1), (Settings.GetStringState("slot_0_contents"), Settings.GetCountState("slot_0_loops")));
            // BuildRun is called with no slots, so the run comes only from those stored states:
            // one Pipeworks slot looped once, closed by a transition from Pipeworks back to
            // Pipeworks.
            Assert.Equal(new[] { "Region_Pipeworks_Endless_slot_0_RuntimeCopy", "CustomTransition_Pipeworks_To_Pipeworks" }, BuildRun());
        }

        [Fact]
        public void SlotsBecomeRegionCopiesWithTransitionsInARing()
        {
            // Slot 0 (Silos, 1 loop) gives one Silos copy and then the Silos-to-Pipeworks
            // transition. Slot 1 (Pipeworks, 2 loops) gives the same Pipeworks copy twice and then
            // the transition back to Silos, five regions in all.
            List<string> run = BuildRun((0, "Silos", 1), (1, "Pipeworks", 2));

            Assert.Equal(new[]
            {
                "Region_Silos_Endless_slot_0_RuntimeCopy", "CustomTransition_Silos_To_Pipeworks",
                "Region_Pipeworks_Endless_slot_1_RuntimeCopy", "Region_Pipeworks_Endless_slot_1_RuntimeCopy", "CustomTransition_Pipeworks_To_Silos",
            }, run);
            List<M_Region> regions = EndlessConfiguration.EndlessMode.regions;
            // Each region's nextRegion is the next one in the list, and the last wraps to index 0:
            // with five regions, regions[4].nextRegion is regions[0], so the run is a ring.
            Assert.All(regions, r => Assert.Same(regions[(regions.IndexOf(r) + 1) % regions.Count], r.nextRegion));
            // The transition region's first subregion holds two level groups, whose first levels
            // are the From room of the slot before and the To room of the slot after.
            Assert.Equal(new[] { "From_Silos", "To_Pipeworks" },
                regions[1].subregionGroups[0].subregions[0].levelGroups.Select(g => g.levelReferences[0].level.levelName));
        }

        [Fact]
        public void ATwoDigitSlotIsUsedLikeASingleDigitOne()
        {
            // The whole slot number goes into the region name, so slot 12 is named slot_12 and not
            // taken as slot 1.
            Assert.Contains("Region_Pipeworks_Endless_slot_12_RuntimeCopy", BuildRun((0, "Silos", 1), (12, "Pipeworks", 1)));
        }

        [Fact]
        public void ARoomNamedForAnExitStillTakesItsOwnExitMarker()
        {
            // The room is From_Silos while Exit_Shaft is passed as well. The loaded level's
            // entrance and exit are still its own objects named Entrance and Exit.
            M_Level level = CustomLevelLoader.LoadRoom("anywhere", "From_Silos", "Exit_Shaft").level;

            Assert.Equal(("Entrance", "Exit"), (level.levelEntrance.name, level.levelExit.name));
        }

        [Fact]
        public void TheBodyCavityTileLengthRepeatsTheCavityMiddle()
        {
            // The Body Cavity multiplier is keyed by the contents name in lower case, space kept;
            // with 2 the middle group is repeated once more between Start and End.
            Settings.SettingFloats["body cavity_length_mult"] = 2f;

            BuildRun((0, "Body Cavity", 1));

            M_Region cavity = EndlessConfiguration.EndlessMode.regions.First(r => r.name == "Region_Habitation_BodyCavity_slot_0_RuntimeCopy");
            // The group type is the last underscore-separated part of each subregion group's name.
            Assert.Equal(new[] { "Start", "Middle", "Middle", "End" }, cavity.subregionGroups.Select(g => g.name.Split('_').Last()));
        }

        [Fact]
        public void ADisabledSubregionsReplacementLevelIsKeptAsAnInactiveTemplate()
        {
            // The Pipeworks subregion is renamed so that the subregion_Icebox_disabled toggle
            // applies to it. The chimney transition level added next is the one expected in its
            // place.
            Database.subRegionAssets.Single(s => s.name == "Pipeworks_Endless_Subregion").name = "Pipeworks_Icebox";
            Placeholders.Level("MX_Chimney_Transition_Icebox_To_Spire_01", Quaternion.identity, Quaternion.identity);
            Settings.SettingToggles["subregion_Icebox_disabled"] = true;

            BuildRun((0, "Pipeworks", 1));

            List<M_Level> levels = EndlessConfiguration.EndlessMode.regions[0].subregionGroups
                .SelectMany(g => g.subregions).SelectMany(s => s.levelGroups).SelectMany(g => g.levelReferences).Select(h => h.level).ToList();
            // The chimney level is cloned into three level references, and every clone is left
            // inactive, so it is there only as a template and not as a live level.
            Assert.Equal(3, levels.Count(l => l.name == "MX_Chimney_Transition_Icebox_To_Spire_01(Clone)" && !l.gameObject.activeSelf));
        }

        [Fact]
        public void WithNoUsableSlotTheRunIsTheSilosRestRoomLinkedToItself()
        {
            // Slot 0 holds None and slot 1 has zero loops, so neither gives a region. The run
            // falls back to a single Silos rest room, named with slot -1, whose nextRegion is
            // itself.
            List<string> run = BuildRun((0, "None", 1), (1, "Silos", 0));

            Assert.Equal(new[] { "Region_Silos_Saferoom_Endless_slot_-1_RuntimeCopy" }, run);
            M_Region restRoom = EndlessConfiguration.EndlessMode.regions[0];
            Assert.Same(restRoom, restRoom.nextRegion);
        }
    }
}
