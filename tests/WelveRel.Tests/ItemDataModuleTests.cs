/*
 * Tests how strings in an item's data list drive gameplay: a soul item's template comes back to
 * the inventory after a delay, a gun reloads on a timer, rebar strain is pinned, flags are parsed,
 * a rapier resets its dash cooldown, and exhausted hands get a grab delay. Each test builds
 * objects through Placeholders, moves time forward with Engine.Step or Engine.Run, and reads
 * private fields through AccessTools reflection. The constructor clears static state so that one
 * test cannot affect the next, and Dispose destroys every GameObject registered through Made.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class ItemDataModuleTests : IDisposable
    {
        /// <summary>
        /// GameObjects registered through Made, all destroyed in Dispose.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();

        public ItemDataModuleTests()
        {
            // Reads Host.Plugin before each test, so whatever its getter sets up is in place
            // first.
            _ = Host.Plugin;
            // Clears the static inventory so a previous test's inventory is never found, which
            // SoulItemWaitsForAnInventory depends on; the next line empties the static
            // ExhaustedHands set for the same reason.
            Inventory.instance = null;
            ((HashSet<ENT_Player.Hand>)AccessTools.Field(typeof(AutoReloadHandItem), "ExhaustedHands").GetValue(null)).Clear();
        }

        public void Dispose()
        {
            foreach (GameObject g in made) Object.DestroyImmediate(g);
        }

        T Made<T>(T component) where T : Component
        {
            made.Add(component.gameObject);
            return component;
        }

        [Fact]
        public void SoulItemReturnsItsTemplateOnceAfterTwoMinutes()
        {
            Inventory inventory = Made(Placeholders.AddInventory());
            var template = new Item { data = { "uses=2" } };
            var module = new SoulItemReturnModule { Template = template };
            module.Initialize(ScriptableObject.CreateInstance<Perk>(), true);

            // 119 one-second steps stay under the two-minute delay, so nothing may be returned
            // yet.
            for (int second = 0; second < 119; second++) { Engine.Step(1f); module.Update(); }
            Assert.Empty(inventory.bagItems);

            // Five more steps bring the total to 124 s; Single after five updates shows the item
            // is returned once, not on every update past the delay.
            for (int second = 0; second < 5; second++) { Engine.Step(1f); module.Update(); }
            Item returned = Assert.Single(inventory.bagItems);
            // The returned item is a new Item whose data equals the template's.
            Assert.NotSame(template, returned);
            Assert.Equal(template.data, returned.data);
        }

        [Fact]
        public void SoulItemWaitsForAnInventory()
        {
            var module = new SoulItemReturnModule { Template = new Item() };
            module.Initialize(ScriptableObject.CreateInstance<Perk>(), true);
            // The 130 s run passes the delay with no inventory present; the item is not dropped,
            // and it arrives on the first Update once an inventory exists.
            for (int second = 0; second < 130; second++) { Engine.Step(1f); module.Update(); }

            Inventory inventory = Made(Placeholders.AddInventory());
            module.Update();

            Assert.Single(inventory.bagItems);
        }

        [Fact]
        public void AutoReloadRechargesTheGunEveryInterval()
        {
            var gun = Made(Placeholders.HandItem<HandItem_Shoot>(new ENT_Player.Hand()));
            gun.maxAmmo = 5;
            var reload = gun.gameObject.AddComponent<AutoReloadHandItem>();
            reload.Shoot = gun;
            reload.Interval = 30f;
            var ammo = AccessTools.Field(typeof(HandItem_Shoot), "ammo");

            // Run(29f, 1f) ends before the 30 s interval, so ammo is still 0; two more seconds
            // cross it and ammo refills to maxAmmo, 5.
            Engine.Run(29f, 1f);
            Assert.Equal(0, ammo.GetValue(gun));
            Engine.Run(2f, 1f);
            Assert.Equal(5, ammo.GetValue(gun));

            ammo.SetValue(gun, 1);
            // With ammo set to 1, 25 s after the refill near 30 s is still short of 60 s, so ammo
            // stays 1; five more seconds pass 60 s and refill it, which shows the timer restarts
            // at each refill.
            Engine.Run(25f, 1f);
            Assert.Equal(1, ammo.GetValue(gun));
            Engine.Run(5f, 1f);
            Assert.Equal(5, ammo.GetValue(gun));
        }

        [Fact]
        public void ReturningRebarKeepsTheStrainOfANoOverheatItemAtOne()
        {
            var flagged = new Item { data = { "strain=0.4", "AwakenedNoOverheat=1" } };
            var plain = new Item { data = { "strain=0.4", "AwakenedNoOverheat=0" } };
            foreach (Item source in new[] { flagged, plain })
            {
                var rebar = Made(new GameObject("Rebar").AddComponent<Projectile_ReturnRebar>());
                AccessTools.Field(typeof(Projectile), "sourceItem").SetValue(rebar, source);
            }

            // One step lets both rebars act; only the positive AwakenedNoOverheat value pins
            // strain to 1, because "=0" does not count as a flag.
            Engine.Step();

            Assert.Equal("strain=1", flagged.data[0]);
            Assert.Equal("strain=0.4", plain.data[0]);
        }

        [Fact]
        public void FlagsNeedTheirOwnKeyAndAPositiveNumber()
        {
            // The key must match exactly before '=', and values that are not numbers or are
            // negative do not set the flag.
            Assert.False(SoulPatchData.HasFlag(new Item { data = { "AwakenedDashCooldownX=1", "AwakenedDashCooldown=abc", "AwakenedDashCooldown=-2" } }, "AwakenedDashCooldown"));
            // Null entries are skipped, and one positive value among several is enough even though
            // "=0" alone would not be.
            Assert.True(SoulPatchData.HasFlag(new Item { data = { null, "AwakenedDashCooldown=0", "AwakenedDashCooldown=0.5" } }, "AwakenedDashCooldown"));
            // A null data list gives false instead of throwing.
            Assert.False(SoulPatchData.HasFlag(new Item { data = null }, "AwakenedDashCooldown"));
        }

        [Fact]
        public void FlaggedRapierResetsTheSharedDashCooldown()
        {
            var lastDashTime = AccessTools.Field(typeof(HandItem_Melee_Rapier), "lastDashTime");
            // lastDashTime is static and shared by all rapiers; setting it to 5 makes a reset to 0
            // visible.
            lastDashTime.SetValue(null, 5f);
            var rapier = Made(Placeholders.HandItem<HandItem_Melee_Rapier>(new ENT_Player.Hand()));

            Engine.Step();
            Assert.Equal(5f, lastDashTime.GetValue(null));

            // The flag is added after the rapier exists, which shows it is read on each step
            // rather than once.
            rapier.item.data.Add("AwakenedDashCooldown=1");
            Engine.Step();
            Assert.Equal(0f, lastDashTime.GetValue(null));
        }

        [Fact]
        public void ExhaustedHandKeepsItsGrabDelayUntilTheGripRecovers()
        {
            ENT_Player player = Made(Placeholders.Player());
            ENT_Player.Hand hand = player.hands[0];
            // At grip 0.05 the first call leaves grabWait at 0 and only the second sets it to
            // 0.11.
            hand.gripStrength = 0.05f;

            player.HandStamina(hand);
            Assert.Equal(0f, hand.grabWait);
            player.HandStamina(hand);
            Assert.Equal(0.11f, hand.grabWait);

            // Raising grip to 0.5 for one call clears the exhausted state, so the next low-grip
            // call gives no delay again.
            hand.gripStrength = 0.5f;
            hand.grabWait = 0f;
            player.HandStamina(hand);
            hand.gripStrength = 0.05f;
            player.HandStamina(hand);
            Assert.Equal(0f, hand.grabWait);
        }
    }
}
