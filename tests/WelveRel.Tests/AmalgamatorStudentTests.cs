/*
 * Drives the Student character of the Amalgamator end to end through the gamemode screen, the perk
 * page and a crafter held in hand. It checks the starting kit, the perk databases, perk drafts,
 * grip rewards and the recipe blacklist. Both classes derive from AmalgamatorWorld and use its
 * mode, player, inventory and helpers. Most tests begin with StartAsStudent, and Craft and
 * Rewarded share the player's hands: Rewarded drains both grips, crafts, then checks whether both
 * came back to full. The second class keeps one Meditative Student with a nugget in the left hand
 * to test how the open crafter claims that hand.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using WelveRelTrue;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class AmalgamatorStudentTests : AmalgamatorWorld
    {
        /// <summary>
        /// Reads the private static StudentRecipeBlacklist of AwakenedAmalgamator anew on every
        /// use, so each assert sees the live list; the tests below expect it to empty on a fresh
        /// start and to hold no more than three recipes.
        /// </summary>
        static List<string> Blacklist => (List<string>)Static(typeof(AwakenedAmalgamator), "StudentRecipeBlacklist").GetValue(null);

        /// <summary>
        /// Searches both registered Student pools for one id; Single throws if the id is missing or
        /// present in both, so a wrong id fails the test at once.
        /// </summary>
        static Perk Registered(string id) =>
            PerkRegistry.Get("student_normal").Concat(PerkRegistry.Get("student_experimental")).Single(perk => perk.id == id);

        /// <summary>
        /// Indexes the perks of the base asset database, so the same indices always give the same
        /// perk assets and a draft can be compared against a fresh call.
        /// </summary>
        static List<Perk> Climber(params int[] numbers) =>
            numbers.Select(n => CL_AssetManager.GetBaseAssetDatabase().perkAssets[n]).ToList();

        /// <summary>The player picks the Student on the gamemode screen and starts a run.</summary>
        void StartAsStudent()
        {
            UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
            panel.Initialize(mode);
            // The setting is switched on through the panel's own toggle row, so the UI path that
            // stores the choice is exercised; Initialize and StartFreshGamemode must follow
            // because the run reads the setting when it starts, as the second test shows by saving
            // it off.
            panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>().Single(row => row.gamemodeSetting.id == "Student").toggle.isOn = true;
            mode.Initialize();
            mode.StartFreshGamemode();
        }

        /// <summary>The player holds these items and the pestle up to the crafter until it crafts, then lets go.</summary>
        void Craft(HandItem_Crafter crafter, params string[] ids)
        {
            // The pestle is always picked up last, after the given ingredients; Append yields a
            // new sequence and leaves ids as passed.
            foreach (string id in ids.Append(Pestle)) crafter.PickUp(Spawn(id));
            // 1.1 seconds outruns the Amalgamator's one-second craft timer, so the craft completes
            // before StopUse releases what is held.
            Engine.Run(1.1f);
            crafter.StopUse();
        }

        /// <summary>Both hands are tired; crafting gives the Student a full grip back.</summary>
        bool Rewarded(HandItem_Crafter crafter, params string[] ids)
        {
            // Grip is first set below full on both hands, so a return to exactly 1 can only come
            // from the crafting reward.
            foreach (ENT_Player.Hand hand in player.hands) hand.gripStrength = 0.2f;
            Craft(crafter, ids);
            return player.hands.All(hand => hand.gripStrength == 1f);
        }

        [Fact]
        public void AStudentRunStartsWithTheStudentPerkAndKitInPlaceOfTheHammer()
        {
            Item hammer = CL_AssetManager.GetItemObjectPrefab("Item_Hammer").itemData.GetClone();
            // The hammer is put in the inventory before the run starts so the test can check that
            // the Student start destroys it.
            inventory.AddItemToInventoryCenter(hammer);

            StartAsStudent();

            Assert.NotNull(player.GetPerk("student_amalgamator_perk"));
            Assert.Equal(-0.7f, player.curBuffs.GetBuff("addClimb"));
            Assert.True(hammer.hasBeenDestroyed);
            // The bag must hold exactly the Amalgamator, the pestle and a note, in this order.
            Assert.Equal(new[] { Amalgamator, Pestle, "Item_Note_01" }, inventory.bagItems.Select(item => item.prefabName));
            // Index 2 is the note, given the order just asserted; it must carry the
            // AwakenedStudentNote marker and a single random-text data module with at least one
            // string.
            Item note = inventory.bagItems[2];
            Assert.Contains("AwakenedStudentNote=1", note.data);
            Assert.NotEmpty(Assert.IsType<Item_Data_Text_Random>(Assert.Single(note.dataModules)).strings);
        }

        [Fact]
        public void ASecondStartGivesNothingTwiceAndWithoutTheSettingNothingChanges()
        {
            StartAsStudent();
            // A second start on the same Student run must not add a second kit, so the bag still
            // holds three items.
            mode.StartFreshGamemode();
            Assert.Equal(3, inventory.bagItems.Count);

            Item hammer = CL_AssetManager.GetItemObjectPrefab("Item_Hammer").itemData.GetClone();
            // Clearing the bag by hand removes the Student kit, so the final assert sees only what
            // the non-Student start left behind.
            inventory.bagItems.Clear();
            inventory.AddItemToInventoryCenter(hammer);
            // The setting is written straight to the save data under the gamemode's name, the same
            // store the toggle row writes to.
            StatManager.saveData.SetSetting(mode.gamemodeName, "Student", false);
            mode.StartFreshGamemode();

            Assert.Equal(new[] { hammer }, inventory.bagItems);
        }

        [Fact]
        public void TheStudentPerksAreRegisteredInTheirOwnPerkDatabases()
        {
            mode.Initialize();

            // The asset manager's private databases dictionary is read by key to check that each
            // Student pool has its own database: one Special base perk, six Standard perks tagged
            // standard, and four Experimental Buff perks tagged unstable and experimental.
            var databases = (Dictionary<string, WKAssetDatabase>)Static(typeof(CL_AssetManager), "databases").GetValue(null);
            Perk student = Assert.Single(databases["student_perks_base"].perkAssets);
            Assert.Equal(("student_amalgamator_perk", Perk.PerkPool.Special), (student.id, student.spawnPool));
            Assert.Contains("student", student.tags);
            Assert.Equal(6, databases["student_perks_normal"].perkAssets.Count(p => p.spawnPool == Perk.PerkPool.Standard && p.tags.Contains("standard")));
            Assert.Equal(4, databases["student_perks_experimental"].perkAssets.Count(p => p.spawnPool == Perk.PerkPool.Experimental
                && p.perkType == Perk.PerkType.Buff && p.tags.Contains("unstable") && p.tags.Contains("experimental")));
        }

        [Fact]
        public void WithoutAnAssetManagerThePerksAreRegisteredOnALaterInitialize()
        {
            // With the asset manager destroyed, the first Initialize registers no Student perks; a
            // later Initialize with a new asset manager must still register all six, so the failed
            // call must not mark registration as done.
            Object.DestroyImmediate(CL_AssetManager.GetAssetManager().gameObject);
            mode.Initialize();
            Assert.Empty(PerkRegistry.Get("student_normal"));

            Placeholders.AddAssetManager();
            mode.Initialize();

            Assert.Equal(6, PerkRegistry.Get("student_normal").Count);
        }

        [Fact]
        public void AStudentIsOfferedOnlyStudentPerks()
        {
            StartAsStudent();
            var page = new GameObject("Perks").AddComponent<App_PerkPage>();
            Perk precise = Registered(StudentPerks.Precise);
            List<Perk> offered = Climber(0, 1);
            offered.Add(precise);

            // GetRandomPerk filters the list passed in place: two Climber perks go in with
            // Precise, and only Precise is left in the list and returned.
            Assert.Same(precise, page.GetRandomPerk(offered));
            Assert.Equal(new[] { precise }, offered);
        }

        [Fact]
        public void AnEnviousStudentIsOfferedOnlyClimberPerksOfThePage()
        {
            StartAsStudent();
            player.AddPerk(Registered(StudentPerks.Envious), 1, true);
            var page = new GameObject("Perks").AddComponent<App_PerkPage>();
            List<Perk> offered = Climber(0, 3);
            offered.Add(Registered(StudentPerks.Precise));

            // Envious turns the filter around: Precise and Climber(3) are removed, and Climber(0)
            // alone stays.
            page.GetRandomPerk(offered);

            Assert.Equal(Climber(0), offered);
        }

        [Fact]
        public void AnEmptiedDraftIsRefilledFromTheStudentPerksOfThePage()
        {
            StartAsStudent();
            player.AddPerk(Registered(StudentPerks.Studious), 1, true);
            var page = new GameObject("Perks").AddComponent<App_PerkPage>();
            // With the page set to Experimental, the single Climber perk is removed and the
            // emptied list is refilled from Student perks, with the expected ids coming in this
            // exact order.
            page.perkPageType = App_PerkPage.PerkPageType.Experimental;
            List<Perk> offered = Climber(3);

            page.GetRandomPerk(offered);

            Assert.Equal(new[] { StudentPerks.Envious, StudentPerks.Curious, StudentPerks.Meditative }, offered.Select(perk => perk.id));
        }

        [Fact]
        public void APlayerWhoIsNoStudentIsOfferedTheDraftAsItIs()
        {
            // Only Initialize is called, so the Student setting stays off and the draft passes
            // through untouched.
            mode.Initialize();
            var page = new GameObject("Perks").AddComponent<App_PerkPage>();
            List<Perk> offered = Climber(0, 3);

            page.GetRandomPerk(offered);

            Assert.Equal(Climber(0, 3), offered);
        }

        [Fact]
        public void ObservationGivesThreeStandardClimberPerks()
        {
            mode.Initialize();

            // Adding Observation grants Climber perks 0, 1 and 2 at once, but not Climber perk 3.
            player.AddPerk(Registered(StudentPerks.Observation), 1, true);

            Assert.All(Climber(0, 1, 2), perk => Assert.NotNull(player.GetPerk(perk.id)));
            Assert.Null(player.GetPerk(Climber(3)[0].id));
        }

        [Fact]
        public void MeditativeNatureLowersGravityWhileTheAmalgamatorIsOpen()
        {
            mode.Initialize();
            player.AddPerk(Registered(StudentPerks.Meditative), 1, true);
            // Holding a Power reagent keeps the crafter open; one step applies -0.37 addGravity,
            // and one step after StopUse the buff is back to 0.
            HandItem_Crafter crafter = Hold(Amalgamator, Spawn(Power));

            Engine.Step();
            Assert.Equal(-0.37f, player.curBuffs.GetBuff("addGravity"));
            crafter.StopUse();
            Engine.Step();

            Assert.Equal(0f, player.curBuffs.GetBuff("addGravity"));
        }

        [Fact]
        public void AStudentCraftRestoresTheGripAndBlacklistsTheRecipe()
        {
            StartAsStudent();
            HandItem_Crafter crafter = Hold(Amalgamator);

            Assert.True(Rewarded(crafter, Power, Power));

            // The blacklist is static and outlives the run, so StartFreshGamemode must clear it,
            // or the next run would start with recipes already spent.
            Assert.Single(Blacklist);
            mode.StartFreshGamemode();
            Assert.Empty(Blacklist);
        }

        [Fact]
        public void ABlacklistedRecipeGivesNoRewardUntilThreeOthersRotateItOut()
        {
            StartAsStudent();
            HandItem_Crafter crafter = Hold(Amalgamator);
            Craft(crafter, Power, Power);
            List<string> first = Blacklist.ToList();

            // Crafting the same two Power reagents again gives no reward while their recipe sits
            // on the blacklist.
            Assert.False(Rewarded(crafter, Power, Power));
            Craft(crafter, "Item_Rebar", "Item_Rebar");
            Craft(crafter, "Item_RebarRope");
            Craft(crafter, "Item_Injector");

            // Three other recipes fill the list to three and rotate the Power recipe out, so it
            // rewards once more.
            Assert.Equal(3, Blacklist.Count);
            Assert.DoesNotContain(first[0], Blacklist);
            Assert.True(Rewarded(crafter, Power, Power));
        }

        [Fact]
        public void ObsessiveRepetitionKeepsTheNewestRecipeRewarding()
        {
            StartAsStudent();
            player.AddPerk(Registered(StudentPerks.Repetition), 1, true);
            HandItem_Crafter crafter = Hold(Amalgamator);
            Craft(crafter, Power, Power);
            Craft(crafter, "Item_Rebar", "Item_Rebar");

            // With Obsessive Repetition, the newest recipe, rebar with rebar, still rewards while
            // the older Power recipe does not.
            Assert.False(Rewarded(crafter, Power, Power));
            Assert.True(Rewarded(crafter, "Item_Rebar", "Item_Rebar"));
        }

        [Fact]
        public void AStudiousStudentCraftsInThreeSecondsAndIsNeverBlacklisted()
        {
            StartAsStudent();
            player.AddPerk(Registered(StudentPerks.Studious), 1, true);
            foreach (ENT_Player.Hand hand in player.hands) hand.gripStrength = 0.2f;
            Item_Object first = Spawn(Power);
            Hold(Amalgamator, first, Spawn(Power), Spawn(Pestle));

            Engine.Run(2.9f);
            // Unity's overloaded == reports a destroyed object as null: the first reagent still
            // exists at 2.9 seconds and is consumed by 3.1, so Studious stretches the craft to
            // three seconds.
            Assert.True(first != null);
            Engine.Run(0.2f);

            Assert.True(first == null);
            Assert.Equal(1f, player.hands[0].gripStrength);
            Assert.Empty(Blacklist);
        }
    }

    /// <summary>
    /// xUnit constructs this class anew for each test, so every test starts with a fresh Meditative
    /// Student, the nugget in the left hand and the crafter open in the right.
    /// </summary>
    public class AmalgamatorMeditativeHandsTests : AmalgamatorWorld
    {
        /// <summary>
        /// The nugget that the left hand held before the crafter claimed it; the tests follow it
        /// from the hand to the world and back.
        /// </summary>
        readonly Item held;
        readonly HandItem_Crafter crafter;

        /// <summary>A Student with Meditative Nature holds a nugget in the left hand and opens the Amalgamator in the right.</summary>
        public AmalgamatorMeditativeHandsTests()
        {
            mode.Initialize();
            player.AddPerk(PerkRegistry.Get("student_experimental").Single(p => p.id == StudentPerks.Meditative), 1, true);
            held = CL_AssetManager.GetItemObjectPrefab("Item_Trinket_Nugget").itemData.GetClone();
            inventory.AddItemToHand(held, player.hands[0]);
            crafter = Hold(Amalgamator, Spawn(Power));
        }

        /// <summary>
        /// Includes inactive children because the tests check this pose sprite both shown and
        /// hidden.
        /// </summary>
        SpriteRenderer Pose => crafter.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "Hand_BackgroundPose");

        [Fact]
        public void WhileTheAmalgamatorIsOpenBothHandsHoldIt()
        {
            ENT_Player.Hand left = player.hands[0];
            // The left hand model is shrunk beforehand so the test can see the open crafter reset
            // it to full scale and then restore the old scale on release.
            left.handModel.localScale = new Vector3(0.5f, 0.5f, 0.5f);

            // After 0.7 seconds the left hand is locked and empty, its nugget is dropped into the
            // world as an active object, and the background pose is shown.
            Engine.Run(0.7f);

            Assert.True(left.IsLocked());
            Assert.Null(left.inventoryHand.currentItem);
            Assert.True(held.GetDropObject(false).gameObject.activeInHierarchy);
            Assert.True(Pose.gameObject.activeSelf);
            Assert.Equal(Vector3.one, left.handModel.localScale);
            crafter.StopUse();
            Engine.Step();

            Assert.False(left.IsLocked());
            Assert.False(Pose.gameObject.activeSelf);
            Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), left.handModel.localScale);
        }

        [Fact]
        public void AnItemForTheClaimedHandGoesToTheBag()
        {
            // One step lets the crafter claim the left hand before the rebar is offered to that
            // hand, which then sends it to the bag.
            Engine.Step();
            Item other = CL_AssetManager.GetItemObjectPrefab("Item_Rebar").itemData.GetClone();

            inventory.AddItemToHand(other, player.hands[0]);

            Assert.Null(player.hands[0].inventoryHand.currentItem);
            Assert.Contains(other, inventory.bagItems);
        }

        [Fact]
        public void TheDroppedItemReturnsToTheHandIfItWasPutInTheBag()
        {
            Engine.Step();
            // Moving the dropped nugget into the bag must not keep it there: on release it returns
            // to the left hand and leaves the bag.
            inventory.AddItemToInventoryCenter(held);

            crafter.StopUse();
            Engine.Step();

            Assert.Same(held, player.hands[0].inventoryHand.currentItem);
            Assert.DoesNotContain(held, inventory.bagItems);
        }
    }
}
