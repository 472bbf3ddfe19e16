/*
 * Tests the registration and crafting of the Amalgamator items: item prefabs copied from the
 * craftcube, the sorted recipe table, and crafts run by holding the Amalgamator or Demalgamator in
 * the right hand. The constructor resets AwakenedAmalgamator's private static registration flags
 * and recipe list through reflection, so every test registers from scratch on Initialize. Dispose
 * removes any GameEntity that was not there when the test instance was created. Spawn, Hold and
 * InWorld work together: items are spawned at chosen points and picked up by a crafter, and
 * results are found by prefab name, minus those seen before the craft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class AmalgamatorTests : IDisposable
    {
        const string Power = "Item_Power_Reagent", Magic = "Item_Magic_Reagent", Pestle = "Item_Amalgamate_Pestle";
        readonly M_Gamemode mode;
        readonly ENT_Player player;
        /// <summary>
        /// A field initializer runs before the constructor body, so anything the setup below spawns
        /// is missing from this snapshot and is removed by Dispose as well.
        /// </summary>
        readonly GameEntity[] existing = Object.FindObjectsOfType<GameEntity>(true);

        public AmalgamatorTests()
        {
            // Reading Host.Plugin is done only for its side effect; the value is discarded.
            _ = Host.Plugin;
            StatManager.saveData = new StatManager.SaveData();
            // The flags and the recipe list are static and outlive each test instance, so without
            // this reset Initialize would skip registration after the first test in the process.
            foreach (string flag in new[] { "recipesRegistered", "assetRegistered", "combinedBuffAssetRegistered", "cubeItemsRegistered" })
                Static(flag).SetValue(null, false);
            Recipes.Clear();
            Placeholders.AddAssetManager();
            Placeholders.AddInventory();
            player = Placeholders.Player();
            mode = Placeholders.AddGamemode("Endless");
        }

        /// <summary>What the test spawned leaves the world, so no later test runs into it.</summary>
        public void Dispose()
        {
            foreach (GameEntity entity in Object.FindObjectsOfType<GameEntity>(true).Except(existing)) Object.DestroyImmediate(entity.gameObject);
        }

        /// <summary>
        /// GetField returns null for a wrong name, so a misspelt field fails here with a null
        /// reference on SetValue or GetValue.
        /// </summary>
        static FieldInfo Static(string name) => typeof(AwakenedAmalgamator).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        static List<AwakenedAmalgamator.CombinationRecipe> Recipes => (List<AwakenedAmalgamator.CombinationRecipe>)Static("Recipes").GetValue(null);

        /// <summary>
        /// Positions matter because the crafted output's place is checked against where the inputs
        /// stood.
        /// </summary>
        static Item_Object Spawn(string id, Vector3 position)
        {
            Item_Object spawned = Placeholders.SpawnItem(id).GetDropObject(false);
            spawned.transform.position = position;
            return spawned;
        }

        /// <summary>The player holds the crafter item in the right hand and picks the entities up with it.</summary>
        HandItem_Crafter Hold(string crafterId, params GameEntity[] entities)
        {
            // The clone is put into hands[1], the right hand, before its hand item is cast; the
            // cast throws if the prefab's hand item is not a HandItem_Crafter.
            Item item = CL_AssetManager.GetItemObjectPrefab(crafterId).itemData.GetClone();
            item.InitializeInHand(player.hands[1]);
            var crafter = (HandItem_Crafter)item.GetHandItem();
            foreach (GameEntity entity in entities) crafter.PickUp(entity);
            return crafter;
        }

        /// <summary>The items of this prefab in the world that were not among those given (left by earlier tests or steps).</summary>
        static Item_Object[] InWorld(string id, params Item_Object[] before) =>
            Object.FindObjectsOfType<Item_Object>().Where(o => o.itemData.prefabName == id).Except(before).ToArray();

        [Fact]
        public void GamemodeInitializeRegistersTheAmalgamatorItems()
        {
            mode.Initialize();

            string[] ids = { "Awakened_Amalgamator", "Item_Demalgamator", "Item_AmalgamatedInjector", "Item_Amalgamate_CubeBase", Pestle,
                "Item_Time_Reagent", Power, Magic, "Item_Body_Reagent", "Item_Soul_Reagent",
                "Item_Piton_Holiday", "Item_Rebar_Holiday", "Item_RebarRope_Holiday", "Denizen_SlugGrub_Christmas" };
            Assert.All(ids, id => Assert.Equal(id, CL_AssetManager.GetItemObjectPrefab(id).itemData.prefabName));
            var amalgamator = Assert.IsType<HandItem_Crafter>(CL_AssetManager.GetItemObjectPrefab("Awakened_Amalgamator").itemData.handItemAsset);
            var demalgamator = Assert.IsType<HandItem_Crafter>(CL_AssetManager.GetItemObjectPrefab("Item_Demalgamator").itemData.handItemAsset);
            // The two crafters differ in timer: 1 second for the Amalgamator and 0.3 for the
            // Demalgamator.
            Assert.Equal((1f, 0.3f), (amalgamator.craftTimer, demalgamator.craftTimer));
            Assert.IsType<HandItem_Buff>(CL_AssetManager.GetItemObjectPrefab("Item_AmalgamatedInjector").itemData.handItemAsset);
        }

        [Fact]
        public void TheCraftcubeThatTheAmalgamatorIsCopiedFromStaysAsItWas()
        {
            Item_Object craftcube = CL_AssetManager.GetItemObjectPrefab("Item_Artifact_Craftcube");
            var hand = (HandItem_Crafter)craftcube.itemData.handItemAsset;
            // References are kept before Initialize so the asserts can prove that the craftcube's
            // hand item and tag blacklist are the same objects afterwards, neither replaced nor
            // changed in place.
            List<string> blacklist = hand.tagBlacklist;

            mode.Initialize();

            Assert.Equal("Item_Artifact_Craftcube", craftcube.itemData.prefabName);
            Assert.Same(hand, craftcube.itemData.handItemAsset);
            Assert.Equal(0f, hand.craftTimer);
            Assert.Same(blacklist, hand.tagBlacklist);
        }

        [Fact]
        public void WithoutTheCraftcubeTheAmalgamatorIsRegisteredOnALaterInitialize()
        {
            WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
            GameObject craftcube = database.itemPrefabs.Find(p => p.name == "Item_Artifact_Craftcube");
            // Taking the craftcube out of the base database and refreshing leaves Initialize
            // nothing to copy; after it is put back the same way, the next Initialize must
            // register the Amalgamator.
            database.itemPrefabs.Remove(craftcube);
            CL_AssetManager.RefreshDatabaseList();
            mode.Initialize();
            Assert.Null(CL_AssetManager.GetItemObjectPrefab("Awakened_Amalgamator"));

            database.itemPrefabs.Add(craftcube);
            CL_AssetManager.RefreshDatabaseList();
            mode.Initialize();

            Assert.NotNull(CL_AssetManager.GetItemObjectPrefab("Awakened_Amalgamator"));
        }

        [Fact]
        public void TheRecipeTableHoldsEveryKindOfRecipeMostInputsFirst()
        {
            mode.Initialize();

            List<AwakenedAmalgamator.CombinationRecipe> recipes = Recipes;
            // Inputs read as kind, name and count, and outputs as kind and name; a food bar with
            // the pestle yields a time reagent and a power reagent.
            Assert.Contains(recipes, r => r.Inputs.SequenceEqual(new[] { "item:Item_Food_Bar:1", "item:" + Pestle + ":1" })
                && r.Outputs.SequenceEqual(new[] { "item:Item_Time_Reagent", "item:" + Power }));
            Assert.Contains(recipes, r => r.Inputs.SequenceEqual(new[] { "item:Item_Injector:1", "item:" + Pestle + ":1" })
                && r.Outputs.SequenceEqual(Enumerable.Repeat("item:" + Power, 3)));
            // InputCount counts items rather than kinds: seven magic reagents of one kind give 7.
            Assert.Contains(recipes, r => r.Id == "item:" + Magic + ":7" && r.InputCount == 7);
            Assert.Contains(recipes, r => r.Outputs.Contains("effect:soul_item_return"));
            Assert.Contains(recipes, r => r.Outputs.Contains("prop:Prop_Crate_Metal_Small_01"));
            string[] advanced = { "variant_anchor", "variant_grip", "variant_moon", "variant_air", "variant_shell", "variant_runner", "variant_rest",
                "yellow_pitons", "reach_pills", "rabbit_injectors", "green_blink_eye", "demalgamator" };
            Assert.All(advanced, effect => Assert.Contains(recipes, r => r.Outputs.Contains("effect:" + effect)));
            // Each recipe must have more inputs than the next one, or as many inputs and an
            // earlier registration order.
            Assert.All(recipes.Zip(recipes.Skip(1)), pair => Assert.True(pair.First.InputCount > pair.Second.InputCount
                || pair.First.InputCount == pair.Second.InputCount && pair.First.RegistrationOrder < pair.Second.RegistrationOrder));
        }

        [Fact]
        public void RecipesAreRegisteredOnce()
        {
            mode.Initialize();
            int count = Recipes.Count;

            // Initializing again and starting a run must leave the count unchanged, because the
            // registration flags are now set.
            mode.Initialize();
            mode.StartFreshGamemode();

            Assert.Equal(count, Recipes.Count);
        }

        [Fact]
        public void HeldInputsOfARecipeAreCraftedOnceTheTimerRunsOut()
        {
            mode.Initialize();
            Item_Object first = Spawn(Power, new Vector3(0f, 1f, 0f)), second = Spawn(Power, new Vector3(2f, 1f, 0f)), pestle = Spawn(Pestle, new Vector3(1f, 4f, 0f));
            Item_Object[] before = InWorld(Magic);
            Hold("Awakened_Amalgamator", first, second, pestle);

            // 0.9 seconds is under the one-second timer, so both reagents remain and no new magic
            // reagent exists yet; 0.2 more passes it.
            Engine.Run(0.9f);
            Assert.True(first != null && second != null);
            Assert.Empty(InWorld(Magic, before));
            Engine.Run(0.2f);

            Assert.True(first == null && second == null);
            Assert.True(pestle != null);
            Item_Object made = Assert.Single(InWorld(Magic, before));
            // The output lands at the mean of the three held positions: x (0+2+1)/3 = 1, y
            // (1+1+4)/3 = 2.
            Assert.Equal(new Vector3(1f, 2f, 0f), made.transform.position);
        }

        [Fact]
        public void AHeldSetThatMatchesNoRecipeCraftsNothing()
        {
            mode.Initialize();
            Item_Object first = Spawn(Power, Vector3.zero), second = Spawn(Power, Vector3.one);
            int items = Object.FindObjectsOfType<Item_Object>().Length;
            // Two power reagents without the pestle match no recipe, so even after 2 seconds
            // nothing is consumed or created.
            Hold("Awakened_Amalgamator", first, second);

            Engine.Run(2f);

            Assert.True(first != null && second != null);
            Assert.Equal(items, Object.FindObjectsOfType<Item_Object>().Length);
        }

        [Fact]
        public void APowerReagentAndAnEmptyBeanCanMakeFourPitons()
        {
            mode.Initialize();
            Item_Object[] before = InWorld("Item_Piton");
            Hold("Awakened_Amalgamator", Spawn(Power, Vector3.zero), Spawn("Item_Beans_Eaten", Vector3.one));

            Engine.Run(1.2f);

            // New pitons are counted against those already in the world, so the craft must yield
            // exactly four.
            Assert.Equal(4, InWorld("Item_Piton", before).Length);
        }

        [Fact]
        public void TheDemalgamatorCraftsPestleRecipesWithoutAPestleInAThirdOfASecond()
        {
            mode.Initialize();
            Item_Object first = Spawn(Power, Vector3.zero), second = Spawn(Power, Vector3.one);
            Item_Object[] before = InWorld(Magic);
            Hold("Item_Demalgamator", first, second);

            // 0.4 seconds is past the Demalgamator's 0.3 timer, and the power pair crafts without
            // the pestle it needs on the Amalgamator.
            Engine.Run(0.4f);

            Assert.True(first == null && second == null);
            Assert.Single(InWorld(Magic, before));
        }

        [Fact]
        public void ARecipeNoteOnAPropUsesThePaperAndKeepsTheProp()
        {
            mode.Initialize();
            Item_Object paper = Spawn("Item_Note_01", Vector3.zero);
            var crate = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Prop_Crate_Small_01", "")).GetComponent<CL_Prop>();
            Item_Object[] before = InWorld("Item_Note_01");
            // The crate is a prop, not an item: the paper is used up while the crate stays.
            Hold("Awakened_Amalgamator", paper, crate);

            Engine.Run(1.2f);

            Assert.True(paper == null);
            Assert.True(crate != null);
            Item_Object note = Assert.Single(InWorld("Item_Note_01", before));
            // The note is named from the prop: Prop_Crate_Small_01 gives Crate Small 01 followed
            // by Recipe Notes.
            Assert.Equal("Crate Small 01 Recipe Notes", note.itemData.itemName);
            Assert.Contains("AwakenedRecipeNote=1", note.itemData.data);
        }

        [Fact]
        public void APropWhoseTaggerHasNoTagListIsMatchedAsUntagged()
        {
            mode.Initialize();
            Item_Object paper = Spawn("Item_Note_01", Vector3.zero);
            var crate = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Prop_Crate_Small_01", "")).GetComponent<CL_Prop>();
            var tagger = crate.gameObject.AddComponent<ObjectTagger>();
            Hold("Awakened_Amalgamator", paper, crate);
            // The tag list is nulled after pickup, just before the craft reads it; the craft must
            // still go ahead with the prop treated as untagged.
            tagger.tags = null;

            Engine.Run(1.2f);

            Assert.True(paper == null);
        }
    }
}
