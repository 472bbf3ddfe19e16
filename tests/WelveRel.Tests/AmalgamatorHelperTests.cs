/*
 * Provides AmalgamatorWorld, a base that resets the plug-in and builds a fresh world per test, and
 * uses it to test what the Amalgamator and other crafters do while held rather than what they
 * craft. The base clears static state in AwakenedAmalgamator and several WelveRelTrue registries
 * by reflection, records the entities already present, and Dispose removes everything added later.
 * Hold puts a crafter in the right hand and picks entities up but runs no time, so each test
 * advances the Engine itself with Step or Run and then checks inventory, grapplers, collisions,
 * pitons, a crafted rat king, injector mirroring and variant tints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    /// <summary>A fresh world for the Amalgamator's tests: the plug-in loaded, its registrations and per-run state reset,
    /// the asset manager, inventory, player and an "Endless" gamemode (one setting, so the screen lists the characters) made; what a test spawns is destroyed after it.</summary>
    public abstract class AmalgamatorWorld : IDisposable
    {
        protected const string Amalgamator = "Awakened_Amalgamator", Power = "Item_Power_Reagent", Pestle = "Item_Amalgamate_Pestle";
        protected readonly M_Gamemode mode;
        protected readonly Inventory inventory;
        protected readonly ENT_Player player;
        readonly Component[] existing;

        protected AmalgamatorWorld()
        {
            // Loads the plug-in before its static state is reset.
            _ = Host.Plugin;
            // Crafters left picking up by earlier tests would keep hammering pitons and freeing the player.
            foreach (HandItem_Crafter crafter in Object.FindObjectsOfType<HandItem_Crafter>()) Object.DestroyImmediate(crafter.gameObject);
            // The snapshot is taken after lingering crafters are removed, so they are not kept as
            // part of the starting scene.
            existing = Object.FindObjectsOfType<Component>(true).Where(c => c is GameEntity || c is HandItem).ToArray();
            StatManager.saveData = new StatManager.SaveData();
            foreach (string flag in new[] { "recipesRegistered", "assetRegistered", "combinedBuffAssetRegistered", "cubeItemsRegistered" })
                Static(typeof(AwakenedAmalgamator), flag).SetValue(null, false);
            // Zeroing the next hammer time lets this test's first crafter hammer pitons at once
            // instead of waiting out a time set by an earlier test.
            Static(typeof(AwakenedAmalgamator), "nextPitonHammerTime").SetValue(null, 0f);
            // Recipes, blacklist and perk lists are emptied in place through IList, so the plug-in
            // keeps its instances but starts empty. The student perk flag and the perk registry
            // are reset so the student perks register again, and occupied hands are forgotten.
            foreach (string list in new[] { "Recipes", "StudentRecipeBlacklist", "CraftBuffPerks" })
                ((System.Collections.IList)Static(typeof(AwakenedAmalgamator), list).GetValue(null)).Clear();
            Static(typeof(WelveRelTrue.StudentPerks), "registered").SetValue(null, false);
            ((System.Collections.IDictionary)Static(typeof(WelveRelTrue.PerkRegistry), "Registry").GetValue(null)).Clear();
            ((System.Collections.IDictionary)Static(typeof(WelveRelTrue.AmalgamatorMeditativeHands), "OccupiedHands").GetValue(null)).Clear();
            Placeholders.AddAssetManager();
            inventory = Placeholders.AddInventory();
            player = Placeholders.Player();
            // The gamemode is built but not initialized here; each test calls Initialize itself.
            mode = Placeholders.AddGamemode("Endless", "Hardmode");
        }

        public void Dispose()
        {
            // Same filter as the snapshot, limited to entities and hand items; the null check
            // skips components whose object was already destroyed earlier in this loop.
            foreach (Component spawned in Object.FindObjectsOfType<Component>(true).Where(c => c is GameEntity || c is HandItem).Except(existing))
                if (spawned != null) Object.DestroyImmediate(spawned.gameObject);
        }

        protected static FieldInfo Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The field is looked up on the runtime type only, so a private field declared on a base
        /// class would not be found.
        /// </summary>
        protected static T Private<T>(object instance, string name) =>
            (T)instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);

        /// <summary>
        /// Spawns at the origin unless a position is given.
        /// </summary>
        protected static Item_Object Spawn(string id, Vector3 position = default)
        {
            Item_Object spawned = Placeholders.SpawnItem(id).GetDropObject(false);
            spawned.transform.position = position;
            return spawned;
        }

        /// <summary>The player draws the crafter item into the right hand and picks the entities up with it.</summary>
        protected HandItem_Crafter Hold(string crafterId, params GameEntity[] entities)
        {
            // Works on a clone of the prefab's item, so the held crafter is a separate item.
            Item item = CL_AssetManager.GetItemObjectPrefab(crafterId).itemData.GetClone();
            inventory.AddItemToHand(item, player.hands[1]);
            var crafter = (HandItem_Crafter)item.GetHandItem();
            foreach (GameEntity entity in entities) crafter.PickUp(entity);
            return crafter;
        }
    }

    public class AmalgamatorHelperTests : AmalgamatorWorld
    {
        static CL_Handhold PlacePiton(Vector3 position)
        {
            // Instantiating the piton hand item's world object places a handhold as if a piton had
            // been driven in.
            var hand = (HandItem_Piton)CL_AssetManager.GetItemObjectPrefab("Item_Piton").itemData.handItemAsset;
            return Object.Instantiate(hand.pitonWorldObject, position, Quaternion.identity).GetComponent<CL_Handhold>();
        }

        [Fact]
        public void TheAmalgamatorCraftsWhileTheInventoryIsOpen()
        {
            mode.Initialize();
            // The two power reagents and the pestle must still be consumed with the inventory
            // open, and it must stay open.
            inventory.ShowInventory(true);
            Item_Object first = Spawn(Power), second = Spawn(Power);
            Hold(Amalgamator, first, second, Spawn(Pestle));

            Engine.Run(1.1f);

            Assert.True(first == null && second == null);
            Assert.True(inventory.IsShowingInventory());
        }

        [Fact]
        public void AnUpdateThatThrowsLeavesTheInventoryReportedOpen()
        {
            mode.Initialize();
            inventory.ShowInventory(true);
            Item item = CL_AssetManager.GetItemObjectPrefab(Amalgamator).itemData.GetClone();
            // Initialized with no hand, the crafter's update is expected to throw on each step.
            item.InitializeInHand(null);
            var crafter = (HandItem_Crafter)item.GetHandItem();
            crafter.PickUp(Spawn(Power));
            crafter.PickUp(Spawn(Power));
            crafter.PickUp(Spawn(Pestle));

            // Two 0.6-second steps run while the updates fail; the inventory must still report
            // itself open.
            Engine.Step(0.6f);
            Engine.Step(0.6f);

            Assert.True(inventory.IsShowingInventory());
        }

        [Fact]
        public void PickingUpWithTheAmalgamatorFreesThePlayerFromBarnacles()
        {
            mode.Initialize();
            var barnacle = new GameObject("Barnacle").AddComponent<DEN_Barnacle>();
            // The private grapplers list is read to watch the barnacle's hold on the player.
            barnacle.Grapple(player);
            var grapplers = Private<List<Grappler>>(player, "grapplers");
            HandItem_Crafter crafter = Hold(Amalgamator);
            // Holding an empty crafter frees nothing: one grappler remains after a step.
            Engine.Step();
            Assert.Single(grapplers);

            // Picking up an item releases the player by the next step.
            crafter.PickUp(Spawn(Power));
            Engine.Step();

            Assert.Empty(grapplers);
        }

        [Fact]
        public void APropHeldByACrafterDoesNotCollideWithThePlayerUntilLetGo()
        {
            mode.Initialize();
            var crate = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Prop_Crate_Small_01", "")).GetComponent<CL_Prop>();
            Collider prop = crate.GetComponent<BoxCollider>(), body = player.GetComponent<CharacterController>();
            HandItem_Crafter crafter = Hold("Item_Artifact_Craftcube", crate);

            Engine.Step();
            // While held, the crate's box collider ignores the player's character controller;
            // StopUse restores collision at once, without another step.
            Assert.True(Physics.GetIgnoreCollision(prop, body));
            crafter.StopUse();

            Assert.False(Physics.GetIgnoreCollision(prop, body));
        }

        [Fact]
        public void TheAmalgamatorHammersInThePitonsWithinTwoMetres()
        {
            mode.Initialize();
            // The near piton at 1.5 metres lies within two, the far one at 3 does not.
            CL_Handhold near = PlacePiton(new Vector3(1.5f, 0f, 0f)), far = PlacePiton(new Vector3(3f, 0f, 0f));
            int hammered = 0;
            near.hammerEvent.AddListener(() => hammered++);
            Hold(Amalgamator, Spawn(Power, new Vector3(0f, 5f, 0f)));

            Engine.Step();

            Assert.True(near.secure);
            Assert.False(far.secure);
            // The hammer event fires exactly once for the near piton during one step.
            Assert.Equal(1, hammered);
        }

        [Fact]
        public void PitonsAreHammeredTwiceASecondAndNotByTheDemalgamator()
        {
            mode.Initialize();
            // The demalgamator holds a reagent, yet its step must leave the piton at (1, 1, 1)
            // unsecured.
            HandItem_Crafter crafter = Hold("Item_Demalgamator", Spawn(Power, new Vector3(0f, 5f, 0f)));
            CL_Handhold first = PlacePiton(Vector3.one);
            Engine.Step();
            Assert.False(first.secure);
            crafter.StopUse();
            Object.DestroyImmediate(crafter.gameObject);

            Hold(Amalgamator, Spawn(Power, new Vector3(0f, 5f, 0f)));
            // With the hammer time reset, the Amalgamator's first step hammers at once; the second
            // piton, placed right after, is still loose 0.4 seconds later and secured by 0.6
            // seconds.
            Engine.Step();
            CL_Handhold second = PlacePiton(Vector3.one);
            Engine.Run(0.4f);
            Assert.True(first.secure);
            Assert.False(second.secure);
            Engine.Run(0.2f);

            Assert.True(second.secure);
        }

        [Fact]
        public void ACraftedRatKingDealsNoDamageInItsFirstSecondAndCannotBePickedUp()
        {
            mode.Initialize();
            // Fourteen 10mm ammo items spaced one metre apart along x are crafted into a rat king.
            GameEntity[] ammo = Enumerable.Range(0, 14).Select(i => (GameEntity)Spawn("Item_10mm_Ammo", new Vector3(i, 0f, 0f))).ToArray();
            HandItem_Crafter crafter = Hold(Amalgamator, ammo);
            var target = new GameObject("Target").AddComponent<GameEntity>();
            target.health = 100f;

            Engine.Run(1.1f);
            GameEntity ratKing = Object.FindObjectsOfType<GameEntity>().Single(e => e.name.StartsWith("DEN_RatKing"));
            var trigger = ratKing.GetComponentInChildren<UT_DamageTrigger>();
            trigger.Damage(target);
            // The rat king's damage trigger does nothing in its first second, every ammo item has
            // been consumed, and a pickup attempt leaves it out of the crafter's private picked-up
            // list.
            Assert.Equal(100f, target.health);
            Assert.All(ammo, item => Assert.True(item == null));
            crafter.PickUp(ratKing);
            Assert.DoesNotContain(ratKing, Private<List<GameEntity>>(crafter, "pickedupEntities"));
            // After one more second the trigger deals damage, taking health from 100 to 90.
            Engine.Run(1f);
            trigger.Damage(target);

            Assert.Equal(90f, target.health);
        }

        [Fact]
        public void AnInjectorInTheLeftHandIsNeverMirrored()
        {
            mode.Initialize();
            Item left = CL_AssetManager.GetItemObjectPrefab("Item_Injector").itemData.GetClone();
            Item right = CL_AssetManager.GetItemObjectPrefab("Item_Injector").itemData.GetClone();
            left.InitializeInHand(player.hands[0]);
            right.InitializeInHand(player.hands[1]);
            Transform leftHand = left.GetHandItem().transform, rightHand = right.GetHandItem().transform;

            // Both injectors are mirrored; after a step only the left-hand one is set back to 1,
            // the right keeps -1.
            leftHand.localScale = rightHand.localScale = new Vector3(-1f, 1f, 1f);
            Engine.Step();
            Assert.Equal((1f, -1f), (leftHand.localScale.x, rightHand.localScale.x));
            leftHand.localScale = new Vector3(-1f, 1f, 1f);
            // Initializing the left injector again restores its scale at once and must not add a
            // second InjectorLeftHandAnimationFix.
            left.InitializeInHand(player.hands[0]);

            Assert.Equal(1f, leftHand.localScale.x);
            Assert.Single(leftHand.GetComponents<InjectorLeftHandAnimationFix>());
        }

        [Fact]
        public void ACraftedVariantLyingInTheWorldIsTintedInItsColour()
        {
            mode.Initialize();
            Item variant = CL_AssetManager.GetItemObjectPrefab("Item_Piton").itemData.GetClone();
            // Yellow as an RGBA hex string, expected to be read back as the colour (1, 1, 0, 1).
            variant.data.Add("AwakenedVariantColor=FFFF00FF");
            // The drop object is created and activated so the variant lies in the world.
            variant.GetDropObject(true).gameObject.SetActive(true);
            Item_Object plain = Spawn("Item_Piton");

            Engine.Step();

            Assert.Equal(new Color(1f, 1f, 0f, 1f), variant.GetDropObject(false).GetComponent<CraftedItemColorFilter>().Color);
            // An item without a variant colour gets no filter.
            Assert.Null(plain.GetComponent<CraftedItemColorFilter>());
        }

        [Fact]
        public void AYellowPitonPlacesAnActivePitonThatBoostsJumps()
        {
            mode.Initialize();
            Item piton = CL_AssetManager.GetItemObjectPrefab("Item_Piton").itemData.GetClone();
            piton.data.AddRange(new[] { "AwakenedVariantColor=FFFF00FF", "AwakenedPitonJumpBoost=2" });
            piton.InitializeInHand(player.hands[1]);
            CL_Handhold[] before = Object.FindObjectsOfType<CL_Handhold>();

            ((HandItem_Piton)piton.GetHandItem()).PitonHit(new RaycastHit { point = new Vector3(0f, 1f, 2f), normal = Vector3.back });

            // The new handhold is the one not present before the hit; it must sit at the hit point
            // and carry a jump boost module of 2.
            CL_Handhold placed = Object.FindObjectsOfType<CL_Handhold>().Except(before).Single();
            Assert.Equal(new Vector3(0f, 1f, 2f), placed.transform.position);
            Assert.Equal(2f, placed.modules.OfType<HandholdModule_JumpBoost>().Single().jumpBoost);
        }
    }
}
