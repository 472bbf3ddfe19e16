/*
 * Exercises the Amalgamator's crafting effects and the infusions they leave on items, driving the
 * game through StandIn placeholders and a stepped Engine rather than a running scene. Each test
 * gets a fresh world from the constructor, which resets the plug-in's static registration flags
 * and collections by reflection, and Dispose destroys whatever entities, hand items and UI
 * managers the test added. Crafting tests spawn items with data strings, hand them to a crafter
 * through Craft, and compare the items that appear. Infusion tests build a hand item with data
 * strings, call Initialize or use it, and check the changed fields. Destroyed Unity objects
 * compare equal to null, which is how consumed ingredients are detected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class AmalgamatorEffectsTests : IDisposable
    {
        /// <summary>
        /// Prefab ids shared by the tests; Craft looks up the crafter and finds outputs by these
        /// names, so they must match the registered prefabs exactly.
        /// </summary>
        const string Amalgamator = "Awakened_Amalgamator", Pestle = "Item_Amalgamate_Pestle", Injector = "Item_Injector", FoodBar = "Item_Food_Bar",
            Time = "Item_Time_Reagent", Power = "Item_Power_Reagent", Magic = "Item_Magic_Reagent", Body = "Item_Body_Reagent", Soul = "Item_Soul_Reagent";
        readonly M_Gamemode mode;
        readonly ENT_Player player;
        readonly Inventory inventory;
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot records the
        /// entities and hand items already in the scene before the test adds any; Dispose leaves
        /// exactly these alone.
        /// </summary>
        readonly Object[] existing = Object.FindObjectsOfType<GameEntity>(true).Concat<Object>(Object.FindObjectsOfType<HandItem>(true)).ToArray();

        public AmalgamatorEffectsTests()
        {
            // Touching the plug-in first makes sure it is loaded before its static state is reset
            // below.
            _ = Host.Plugin;
            StatManager.saveData = new StatManager.SaveData();
            // Clearing the registered flags makes the Amalgamator register its recipes and assets
            // again for this test instead of keeping an earlier test's. Static returns null for a
            // missing field, so a renamed flag fails here with a NullReferenceException.
            foreach (string flag in new[] { "recipesRegistered", "assetRegistered", "combinedBuffAssetRegistered", "cubeItemsRegistered" })
                Static(flag).SetValue(null, false);
            // The collections are emptied in place through their own Clear method, so the plug-in
            // keeps using the same instances; recipes, buff perks, timers and matches from a
            // previous test would otherwise leak into this one.
            foreach (string kept in new[] { "Recipes", "CraftBuffPerks", "ActiveCraftBuffIds", "StudentRecipeBlacklist", "CraftTimers", "CraftMatches" })
            {
                object collection = Static(kept).GetValue(null);
                collection.GetType().GetMethod("Clear").Invoke(collection, null);
            }
            Placeholders.AddAssetManager();
            inventory = Placeholders.AddInventory();
            player = Placeholders.Player();
            mode = Placeholders.AddGamemode("Endless");
            // Initialize runs only after the asset manager, inventory and player exist.
            mode.Initialize();
        }

        /// <summary>What the test spawned leaves the world, so no later test runs into it.</summary>
        public void Dispose()
        {
            // Anything found now but not in the startup snapshot was made by the test, and its
            // whole GameObject is destroyed; the null check skips components whose object was
            // already destroyed earlier in the same loop.
            foreach (Component made in Object.FindObjectsOfType<GameEntity>(true).Concat<Component>(Object.FindObjectsOfType<HandItem>(true))
                .Concat(Object.FindObjectsOfType<CL_UIManager>(true)).Except(existing).ToArray())
                if (made != null) Object.DestroyImmediate(made.gameObject);
        }

        static FieldInfo Static(string name) => typeof(AwakenedAmalgamator).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Spawns the item and drops it into the world as an Item_Object, appending each data
        /// string (such as "uses=2" or an infusion key) before a crafter sees it.
        /// </summary>
        static Item_Object Spawn(string id, params string[] data)
        {
            Item_Object spawned = Placeholders.SpawnItem(id).GetDropObject(false);
            spawned.itemData.data.AddRange(data);
            return spawned;
        }

        /// <summary>
        /// Only active objects are found, since FindObjectsOfType is called without the
        /// include-inactive flag.
        /// </summary>
        static Item_Object[] InWorld(string id) => Object.FindObjectsOfType<Item_Object>().Where(o => o.itemData.prefabName == id).ToArray();

        /// <summary>The player holds the entities up to the crafter (in the right hand) until its timer has run out;
        /// gives the items of the output prefab that the craft made.</summary>
        Item_Object[] Craft(string crafterId, string outputId, params GameEntity[] entities)
        {
            // Outputs are told apart from pre-existing items of the same prefab by subtracting
            // this snapshot afterwards; an input of the output prefab that survives, like the
            // infused injector, is already in the snapshot and is not counted as output.
            Item_Object[] before = InWorld(outputId);
            Item item = CL_AssetManager.GetItemObjectPrefab(crafterId).itemData.GetClone();
            // hands[1] is the right hand and hands[0] the left, so InHand can use the left hand
            // without displacing a crafter.
            inventory.AddItemToHand(item, player.hands[1]);
            var crafter = (HandItem_Crafter)item.GetHandItem();
            foreach (GameEntity entity in entities) crafter.PickUp(entity);
            // 1.2 seconds of simulated time lets the crafter's timer run out so the craft
            // completes before the outputs are collected.
            Engine.Run(1.2f);
            crafter.StopUse();
            return InWorld(outputId).Except(before).ToArray();
        }

        /// <summary>The item goes into the player's left hand; gives its hand item.</summary>
        T InHand<T>(Item item) where T : HandItem
        {
            inventory.AddItemToHand(item, player.hands[0]);
            // IsType fails the test if the hand item is of another type and otherwise returns it
            // typed for the caller.
            return Assert.IsType<T>(item.GetHandItem());
        }

        /// <summary>A rubble thrower infused with a three-shot magazine, with this many shots saved.</summary>
        static Item CapacityGun(int ammo)
        {
            Item gun = Placeholders.SpawnItem("Item_Rubble");
            // Capacity and saved ammo are plain data strings, so each gun test varies only the
            // ammo left.
            gun.data.AddRange(new[] { "AwakenedAmmoCapacity=3", "ammo=" + ammo });
            return gun;
        }

        /// <summary>
        /// Reads the private ammo field by reflection so tests can compare the live count with the
        /// saved "ammo=" data string.
        /// </summary>
        static int Ammo(HandItem_Shoot gun) => (int)typeof(HandItem_Shoot).GetField("ammo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gun);

        // Effects

        [Fact]
        public void ATimeReagentInfusesTheInjectorItIsCraftedWithAndTheInjectorStays()
        {
            Item_Object reagent = Spawn(Time), injector = Spawn(Injector);

            Craft(Amalgamator, Injector, reagent, injector);

            // The reagent is consumed while the injector survives, now carrying one time step.
            Assert.True(reagent == null && injector != null);
            Assert.Contains("AwakenedBuffTimeSteps=1", injector.itemData.data);
        }

        [Fact]
        public void AStudentsPotentIngredientsAndPreservingSaltsStrengthenAnInfusion()
        {
            // Grants the two student perks at level 1 from the student_normal list before
            // crafting; Single throws if either id is missing or listed twice.
            foreach (string id in new[] { "student_potent_ingredients", "student_preserving_salts" })
                player.AddPerk(WelveRelTrue.PerkRegistry.Get("student_normal").Single(perk => perk.id == id), 1, true);
            Item_Object injector = Spawn(Injector);

            Craft(Amalgamator, Injector, Spawn(Power), injector);

            Assert.Contains("AwakenedBuffValueMultiplier=2.25", injector.itemData.data);
            Assert.Contains("AwakenedPreservingSaltsMultiplier=1.2", injector.itemData.data);
        }

        [Fact]
        public void ASoulReagentTurnsATrinketIntoThree()
        {
            // The nugget carries "uses=2" so the test can check that every copy inherits its data.
            Item_Object nugget = Spawn("Item_Trinket_Nugget", "uses=2"), soul = Spawn(Soul);

            Item_Object[] made = Craft(Amalgamator, "Item_Trinket_Nugget", soul, nugget);

            Assert.True(nugget == null && soul == null);
            Assert.Equal(3, made.Length);
            Assert.All(made, copy => Assert.Contains("uses=2", copy.itemData.data));
            // Distinct over the item data shows the three copies are not all the same Item.
            Assert.Equal(3, made.Select(copy => copy.itemData).Distinct().Count());
        }

        [Fact]
        public void TwoInjectorsBecomeAnAmalgamatedInjectorWithBothBuffsStrengthenedAndTheirDurationsStored()
        {
            // Only the second injector carries a time step, so the two stored durations differ.
            Item_Object first = Spawn(Injector), second = Spawn(Injector, "AwakenedBuffTimeSteps=1");

            Item_Object made = Assert.Single(Craft(Amalgamator, "Item_AmalgamatedInjector", first, second));

            Assert.True(first == null && second == null);
            Assert.Equal("Amalgamated Injector", made.itemData.itemName);
            var hand = Assert.IsType<HandItem_Buff>(made.itemData.handItemAsset);
            // The primary buff and the secondary buffs are gathered into one list so both infused
            // buffs are checked together.
            List<BuffContainer> buffs = new[] { hand.buff }.Concat(hand.secondaryBuffs).ToList();
            Assert.True(hand.useSecondaryBuffs);
            Assert.Equal(new[] { 1.2f, 1.2f }, buffs.Select(b => b.buffs.Single(buff => buff.id == "addStamina").amount));
            // Each duration is stored as "AwakenedBuffDuration=<id>=<seconds>"; the prefix is 21
            // characters, so Substring(22 + id length) skips it, the id and the second equals
            // sign. Values are parsed with the invariant culture and sorted before comparing; 1.8
            // is 1.5 times 1.2.
            Assert.Equal(new[] { 1.2f, 1.8f }, buffs.Select(b => float.Parse(made.itemData.data.Single(d => d.StartsWith("AwakenedBuffDuration=" + b.id + "="))
                .Substring(22 + b.id.Length), CultureInfo.InvariantCulture)).OrderBy(d => d), new FloatTolerance());
        }

        [Fact]
        public void ABodyReagentStoresTheInjectorsBuffAsAPerkThatEveryLaterCraftGrantsAfresh()
        {
            // A body reagent crafted with an injector stores the injector's buff as the craft buff
            // perk.
            Craft(Amalgamator, Injector, Spawn(Body), Spawn(Injector));
            Assert.NotNull(player.GetPerk("amalgamator_craft_buff_perk"));
            // The granted buff is set nearly run out so the next craft's grant shows as a refresh:
            // buffTime back at 1 and a single entry mean it was reset rather than stacked.
            player.curBuffs.currentBuffs.Single(b => b.id == "Item_Injector").buffTime = 0.1f;

            // Any later craft triggers the grant; here two power reagents and the pestle make a
            // magic reagent.
            Craft(Amalgamator, Magic, Spawn(Power), Spawn(Power), Spawn(Pestle));

            BuffContainer granted = Assert.Single(player.curBuffs.currentBuffs, b => b.id == "Item_Injector");
            Assert.Equal(1f, granted.buffTime);
            Assert.Equal(1f, player.curBuffs.GetBuff("addStamina"));
        }

        [Fact]
        public void AFreshRunTakesTheImprintAndItsBuffAway()
        {
            Craft(Amalgamator, Injector, Spawn(Body), Spawn(Injector));

            // A fresh run between the crafts must remove both the stored perk and any buff the
            // later craft would have granted.
            mode.StartFreshGamemode();
            Craft(Amalgamator, Magic, Spawn(Power), Spawn(Power), Spawn(Pestle));

            Assert.Null(player.GetPerk("amalgamator_craft_buff_perk"));
            Assert.Empty(player.curBuffs.currentBuffs);
        }

        [Fact]
        public void ARecipeNoteOnAnItemListsItsRecipesAndKeepsTheItem()
        {
            // The note is consumed and rewritten as recipe notes for the reagent, while the
            // reagent itself is kept.
            Item_Object paper = Spawn("Item_Note_01"), reagent = Spawn(Power);

            Item_Object note = Assert.Single(Craft(Amalgamator, "Item_Note_01", paper, reagent));

            Assert.True(paper == null && reagent != null);
            Assert.Equal("Power Reagent Recipe Notes", note.itemData.itemName);
            Assert.StartsWith("Power Reagent recipes\n\n1. ", note.itemData.GetFirstDataStringByType("text", false));
        }

        [Fact]
        public void TheDemalgamatorTurnsAnItemBackIntoWhatARecipeMadeItFrom()
        {
            Item_Object magic = Spawn(Magic);

            // The demalgamator reverses the magic recipe, so outputs are searched under the Power
            // id: one magic reagent gives two power reagents.
            Item_Object[] made = Craft("Item_Demalgamator", Power, magic);

            Assert.True(magic == null);
            Assert.Equal(2, made.Length);
        }

        [Fact]
        public void AFoodBarWithAPitonAndAPowerReagentBecomesAnAnchorBarThatGivesItsOwnBuffWhenEaten()
        {
            Item_Object bar = Spawn(FoodBar);

            Item_Object made = Assert.Single(Craft(Amalgamator, FoodBar, bar, Spawn("Item_Piton"), Spawn(Power)));
            Assert.True(bar == null);
            Assert.Equal("Anchor Bar", made.itemData.itemName);
            InHand<HandItem_Food>(made.itemData).Eat();

            // Eating the Anchor Bar gives 2 addPitonSecure and 1 addStillGripStrength, with no
            // addClimb at all.
            Assert.Equal((2f, 1f, 0f), (player.curBuffs.GetBuff("addPitonSecure"), player.curBuffs.GetBuff("addStillGripStrength"), player.curBuffs.GetBuff("addClimb")));
        }

        [Fact]
        public void AnInjectorWithABodyAndAPowerReagentBecomesARabbitInjector()
        {
            Item_Object made = Assert.Single(Craft(Amalgamator, Injector, Spawn(Injector), Spawn(Body), Spawn(Power)));
            Assert.Equal("Rabbit Injector", made.itemData.itemName);
            InHand<HandItem_Buff>(made.itemData).Activate();

            // The Rabbit Injector gives one extra jump and 0.5 stamina after an extra jump, but no
            // plain addStamina.
            Assert.Equal((1f, 0.5f, 0f), (player.curBuffs.GetBuff("addExtraJumps"), player.curBuffs.GetBuff("addStaminaAfterExtraJump"), player.curBuffs.GetBuff("addStamina")));
        }

        [Fact]
        public void PitonsCraftedWithAPowerReagentComeBackDoubledYellowAndBoosting()
        {
            // Two pitons with one power reagent must come back as four.
            Item_Object[] made = Craft(Amalgamator, "Item_Piton", Spawn("Item_Piton"), Spawn("Item_Piton"), Spawn(Power));

            Assert.Equal(4, made.Length);
            Assert.All(made, piton => Assert.Contains("AwakenedPitonJumpBoost=1", piton.itemData.data));
            // The colour is stored as the RGBA hex string that ColorUtility.ToHtmlStringRGBA
            // produces for yellow.
            Assert.All(made, piton => Assert.Contains("AwakenedVariantColor=" + ColorUtility.ToHtmlStringRGBA(Color.yellow), piton.itemData.data));
        }

        [Fact]
        public void ABlinkEyeWithTwoTimeReagentsBecomesAGreenEyeThatBlinksATenthAsFar()
        {
            Item_Object made = Assert.Single(Craft(Amalgamator, "Item_BlinkEye", Spawn("Item_BlinkEye"), Spawn(Time), Spawn(Time)));

            // Blink distance is compared to four decimal places.
            Assert.Equal(1f, InHand<HandItem_BlinkEye>(made.itemData).blinkDistance, 4);
        }

        [Fact]
        public void ACraftcubeThePestleAndASoulReagentMakeTheDemalgamatorUsingUpThePestle()
        {
            Item_Object pestle = Spawn(Pestle);

            // The craftcube, the pestle and a soul reagent make exactly one demalgamator, and the
            // pestle must be gone afterwards.
            Assert.Single(Craft(Amalgamator, "Item_Demalgamator", Spawn("Item_Artifact_Craftcube"), pestle, Spawn(Soul)));

            Assert.True(pestle == null);
        }

        // Infused guns

        [Fact]
        public void ACapacityInfusedGunHasAFixedMagazineWithItsSavedAmmoClamped()
        {
            // The infusions give a capacity of 3, tier 2 and saved ammo 5, and the asset values
            // below are set to conflict with them.
            var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[0], "AwakenedAmmoCapacity=3", "AwakenedAmmoTier=2", "ammo=5");
            gun.maxAmmo = 8;
            gun.canReload = gun.destroyItemAfterShoot = gun.dropOnlyItemAfterShoot = true;

            // Initialize lets capacity 3 override maxAmmo 8 and the tier, clamps saved ammo 5 to 3
            // and writes it back as "ammo=3", forces ammo use on, and switches off reloading and
            // both destroy-after-shoot options.
            gun.Initialize(gun.item, player.hands[0]);

            Assert.Equal((true, false, false, false), (gun.useAmmo, gun.canReload, gun.destroyItemAfterShoot, gun.dropOnlyItemAfterShoot));
            Assert.Equal((3, 3, "3"), (gun.maxAmmo, Ammo(gun), gun.item.GetFirstDataStringByType("ammo", false)));
        }

        [Fact]
        public void AnAmmoTierMultipliesTheMagazineFromTierTwoAndFillsItAtTierOne()
        {
            // Tier 2 without a capacity doubles both the magazine and the fill per ammo: maxAmmo 6
            // becomes 12 and fillAmountPerAmmo 2 becomes 4, with the magazine left empty. Tier 1
            // keeps maxAmmo 6 but fills it, so ammo and the saved "ammo" string both read 6.
            var doubled = Placeholders.HandItem<HandItem_Shoot>(player.hands[0], "AwakenedAmmoTier=2");
            var filled = Placeholders.HandItem<HandItem_Shoot>(player.hands[1], "AwakenedAmmoTier=1");
            doubled.maxAmmo = filled.maxAmmo = 6;
            doubled.fillAmountPerAmmo = 2;

            doubled.Initialize(doubled.item, player.hands[0]);
            filled.Initialize(filled.item, player.hands[1]);

            Assert.Equal((12, 4, 0), (doubled.maxAmmo, doubled.fillAmountPerAmmo, Ammo(doubled)));
            Assert.Equal((6, 6, "6"), (filled.maxAmmo, Ammo(filled), filled.item.GetFirstDataStringByType("ammo", false)));
        }

        [Fact]
        public void DestroyingACapacityGunWithAmmoLeftPutsItBackInAFreeHand()
        {
            Item gun = CapacityGun(2);
            // The gun starts in the bag, not in a hand.
            inventory.AddItemToInventoryCenter(gun);

            // Destroy with ammo left is cancelled: the gun stays alive, leaves the bag, goes to
            // the free left hand and keeps its 2 rounds.
            gun.Destroy(true);

            Assert.False(gun.hasBeenDestroyed);
            Assert.Same(gun, player.hands[0].inventoryHand.currentItem);
            Assert.DoesNotContain(gun, inventory.bagItems);
            Assert.Equal(2, Ammo((HandItem_Shoot)gun.GetHandItem()));
        }

        [Fact]
        public void AKeptGunStaysInItsHandElseGoesToAPouchElseToTheBag()
        {
            // Four guns with ammo left; held and other fill both hands, so no hand is free for
            // pouched or bagged, which are in no inventory before Destroy.
            Item held = CapacityGun(1), other = CapacityGun(1), pouched = CapacityGun(1), bagged = CapacityGun(1);
            inventory.AddItemToHand(held, player.hands[0]);
            inventory.AddItemToHand(other, player.hands[1]);
            // Marking the held gun used checks that keeping it resets the flag.
            held.GetHandItem().used = true;
            // A one-slot pouch takes the first gun without a hand, so the next one has to go to
            // the bag.
            var pouch = new Inventory.Pouch { capacity = 1 };
            inventory.pockets.Add(new Inventory.Pocket { pouch = pouch });

            // Order matters: held keeps its hand, pouched fills the single pouch slot, and bagged
            // then finds the pouch full.
            foreach (Item gun in new[] { held, pouched, bagged }) gun.Destroy(true);

            Assert.Same(held, player.hands[0].inventoryHand.currentItem);
            Assert.False(held.GetHandItem().used);
            Assert.Equal(new[] { pouched }, pouch.items);
            Assert.Equal(new[] { bagged }, inventory.bagItems);
        }

        [Fact]
        public void ACapacityGunWithNoAmmoLeftIsDestroyed()
        {
            // With ammo 0 the ordinary destroy runs, leaving the gun in no hand and not in the
            // bag.
            Item gun = CapacityGun(0);
            inventory.AddItemToInventoryCenter(gun);

            gun.Destroy(true);

            Assert.True(gun.hasBeenDestroyed);
            Assert.Empty(inventory.bagItems);
            Assert.Null(player.hands[0].inventoryHand.currentItem);
        }

        // Soul item return

        [Fact]
        public void ADestroyedSoulItemComesBackToTheBagTwoMinutesLater()
        {
            // The item is never put in the inventory; the return flag alone brings it back to the
            // bag.
            Item item = Placeholders.SpawnItem("Item_Piton");
            item.data.Add("AwakenedSoulItemReturn=1");

            // After 119 seconds the bag must still be empty; three more seconds pass the
            // two-minute mark.
            item.Destroy(true);
            Engine.Run(119f, 0.5f);
            Assert.Empty(inventory.bagItems);
            Engine.Run(3f, 0.5f);

            Item returned = Assert.Single(inventory.bagItems);
            Assert.Equal("Item_Piton", returned.prefabName);
            Assert.Equal(item.data, returned.data);
            // The returned copy has the same prefab and data, and the return perk recorded by
            // GetOldPerks is no longer found on the player once it has fired.
            Assert.Null(player.GetPerk(player.GetOldPerks().Single().id));
        }

        [Fact]
        public void OnlyTheFirstDestroyOfAFlaggedItemGivesAReturnPerk()
        {
            Item flagged = Placeholders.SpawnItem("Item_Piton"), plain = Placeholders.SpawnItem("Item_Piton");
            flagged.data.Add("AwakenedSoulItemReturn=1");

            // A second destroy of the same item and a destroy of an unflagged item must add no
            // further return, so only one item appears after 125 seconds.
            flagged.Destroy(true);
            flagged.Destroy(true);
            plain.Destroy(true);
            Engine.Run(125f, 0.5f);

            Assert.Single(inventory.bagItems);
        }

        // Infusions at use

        [Fact]
        public void AnInjectorInfusedWithPowerHasItsBuffStrengthenedOnceInTheHand()
        {
            // The multiplier is 1.5 on a stock injector whose first buff amount is 1.
            Item injector = Placeholders.SpawnItem(Injector);
            injector.data.Add("AwakenedBuffValueMultiplier=1.5");

            // The extra Initialize after InHand checks the multiplier is applied once, giving 1.5
            // rather than 1.5 × 1.5.
            var hand = InHand<HandItem_Buff>(injector);
            hand.Initialize(injector, player.hands[0]);

            Assert.Equal((1.5f, 1.5f), (hand.buff.buffs[0].amount, hand.buff.buffs[0].maxAmount));
            // The prefab's asset must keep amount 1, so the multiplier works on the item's own
            // hand item and not on the shared asset.
            Assert.Equal(1f, ((HandItem_Buff)CL_AssetManager.GetItemObjectPrefab(Injector).itemData.handItemAsset).buff.buffs[0].amount);
        }

        [Fact]
        public void ReachAndRangeInfusionsLengthenGrapplesAndTheBlinkEye()
        {
            var grapple = Placeholders.HandItem<HandItem_Shoot_Grapple>(player.hands[0], "AwakenedReachBonus=5", "AwakenedRangeMultiplier=1.5");
            var hook = Placeholders.HandItem<HandItem_GrapplingHook>(player.hands[0], "AwakenedReachBonus=5", "AwakenedRangeMultiplier=1.5");
            var blink = Placeholders.HandItem<HandItem_BlinkEye>(player.hands[0], "AwakenedRangeMultiplier=1.5");
            grapple.maxProjectileRange = hook.grappleDistance = blink.blinkDistance = 30f;

            foreach (HandItem handItem in new HandItem[] { grapple, hook, blink }) handItem.Initialize(handItem.item, player.hands[0]);

            // Reach adds before range multiplies: grapple (30 + 5) × 1.5 = 52.5; the grappling
            // hook takes only the reach bonus, 30 + 5 = 35; the blink eye takes only the
            // multiplier, 30 × 1.5 = 45.
            Assert.Equal((52.5f, 35f, 45f), (grapple.maxProjectileRange, hook.grappleDistance, blink.blinkDistance));
        }

        [Fact]
        public void ARapierInfusedWithMagicDashesFurtherAndWithSoulDashesWithoutStrain()
        {
            var magic = Placeholders.HandItem<HandItem_Melee_Rapier>(player.hands[0], "AwakenedDashMultiplier=1.5");
            var soul = Placeholders.HandItem<HandItem_Melee_Rapier>(player.hands[1], "AwakenedDashCooldown=1");
            magic.dashForce = soul.dashForce = 10f;
            magic.strainOnCharge = soul.strainOnCharge = 0.3f;

            magic.Initialize(magic.item, player.hands[0]);
            soul.Initialize(soul.item, player.hands[1]);

            // Magic multiplies dash force 10 × 1.5 = 15 and keeps strain 0.3; soul keeps force 10
            // and removes the strain.
            Assert.Equal((15f, 0.3f, 10f, 0f), (magic.dashForce, magic.strainOnCharge, soul.dashForce, soul.strainOnCharge));
        }

        [Fact]
        public void MagicAndPowerRecoilMultiplyOnceEach()
        {
            var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[0], "AwakenedRecoilMultiplier=1.5", "AwakenedPowerRecoilMultiplier=2");
            gun.recoil = 2f;

            // Two Initialize calls must not compound: 2 × 1.5 × 2 = 6, whereas applying both
            // multipliers twice would give 18.
            gun.Initialize(gun.item, player.hands[0]);
            gun.Initialize(gun.item, player.hands[0]);

            Assert.Equal(6f, gun.recoil);
        }

        [Fact]
        public void AnAutoReloadingHandgunHasItsMagazineHalvedAndRechargesOnItsInterval()
        {
            var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[0], "AwakenedAutoReload=15");
            // The prefab name is set to the handgun so the handgun auto-reload handling applies.
            gun.item.prefabName = "Item_Handgun";
            gun.maxAmmo = 7;
            gun.fillAmountPerAmmo = 4;

            gun.Initialize(gun.item, player.hands[0]);
            // Runs just past one 15-second interval.
            Engine.Run(15.5f, 0.5f);

            // maxAmmo 7 halves to 3 and fillAmountPerAmmo 4 to 2, the integer halving dropping the
            // remainder; after one interval the magazine is full at 3.
            Assert.Equal((3, 2, 3), (gun.maxAmmo, gun.fillAmountPerAmmo, Ammo(gun)));
            Assert.Equal(15f, gun.GetComponent<AutoReloadHandItem>().Interval);
        }

        [Fact]
        public void TheAmalgamatedInjectorGivesItsBuffsForTheirStoredDurations()
        {
            // Same two injectors as the crafting test: one plain, one with a time step.
            Item_Object made = Craft(Amalgamator, "Item_AmalgamatedInjector", Spawn(Injector), Spawn(Injector, "AwakenedBuffTimeSteps=1")).Single();

            InHand<HandItem_Buff>(made.itemData).Activate();

            // Activating gives two buffs lasting 1.2 and 1.8 seconds, and their stamina adds up to
            // 1.2 + 1.2 = 2.4.
            Assert.Equal(new[] { 1.2f, 1.8f }, player.curBuffs.currentBuffs.Select(b => b.buffTime).OrderBy(t => t), new FloatTolerance());
            Assert.Equal(2.4f, player.curBuffs.GetBuff("addStamina"), 4);
        }

        [Fact]
        public void AnInfusedBuffItemLastsOneAndAHalfTimesLongerForEachTimeStep()
        {
            Item injector = Placeholders.SpawnItem(Injector);
            injector.data.Add("AwakenedBuffTimeSteps=2");

            InHand<HandItem_Buff>(injector).Activate();

            // The expected 2.25 is 1.5 squared, one factor per time step.
            Assert.Equal(2.25f, player.curBuffs.currentBuffs.Single().buffTime, 4);
        }

        [Fact]
        public void AStudentsFoodGivesNoGripButAnInfusedFoodBuffLastsLonger()
        {
            Item food = Placeholders.SpawnItem(FoodBar);
            food.data.Add("AwakenedBuffTimeSteps=1");
            var bar = InHand<HandItem_Food>(food);
            // Grip starts at 0.2; a normal eat adds 0.5 to reach 0.7, and the one time step gives
            // a buff time of 1.5.
            player.hands[0].gripStrength = 0.2f;
            bar.Eat();
            Assert.Equal((0.7f, 1.5f), (player.hands[0].gripStrength, player.curBuffs.currentBuffs.Single().buffTime));

            // Turning on the Student setting needs a fresh run to take effect; eating then leaves
            // the grip at 0.2 while gripAmountAdded still reads 0.5 afterwards.
            StatManager.saveData.SetSetting(mode.gamemodeName, "Student", true);
            mode.StartFreshGamemode();
            player.hands[0].gripStrength = 0.2f;
            bar.Eat();

            Assert.Equal((0.2f, 0.5f), (player.hands[0].gripStrength, bar.gripAmountAdded));
        }

        [Fact]
        public void AStudentsFoodGetsItsGripBackWhenEatingFails()
        {
            StatManager.saveData.SetSetting(mode.gamemodeName, "Student", true);
            mode.StartFreshGamemode();
            var bar = InHand<HandItem_Food>(Placeholders.SpawnItem(FoodBar));
            // Clearing curBuffs makes Eat throw partway, and the grip amount must still be back at
            // 0.5 after the failure.
            player.curBuffs = null;

            Assert.Throws<NullReferenceException>(() => bar.Eat());

            Assert.Equal(0.5f, bar.gripAmountAdded);
        }

        [Fact]
        public void HoveringAnAmalgamatedInjectorDescribesItsBuffsAndDurations()
        {
            // A UI manager must exist for OnHover to write a description into.
            CL_UIManager ui = new GameObject("UI").AddComponent<CL_UIManager>();
            Item_Object made = Craft(Amalgamator, "Item_AmalgamatedInjector", Spawn(Injector), Spawn(Injector)).Single();

            made.OnHover();

            // The description holds the bold name, the combined stamina +2.4, the durations line
            // and the grey trailer.
            Assert.Equal("<b>Amalgamated Injector</b>\naddStamina: +2.4\nBuff durations: 48 seconds\n<color=grey>Something's different..</color>", ui.description);
        }

        [Fact]
        public void HoveringShowsInfusionsThenCraftingItemsThenTheName()
        {
            CL_UIManager ui = new GameObject("UI").AddComponent<CL_UIManager>();
            var texts = new List<string>();
            // Three hovers: an infused piton, a time reagent and a plain piton.
            foreach (Item_Object item in new[] { Spawn("Item_Piton", "AwakenedAmmoCapacity=2", "AwakenedSoulItemReturn=1"), Spawn(Time), Spawn("Item_Piton") })
            {
                item.OnHover();
                texts.Add(ui.description);
            }

            // The infused piton lists each infusion below its bold name before the grey trailer; a
            // crafting item starts with its coloured reagent text; a plain item shows only its
            // name.
            Assert.Equal("<b>Item_Piton</b>\nAdded ammunition capacity: 2\nReturns two minutes after destruction\n<color=grey>Something's different..</color>", texts[0]);
            Assert.StartsWith(" <color=#A6FF2E>Time Reagent. </color>", texts[1]);
            Assert.Equal("Item_Piton", texts[2]);
        }

        /// <summary>
        /// Compares floats within 1e-4 for the collection asserts; GetHashCode returns 0 for every
        /// value so values equal within tolerance never fall into different hash buckets and Equals
        /// always decides.
        /// </summary>
        sealed class FloatTolerance : IEqualityComparer<float>
        {
            public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-4f;
            public int GetHashCode(float obj) => 0;
        }
    }
}
