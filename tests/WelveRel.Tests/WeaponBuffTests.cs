/*
 * Tests how buffs applied to a placeholder player change weapon behaviour: gun and melee animation
 * speed, recoil pushes from shooting and hitting, and grip damage. Each test gets a fresh player
 * from the constructor, attaches a hand item, applies buffs through the Buff helper, then steps a
 * frame or triggers an action and checks the result. Dispose destroys every hand item and the
 * player so no objects carry over between tests.
 */
using System;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class WeaponBuffTests : IDisposable
    {
        readonly ENT_Player player;

        public WeaponBuffTests()
        {
            // The value is discarded; only the property access matters, and it happens before the
            // player is built.
            _ = Host.Plugin;
            player = Placeholders.Player();
        }

        public void Dispose()
        {
            // Hand items are found by type rather than through the player, so any item a test
            // created is removed.
            foreach (HandItem handItem in Object.FindObjectsOfType<HandItem>()) Object.DestroyImmediate(handItem.gameObject);
            Object.DestroyImmediate(player.gameObject);
        }

        void Buff(string id, float amount)
        {
            var container = new BuffContainer { id = id };
            container.buffs.Add(new BuffContainer.Buff { id = id, amount = amount });
            player.Buff(container);
        }

        [Fact]
        public void GunAnimationRunsAtTheSpeedTheBuffsGive()
        {
            var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[1]);
            Buff("weaponSpeedUp", 0.5f);
            Buff("weaponSpeedDown", 0.2f);

            Engine.Step();

            // The expected 1.3 matches 1 + 0.5 from the speed-up buff - 0.2 from the speed-down
            // buff.
            Assert.Equal(1.3f, gun.anim.speed, 4);
        }

        [Fact]
        public void MeleeSlowdownFollowsTheSwingAndStopsAtTheFloor()
        {
            var sword = Placeholders.HandItem<HandItem_Melee>(player.hands[1]);
            Buff("weaponSpeedDown", 0.5f);

            sword.anim.Play("Swing", 0, 0f);
            Engine.Step();
            Assert.Equal(0.04f, sword.anim.speed, 4);

            sword.anim.Play("Swing", 0, 2.05f);
            Engine.Step();
            Assert.Equal(1f, sword.anim.speed, 4);
        }

        [Fact]
        public void ShootingPushesThePlayerOppositeTheView()
        {
            var gun = Placeholders.HandItem<HandItem_Shoot>(player.hands[1]);
            // A 90 degree yaw points the view along positive x, so the expected push is along
            // negative x.
            player.cam.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Buff("weaponRecoil", 2f);

            gun.Shoot();

            Assert.True(player.velocity == new Vector3(-2f, 0f, 0f), player.velocity.ToString());
        }

        [Fact]
        public void MeleeHitRecoilIsScaledAndNeedsAPositiveBuff()
        {
            var sword = Placeholders.HandItem<HandItem_Melee>(player.hands[1]);
            // A negative recoil buff must leave the player's velocity at zero.
            Buff("weaponRecoil", -1f);
            sword.Hit();
            Assert.True(player.velocity == Vector3.zero);

            Buff("weaponRecoil", 3f);
            sword.Hit();
            Assert.True(player.velocity == new Vector3(0f, 0f, -1.3f), player.velocity.ToString());
        }

        [Fact]
        public void IronGripKeepsTheGripFromDamage()
        {
            ENT_Player.Hand hand = player.hands[0];
            hand.DamageGripStrength(0.25f);
            Assert.Equal(0.75f, hand.gripStrength, 4);

            Buff("ironGrip", 1f);
            hand.DamageGripStrength(0.25f);
            Assert.Equal(0.75f, hand.gripStrength, 4);
        }
    }
}
