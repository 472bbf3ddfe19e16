/*
 * Checks that, with the Stoner setting on for Endless, items entering the inventory turn into rock
 * items. It also checks that the rock prefab is built from the rubble prefab's shooting hand item
 * when the gamemode initializes, and that using a rock fires a coloured projectile and uses the
 * rock up. The constructor replaces the save data, clears Stoner's private static assetRegistered
 * flag by reflection and turns the setting on. Most facts call mode.Initialize before anything
 * else. PickUp and Use then drive the inventory and a hand item the way the player would.
 */
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace WelveRel.Tests
{
    public class StonerTests
    {
        readonly M_Gamemode mode;

        public StonerTests()
        {
            _ = Host.Plugin;
            StatManager.saveData = new StatManager.SaveData();
            // The flag is static and outlives the instance, so it is cleared here so that each
            // fact's Initialize starts with no rock registered.
            typeof(Stoner).GetField("assetRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Placeholders.AddAssetManager();
            Placeholders.AddInventory();
            mode = Placeholders.AddGamemode("Endless");
            // The setting is stored per gamemode, under Endless.
            // ItemsPassThroughWhenStonerIsOffOrTheItemMakesNoRocks switches it off partway
            // through.
            StatManager.saveData.SetSetting("Endless", Stoner.SettingId, true);
        }

        /// <summary>
        /// This is the inventory's live list, so it reflects every later change. PickUp returns a
        /// snapshot of it instead.
        /// </summary>
        static System.Collections.Generic.List<Item> Bag => Inventory.instance.bagItems;

        static Item[] PickUp(string prefabName)
        {
            Inventory.instance.AddItemToInventoryScreen(Placeholders.SpawnItem(prefabName));
            // The snapshot contains the whole bag, including items picked up earlier, not only
            // what this item produced.
            return Bag.ToArray();
        }

        /// <summary>
        /// Returns null if the item's drop object has no RockComponent.
        /// </summary>
        static RockComponent RockOf(Item item) => item.GetDropObject(false).GetComponent<RockComponent>();

        /// <summary>Uses the rock from a hand, as the player does, and gives the projectile it fired.</summary>
        static Projectile Use(Item rock)
        {
            // The hand item is copied from the rock's asset and activated, and it is given the
            // rock item before use.
            var hand = (HandItem_Shoot)Object.Instantiate(rock.handItemAsset);
            hand.gameObject.SetActive(true);
            hand.item = rock;
            Projectile[] before = Object.FindObjectsOfType<Projectile>();
            hand.Use();
            Engine.Step();
            // Only projectiles that did not exist before Use are counted. Assert.Single fails if
            // the shot made none or more than one.
            return Assert.Single(Object.FindObjectsOfType<Projectile>().Except(before));
        }

        static Color ColorOf(Projectile projectile)
        {
            var block = new MaterialPropertyBlock();
            projectile.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_Color");
        }

        [Fact]
        public void AmmoEnteringTheInventoryBecomesTwelveRocks()
        {
            mode.Initialize();
            Item ammo = Placeholders.SpawnItem("Item_10mm_Ammo");

            Inventory.instance.AddItemToInventoryScreen(ammo);
            Engine.Step();

            Assert.Equal(12, Bag.Count);
            // Every rock has the rock prefab name, and each rock's RockComponent records the ammo
            // it came from.
            Assert.All(Bag, rock => Assert.Equal(Stoner.RockId, rock.prefabName));
            Assert.All(Bag, rock => Assert.Equal("Item_10mm_Ammo", RockOf(rock).rockId));
            // The ammo's world object has been destroyed, which Unity's == only reports after the
            // step above.
            Assert.True(ammo.GetDropObject(false) == null);
        }

        [Fact]
        public void GamemodeInitializeRegistersTheRockBuiltFromRubble()
        {
            mode.Initialize();

            Item_Object rock = CL_AssetManager.GetItemObjectPrefab(Stoner.RockId);
            var rubbleHand = (HandItem_Shoot)CL_AssetManager.GetItemObjectPrefab("Item_Rubble").itemData.handItemAsset;
            var hand = Assert.IsType<Item_Stoner_Rock>(rock.itemData.handItemAsset);
            Assert.Equal("Rock", rock.itemData.itemName);
            // The rock reuses the very projectile of the rubble's shooting hand item and does not
            // consume ammo.
            Assert.Same(rubbleHand.projectile, hand.projectile);
            Assert.False(hand.useAmmo);
            Assert.Equal(Stoner.RockId, rock.GetComponent<RockComponent>().rockId);
        }

        [Fact]
        public void WithoutRubbleTheRockIsBuiltOnALaterInitialize()
        {
            WKAssetDatabase database = CL_AssetManager.GetBaseAssetDatabase();
            GameObject rubble = database.itemPrefabs.Find(p => p.name == "Item_Rubble");
            // Rubble is taken out of the base database, and the asset lists are refreshed so that
            // Initialize cannot find it.
            database.itemPrefabs.Remove(rubble);
            CL_AssetManager.RefreshDatabaseList();
            mode.Initialize();
            Assert.True(CL_AssetManager.GetItemObjectPrefab(Stoner.RockId) == null);

            database.itemPrefabs.Add(rubble);
            CL_AssetManager.RefreshDatabaseList();
            // The second Initialize builds the rock, so a first attempt without rubble must not
            // count as registering it.
            mode.Initialize();

            Assert.True(CL_AssetManager.GetItemObjectPrefab(Stoner.RockId) != null);
        }

        [Fact]
        public void UsingARockFiresItAndUsesItUp()
        {
            mode.Initialize();
            Item rock = PickUp("Item_10mm_Ammo")[0];

            Projectile projectile = Use(rock);

            // A rock made from ammo fires a white projectile that can damage the player.
            Assert.Equal(Color.white, ColorOf(projectile));
            Assert.Contains("player", projectile.damageTags);
            // Of the 12 rocks the ammo made, one is used, and that very item leaves the bag and
            // loses its world object.
            Assert.Equal(11, Bag.Count);
            Assert.DoesNotContain(rock, Bag);
            Assert.True(rock.GetDropObject(false) == null);
        }

        [Fact]
        public void APitonRockFiresAHarpoonInThePitonColour()
        {
            mode.Initialize();
            Item[] rocks = PickUp("Item_Piton");

            Projectile projectile = Use(rocks[0]);

            // A piton yields 3 rocks, where ammo yields 12.
            Assert.Equal(3, rocks.Length);
            Assert.StartsWith("Projectile_Harpoon", projectile.name);
            Assert.Equal(0f, projectile.damage);
            Assert.Equal(new Color(0.55f, 0.7f, 1f), ColorOf(projectile));
        }

        [Fact]
        public void ItemsPassThroughWhenStonerIsOffOrTheItemMakesNoRocks()
        {
            mode.Initialize();
            // Single fails unless rubble stays one unchanged item, which shows rubble makes no
            // rocks.
            Item rubble = PickUp("Item_Rubble").Single();
            StatManager.saveData.SetSetting("Endless", Stoner.SettingId, false);

            Item ammo = PickUp("Item_10mm_Ammo").Last();

            // The bag keeps both items in pickup order, and the ammo is left as it is once the
            // setting is off.
            Assert.Equal(new[] { rubble, ammo }, Bag);
        }

        [Fact]
        public void RocksAndTheirSourcesKeepTheirRockComponent()
        {
            mode.Initialize();
            Item rock = PickUp("Item_Piton")[0];
            // OnFire is cleared so that the assertion below shows Load sets it again.
            RockOf(rock).OnFire = null;
            Item ammo = Placeholders.SpawnItem("Item_10mm_Ammo");

            rock.Load();
            // InitializeItemData alone gives the ammo a RockComponent with the handgun fire
            // action. The ammoAmount of 12 matches the 12 rocks ammo turns into.
            ammo.InitializeItemData(ammo.GetDropObject(false));

            Assert.Equal(Stoner.FirePiton, RockOf(rock).OnFire);
            Assert.Equal(Stoner.FireHandgun, RockOf(ammo).OnFire);
            Assert.Equal(12, RockOf(ammo).ammoAmount);
        }
    }
}
