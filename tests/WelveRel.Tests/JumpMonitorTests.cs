/*
 * Tests that PlayerImpulseMonitor measures a player's jump from launch to landing: launch speed,
 * flight time, displacements and the velocities they imply. A player CharacterController starts
 * one unit above a floor at height 0, and Fly moves it in 0.01 s frames under gravity of 9.81. The
 * constructor resets the monitor's static state so that each test starts from nothing.
 */
using System;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WelveRel.Tests
{
    public class JumpMonitorTests : IDisposable
    {
        const float Frame = 0.01f, Gravity = 9.81f;
        readonly BoxCollider floor;
        readonly CharacterController body;
        /// <summary>
        /// The test sets this to stand for a launch; it carries over between Fly calls.
        /// </summary>
        Vector3 velocity;

        public JumpMonitorTests()
        {
            _ = Host.Plugin;
            PlayerImpulseMonitor.Reset();
            floor = Placeholders.Floor(0f);
            body = Placeholders.Player().GetComponent<CharacterController>();
            body.transform.position = new Vector3(0f, 1f, 0f);
        }

        public void Dispose()
        {
            Object.DestroyImmediate(floor.gameObject);
            Object.DestroyImmediate(body.gameObject);
        }

        /// <summary>Moves the body as the player's movement does each frame: its velocity, pulled down by gravity.</summary>
        void Fly(float seconds)
        {
            for (float t = 0f; t < seconds; t += Frame)
            {
                Engine.Step(Frame);
                velocity.y -= Gravity * Frame;
                body.Move(velocity * Frame);
                // Zeroing the velocity on contact ends the flight at landing and keeps the body
                // resting on the floor.
                if (body.isGrounded) velocity = Vector3.zero;
            }
        }

        [Fact]
        public void AJumpIsMeasuredFromLaunchToLanding()
        {
            // A short stretch of ordinary movement comes before the launch, so the measured jump
            // begins at the velocity set next.
            Fly(0.1f);
            velocity = new Vector3(3f, 6f, 0f);
            Fly(2f);

            // From a vertical speed of 6, flight lasts about 2 × 6 / 9.81 ≈ 1.22 s, horizontal
            // travel is about 3 × 1.22 ≈ 3.67, and launch speed is √(9 + 36) ≈ 6.71; the landing
            // sits slightly below the launch height, so the vertical distance is a small negative
            // number.
            Assert.InRange(PlayerImpulseMonitor.LastRecordedLaunchSpeed, 6.6f, 6.75f);
            Assert.InRange(PlayerImpulseMonitor.LastFlightTime, 1.19f, 1.25f);
            Assert.InRange(PlayerImpulseMonitor.LastActualHorizontalDist, 3.55f, 3.75f);
            Assert.InRange(PlayerImpulseMonitor.LastActualVerticalDist, -0.07f, -0.05f);
            Assert.InRange(PlayerImpulseMonitor.ImpliedHorizontalVelocity, 2.95f, 3.05f);
            Assert.InRange(PlayerImpulseMonitor.ImpliedVerticalVelocity, 5.8f, 6.1f);
        }

        [Fact]
        public void AnotherCharacterMovingInTheSameFramesLeavesThePlayersJump()
        {
            // A second controller moves in the same frames, and the player's measurements must not
            // pick up its moves.
            var other = new GameObject("Denizen").AddComponent<CharacterController>();
            other.transform.position = new Vector3(10f, 1f, 0f);
            Fly(0.1f);
            velocity = new Vector3(3f, 6f, 0f);
            // 200 frames of 0.01 s match the 2 s of the first test.
            for (int frame = 0; frame < 200; frame++)
            {
                Fly(Frame);
                other.Move(Vector3.down * Frame);
            }
            Object.DestroyImmediate(other.gameObject);

            Assert.InRange(PlayerImpulseMonitor.LastFlightTime, 1.19f, 1.25f);
            Assert.InRange(PlayerImpulseMonitor.LastActualHorizontalDist, 3.55f, 3.75f);
        }

        [Fact]
        public void AnUpwardBoostInFlightCountsAsANewLaunch()
        {
            Fly(0.1f);
            velocity = new Vector3(0f, 4f, 0f);
            // After 0.2 s the body is still rising at about 4 − 1.96 ≈ 2.04, so the boost to 10
            // arrives in mid-air.
            Fly(0.2f);
            float first = PlayerImpulseMonitor.LastRecordedLaunchSpeed;
            velocity = new Vector3(0f, 10f, 0f);
            Fly(0.05f);

            // The ranges sit just below the set speeds to allow for about one frame of gravity,
            // 9.81 × 0.01 ≈ 0.1.
            Assert.InRange(first, 3.8f, 4f);
            Assert.InRange(PlayerImpulseMonitor.LastRecordedLaunchSpeed, 9.8f, 10f);
        }
    }
}
