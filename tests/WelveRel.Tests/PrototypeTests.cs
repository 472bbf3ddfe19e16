/*
 * Exercises the prototype course that entering a level builds, the wishbone item that places a
 * jump-boost handhold, and the pruning of the base asset database, all against one shared static
 * world. xUnit makes a new instance for every fact, so the constructor resets
 * EndlessConfiguration's private statics by reflection and then rebuilds the asset manager,
 * inventory, player and endless content. Dispose clears the setting toggles and destroys every
 * root object that was not present before this instance's setup. Most facts enter a level through
 * Enter, which seeds the engine's random numbers first, and then inspect the level's children. The
 * wishbone facts advance time with Engine.Run and read the held item from the right hand.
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
    public class PrototypeTests : IDisposable
    {
        readonly ENT_Player player;
        readonly Inventory inventory;
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot holds only the
        /// roots that existed before this fact's setup. Dispose removes everything outside it, and
        /// the first fact checks against it that no course piece was left at the root.
        /// </summary>
        readonly Transform[] existing = Roots();

        /// <summary>The custom endless world is built, so the mod's rooms (among them "Assets") are registered.</summary>
        public PrototypeTests()
        {
            // The value is thrown away, so this line matters only for what getting Host.Plugin
            // does.
            _ = Host.Plugin;
            Host.UnloadContent();
            ((Dictionary<string, Object>)Static("objectCache").GetValue(null)).Clear();
            // These private statics outlive the test instance, so each one goes back to null or
            // false. Otherwise state left by one fact would change how the next one builds its
            // run.
            Static("lastEnteredLevelForCourse").SetValue(null, null);
            Static("added").SetValue(null, false);
            Static("registeredRegionDatabase").SetValue(null, null);
            EndlessConfiguration.EndlessMode = null;
            Placeholders.AddAssetManager();
            inventory = Placeholders.AddInventory();
            player = Placeholders.Player();
            Placeholders.AddPrototypeContent();
            // BuildRun receives whatever AddEndlessContent returns, and it runs last, after all
            // the other content exists.
            Host.BuildRun(Placeholders.AddEndlessContent());
        }

        /// <summary>What the test spawned leaves the world and the settings are cleared, so no later test runs into them.</summary>
        public void Dispose()
        {
            // SettingToggles is static and shared by every instance, so a toggle set by one fact,
            // such as campaign_or_challenge_win, would otherwise still be on in the next.
            Settings.SettingToggles.Clear();
            // Destroying a root also destroys its children, so this takes the player, the levels
            // and everything built under them.
            foreach (Transform root in Roots().Except(existing)) Object.DestroyImmediate(root.gameObject);
        }

        /// <summary>
        /// Finds a private static field of EndlessConfiguration by name. If no field has that name
        /// the result is null, and the caller's GetValue or SetValue then throws.
        /// </summary>
        static FieldInfo Static(string name) => typeof(EndlessConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Passing true includes inactive objects, and keeping only transforms without a parent
        /// gives the scene's top-level objects.
        /// </summary>
        static Transform[] Roots() => Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).ToArray();

        /// <summary>The player enters a new level of this name, with the engine's random numbers seeded.</summary>
        static M_Level Enter(int seed, string name = "Omicron-Prototype-1")
        {
            // Seeding before the level is built makes the course depend only on the seed.
            // ASeededCourseRepeatsAndAnotherSeedGivesAnother relies on this.
            UnityEngine.Random.InitState(seed);
            M_Level level = Placeholders.Level(name, Quaternion.identity, Quaternion.identity);
            // The facts treat OnEnter as the moment the course is built under the level.
            level.OnEnter();
            return level;
        }

        /// <summary>
        /// Builds a fingerprint of the course: each direct child's name followed by its position's
        /// string form, in child order. Two courses match only if every piece has the same name,
        /// position and place in the order.
        /// </summary>
        static List<string> Course(M_Level level) => level.transform.Cast<Transform>().Select(t => t.name + t.position).ToList();

        /// <summary>
        /// Takes only the direct children of each ProximityChildActivator, which are the objects
        /// whose active state follows the player's distance.
        /// </summary>
        static IEnumerable<GameObject> Hidden(M_Level level) =>
            level.GetComponentsInChildren<ProximityChildActivator>().SelectMany(a => a.transform.Cast<Transform>()).Select(t => t.gameObject);

        [Fact]
        public void EnteringAPrototypeLevelBuildsACourseUnderItUpToTheWinCube()
        {
            // The vignette, cutscene mode and speed multiplier are set to values other than their
            // defaults first. The assertion after Enter then shows that entering a prototype level
            // resets them to 0, false and 1.
            var ui = new GameObject("UI").AddComponent<CL_UIManager>();
            ui.SetVignette("fade", 1f);
            player.SetCutsceneMode(true);
            player.SetSpeedMult(0.3f);

            M_Level level = Enter(1);

            Assert.Equal((0f, false, 1f), (ui.vignettes["fade"], player.cutsceneMode, player.speedMult));
            // With the level at the origin, the target is (0, 401.5, 9) and the win cube sits 2.5
            // above it at (0, 404, 9).
            Vector3 target = level.transform.position + new Vector3(0f, 401.5f, 9f);
            CL_Handhold win = level.GetComponentsInChildren<CL_Handhold>().Single(h => h.name == "Cube");
            Assert.Equal(target + Vector3.up * 2.5f, win.transform.position);
            // At least one platform must reach to within half a unit below the target without
            // sitting exactly on it.
            Assert.Contains(level.transform.Cast<Transform>(), t => t.name == "BasicPlatform" && t.position.y >= target.y - 0.5f && t.position != target);
            Assert.Contains(level.transform.Cast<Transform>(), t => t.name == "Denizen_Barnacle_Small(Clone)");
            Assert.All(Hidden(level), h => Assert.False(h.activeSelf));
            Assert.Equal(level.transform.position, level.transform.Find("Item_Wishbone").position);
            // The pattern matches any name that contains one of these words, so no generated piece
            // may be left at the scene root.
            Assert.All(Roots().Except(existing), r => Assert.DoesNotMatch("Platform|Activator|Barnacle|Cube", r.name));
        }

        [Fact]
        public void ASeededCourseRepeatsAndAnotherSeedGivesAnother()
        {
            List<string> first = Course(Enter(7));

            // Each Enter builds a new level, so equal fingerprints mean a second build from seed 7
            // repeated every name and position.
            Assert.Equal(first, Course(Enter(7)));
            Assert.NotEqual(first, Course(Enter(8)));
        }

        [Fact]
        public void EnteringTheSameLevelAgainBuildsNoSecondCourse()
        {
            M_Level level = Enter(1);
            // childCount counts only direct children, which is where the course pieces are placed.
            int pieces = level.transform.childCount;

            level.OnEnter();

            Assert.Equal(pieces, level.transform.childCount);
        }

        [Fact]
        public void ALevelWithoutPrototypeInItsNameGetsNoCourse()
        {
            M_Level level = Enter(1, "M_Silos_01");

            // A name without "Prototype" leaves only the Entrance and Exit children that the level
            // starts with, in that order.
            Assert.Equal(new[] { "Entrance", "Exit" }, level.transform.Cast<Transform>().Select(t => t.name));
        }

        [Fact]
        public void GrabbingTheWhiteCubeWinsTheRun()
        {
            // Without this toggle on, grabbing the cube is not expected to set won. Dispose clears
            // it again.
            Settings.SettingToggles["campaign_or_challenge_win"] = true;
            CL_Handhold win = Enter(1).GetComponentsInChildren<CL_Handhold>().Single(h => h.name == "Cube");

            win.Interact(player.hands[0]);

            Assert.True(CL_GameManager.gMan.won);
            // The placed cube must also carry a "Handhold" tag on its ObjectTagger.
            Assert.Contains("Handhold", win.GetComponent<ObjectTagger>().tags);
        }

        [Fact]
        public void ADoubleLadderLeadsOnFromTheTopOfItsSecondColumn()
        {
            // OnEnter is not called here, so the level holds no course and the ladder's pieces are
            // the last children added after Entrance and Exit.
            M_Level level = Placeholders.Level("Omicron-Prototype-1", Quaternion.identity, Quaternion.identity);

            Vector3 exit = new ProcGen.DoubleLadder().Spawn(Vector3.zero, Quaternion.identity, level);

            Transform secondColumn = level.transform.Cast<Transform>().Last();
            // The returned exit must equal the position of the last child of the last column
            // added.
            Assert.Equal(secondColumn.GetChild(secondColumn.childCount - 1).position, exit);
        }

        [Fact]
        public void HandholdsShowOnlyWhileThePlayerIsWithin100Units()
        {
            // Placing the player 1000 below the level keeps every hidden object more than 100
            // units away. Each Engine.Run(3.5f, 0.25f) covers 14 steps of a quarter second.
            player.transform.position = new Vector3(0f, -1000f, 0f);
            M_Level level = Enter(1);
            Engine.Run(3.5f, 0.25f);
            Assert.All(Hidden(level), h => Assert.False(h.activeSelf));

            GameObject near = Hidden(level).First();
            // 99 units is just inside the 100-unit radius.
            player.transform.position = near.transform.position + Vector3.up * 99f;
            Engine.Run(3.5f, 0.25f);

            Assert.True(near.activeInHierarchy);
            // sqrMagnitude is compared with 10000, which is 100 squared, so only objects more than
            // 100 units from the player must stay inactive.
            Assert.All(Hidden(level).Where(h => (h.transform.position - player.transform.position).sqrMagnitude > 10000f), h => Assert.False(h.activeSelf));
            player.transform.position = new Vector3(0f, -1000f, 0f);
            Engine.Run(3.5f, 0.25f);
            // Moving the player away again must switch the same object off.
            Assert.False(near.activeSelf);
        }

        /// <summary>A new wishbone put in the right hand, held for this long.</summary>
        HandItem_Wishbone Hold(float seconds)
        {
            // Each call spawns a new wishbone and puts it in hands[1]. Time then runs in
            // 0.1-second steps, so the returned item has been charging for the given seconds.
            Item_Object wishbone = WishboneStuff.SpawnWishbone(Vector3.zero);
            inventory.AddItemToHand(wishbone.itemData, player.hands[1]);
            Engine.Run(seconds, 0.1f);
            // The cast throws if hands[1] holds some other hand item.
            return (HandItem_Wishbone)player.hands[1].GetHandItem();
        }

        static Color Tint(Component c)
        {
            // Reads _Color from the renderer's property block rather than its material, because
            // the facts expect the tint to be set there.
            var block = new MaterialPropertyBlock();
            c.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_Color");
        }

        [Fact]
        public void AWishboneHeldTwoSecondsPlacesAFullyChargedHandholdTheHandGrabs()
        {
            var sprites = new List<string>();
            // The sprite is sampled at 0.5, 1.5 and 2.5 seconds of holding, one sample in each
            // charge stage.
            HandItem_Wishbone wishbone = Hold(0.5f);
            sprites.Add(wishbone.targetRenderer.sprite.name);
            Engine.Run(1f, 0.1f);
            sprites.Add(wishbone.targetRenderer.sprite.name);
            Engine.Run(1f, 0.1f);
            sprites.Add(wishbone.targetRenderer.sprite.name);

            wishbone.Use();

            Assert.Equal(new[] { "WishC1", "WishC2", "WishC3" }, sprites);
            Item_Object registered = CL_AssetManager.GetItemObjectPrefab("Item_Wishbone");
            // The prefab registered under Item_Wishbone is kept inactive, and its item data points
            // at the wishbone hand item.
            Assert.False(registered.gameObject.activeSelf);
            Assert.IsType<HandItem_Wishbone>(registered.itemData.handItemAsset);
            // Use leaves hands[1] grabbing the handhold it placed, so grabTarget is that handhold.
            var placed = (CL_Handhold)player.hands[1].grabTarget;
            Transform view = player.cam.transform;
            // The camera's forward vector has unit length, so the handhold sits exactly one unit
            // in front of the view.
            Assert.Equal(view.position + view.forward, placed.transform.position);
            var boost = (HandholdModule_JumpBoost)placed.modules.Single();
            // These are the third-stage values. The second stage gives (20, 2, 0, true), and a
            // wishbone that has lost its charge gives a jumpBoost of 10.
            Assert.Equal((40f, 5f, 1f, false), (boost.jumpBoost, boost.fovAdjust, boost.boostInLookDir, boost.doubleHandBoost));
            Assert.False(placed.GetComponent<UT_Timer>().enabled);
            Assert.False(placed.dropOnInactive);
            // Color arithmetic scales alpha too: red is (1,0,0,1), divided by 5 it is
            // (0.2,0,0,0.2), and times 3 it is (0.6,0,0,0.6). The tint grows by red/5 per stage.
            Assert.Equal(Color.red / 5f * 3f, Tint(placed));
            Assert.Equal(Color.red / 5f * 3f, placed.GetComponentInChildren<ParticleSystem>().main.startColor.color);
            // Using the wishbone empties the hand's inventory slot.
            Assert.Null(player.hands[1].inventoryHand.currentItem);
            // Unity destroys objects at the end of a frame, so one step has to pass before the
            // destroyed hand item compares equal to null.
            Engine.Step();
            Assert.True(wishbone == null);
        }

        [Fact]
        public void AWishboneUsedInItsSecondStageDoublesTheBoost()
        {
            HandItem_Wishbone wishbone = Hold(1.5f);

            wishbone.Use();

            var placed = (CL_Handhold)player.hands[1].grabTarget;
            var boost = (HandholdModule_JumpBoost)placed.modules.Single();
            Assert.Equal((20f, 2f, 0f, true), (boost.jumpBoost, boost.fovAdjust, boost.boostInLookDir, boost.doubleHandBoost));
            // At the second stage the tint is red/5 × 2, which is (0.4,0,0,0.4).
            Assert.Equal(Color.red / 5f * 2f, Tint(placed));
        }

        [Fact]
        public void ThePlacedHandholdsParticlesShowTheirTintAsTheEngineMultipliesTheirColours()
        {
            Hold(0.5f).Use();

            ParticleSystem ps = ((CL_Handhold)player.hands[1].grabTarget).GetComponentInChildren<ParticleSystem>();
            // Held half a second, the wishbone is still at the first stage, where the tint is
            // red/5. The start, lifetime and speed colours must therefore multiply to
            // (0.2,0,0,0.2).
            Assert.Equal(Color.red / 5f, ps.main.startColor.color * ps.colorOverLifetime.color.color * ps.colorBySpeed.color.color);
        }

        [Fact]
        public void PocketingTheWishboneLosesItsCharge()
        {
            HandItem_Wishbone wishbone = Hold(1.5f);

            // Pocketing at the second stage, followed by two more seconds, still leaves the
            // first-stage sprite and the first-stage boost of 10.
            wishbone.OnTryPocket();
            Engine.Run(2f, 0.1f);

            Assert.Equal("WishC1", wishbone.targetRenderer.sprite.name);
            wishbone.Use();
            Assert.Equal(10f, ((HandholdModule_JumpBoost)((CL_Handhold)player.hands[1].grabTarget).modules.Single()).jumpBoost);
        }

        [Fact]
        public void TheBaseDatabaseKeepsOneItemOfANameWhateverItsCaseAndDropsDestroyedOnes()
        {
            WishboneStuff.SpawnWishbone(Vector3.zero);
            List<GameObject> items = CL_AssetManager.GetBaseAssetDatabase().itemPrefabs;
            // An entry is added and then destroyed, so the list holds a reference that Unity
            // compares equal to null.
            var gone = new GameObject("Item_Gone");
            items.Add(gone);
            Object.DestroyImmediate(gone);

            WishboneStuff.SpawnWishbone(Vector3.zero);
            // The second spawn and a lower-case name must not add another entry, because names are
            // compared without regard to case.
            WishboneStuff.AddItemToBaseDatabase(new GameObject("item_wishbone"));

            Assert.Single(items, i => i.name.Equals("Item_Wishbone", StringComparison.OrdinalIgnoreCase));
            // The == null check uses Unity's comparison, so it also catches the destroyed
            // Item_Gone.
            Assert.DoesNotContain(items, i => i == null);
        }

        [Fact]
        public void NullPrefabsArePrunedBeforeADatabaseIsRebuilt()
        {
            var holder = new GameObject("Database").AddComponent<WKDatabaseHolder>();
            holder.database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            var kept = new GameObject("Item_Kept");
            var gone = new GameObject("Item_Gone");
            // The list holds a true null, a destroyed object and a live one.
            holder.database.itemPrefabs.AddRange(new[] { null, gone, kept });
            holder.database.entityPrefabs.Add(null);
            Object.DestroyImmediate(gone);

            // RefreshDictionary must prune null and destroyed entries from both the item and the
            // entity lists before it indexes them by name.
            holder.RefreshDictionary();

            Assert.Equal(new[] { kept }, holder.database.itemPrefabs);
            Assert.Empty(holder.database.entityPrefabs);
            // After the rebuild, Get finds the surviving prefab by its object name.
            Assert.Same(kept, holder.Get("Item_Kept"));
        }
    }
}
