/*
 * Covers UnseenPlayerInteractionTracker, whose static fields hold the last item the player
 * dropped, the last prop tossed and the last entity the player hit. Each field comes with a
 * version counter that goes up by one for every record. The constructor zeroes all six statics
 * because they persist between facts, then creates a player and an asset manager. Each fact
 * performs one game action and reads the tracker. The last two facts check that only a death
 * tagged "unseen" changes the score screen's death text.
 */
using System.Collections.Generic;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Xunit;

namespace WelveRel.Tests
{
    public class UnseenPlayerInteractionTests
    {
        readonly ENT_Player player;

        public UnseenPlayerInteractionTests()
        {
            _ = Host.Plugin;
            // These statics are shared by every instance, so a value left by an earlier fact would
            // make the null and zero checks below fail.
            UnseenPlayerInteractionTracker.droppedItem = null;
            UnseenPlayerInteractionTracker.tossedProp = null;
            UnseenPlayerInteractionTracker.hitEntity = null;
            UnseenPlayerInteractionTracker.droppedItemVersion = 0;
            UnseenPlayerInteractionTracker.tossedPropVersion = 0;
            UnseenPlayerInteractionTracker.hitEntityVersion = 0;
            player = new GameObject("Player").AddComponent<ENT_Player>();
            Placeholders.AddAssetManager();
        }

        [Fact]
        public void DroppingAnItemRecordsItsWorldObject()
        {
            var inventory = new GameObject("Inventory").AddComponent<Inventory>();
            Item item = Placeholders.SpawnItem("Item_Piton");

            inventory.DropItemIntoWorld(item);

            Assert.NotNull(item.GetDropObject(false));
            Assert.Same(item.GetDropObject(false), UnseenPlayerInteractionTracker.droppedItem);
            // One drop raises the version from 0 to 1.
            Assert.Equal(1, UnseenPlayerInteractionTracker.droppedItemVersion);
        }

        [Fact]
        public void DropsFromAnotherInventoryAreNotRecorded()
        {
            var other = new GameObject("Other").AddComponent<Inventory>();
            // Two inventories now exist, and the drop below comes from the one created first. The
            // fact shows that not every inventory's drops are recorded.
            new GameObject("Inventory").AddComponent<Inventory>();

            other.DropItemIntoWorld(Placeholders.SpawnItem("Item_Piton"));

            Assert.Null(UnseenPlayerInteractionTracker.droppedItem);
        }

        [Fact]
        public void TossingAPropRecordsItsRigidbody()
        {
            var prop = new GameObject("Crate", typeof(Rigidbody)).AddComponent<CL_Prop>();
            // The prop is set as hands[1]'s grab target directly, without an actual grab.
            player.hands[1].grabTarget = prop;

            player.DropGrabbedProp(1);

            // Dropping clears the hand's target, and the tracker records the prop's Rigidbody
            // rather than the prop itself.
            Assert.Null(player.hands[1].grabTarget);
            Assert.Same(prop.GetComponent<Rigidbody>(), UnseenPlayerInteractionTracker.tossedProp);
            Assert.Equal(1, UnseenPlayerInteractionTracker.tossedPropVersion);
        }

        [Fact]
        public void DroppingFromAnEmptyHandRecordsNothing()
        {
            // The hand holds nothing, so neither the prop nor the version changes.
            player.DropGrabbedProp(0);

            Assert.Null(UnseenPlayerInteractionTracker.tossedProp);
            Assert.Equal(0, UnseenPlayerInteractionTracker.tossedPropVersion);
        }

        [Fact]
        public void HittingAnEntityRecordsIt()
        {
            var denizen = new GameObject("Denizen").AddComponent<GameEntity>();

            denizen.Damage(new Damageable.DamageInfo { sourceEntity = player });

            Assert.Same(denizen, UnseenPlayerInteractionTracker.hitEntity);
            Assert.Equal(1, UnseenPlayerInteractionTracker.hitEntityVersion);
        }

        [Fact]
        public void OnlyPlayerHitsOnOtherEntitiesCount()
        {
            var denizen = new GameObject("Denizen").AddComponent<GameEntity>();
            var other = new GameObject("Other").AddComponent<GameEntity>();

            // Damage from another entity is not recorded, and neither is the player damaging
            // itself.
            denizen.Damage(new Damageable.DamageInfo { sourceEntity = other });
            Assert.Null(UnseenPlayerInteractionTracker.hitEntity);
            player.Damage(new Damageable.DamageInfo { sourceEntity = player });
            Assert.Null(UnseenPlayerInteractionTracker.hitEntity);

            // The player's game object as the source also counts, and so does a bare "player" tag
            // with no source at all. The later record replaces the earlier one, and the version
            // counts both, giving 2.
            denizen.Damage(new Damageable.DamageInfo { sourceObject = player.gameObject });
            other.Damage(new Damageable.DamageInfo { tags = new List<string> { "player" } });
            Assert.Same(other, UnseenPlayerInteractionTracker.hitEntity);
            Assert.Equal(2, UnseenPlayerInteractionTracker.hitEntityVersion);
        }

        [Fact]
        public void DeathByTheUnseenShowsInspected()
        {
            CL_GameManager gameManager = Placeholders.GameManager();

            player.Kill("damage", new Damageable.DamageInfo { tags = new List<string> { "unseen" } });

            // A death tagged "unseen" replaces the score screen's death text with "Inspected".
            Assert.Equal("Inspected", gameManager.statManager.GetScoreScreen(false).deathText);
        }

        [Fact]
        public void OtherDeathsKeepTheirText()
        {
            CL_GameManager gameManager = Placeholders.GameManager();

            player.Kill("damage", new Damageable.DamageInfo());
            // An untagged death leaves the death text null.
            Assert.Null(gameManager.statManager.GetScoreScreen(false).deathText);

            // With no statManager, the unseen death below must complete without throwing. That is
            // the only thing the fact checks at this point.
            gameManager.statManager = null;
            player.Kill("damage", new Damageable.DamageInfo { tags = new List<string> { "unseen" } });
        }
    }
}
