using HarmonyLib;
using UnityEngine;

/// <summary>
/// Samples the player's CharacterController on each move to record the launch
/// speed of each jump, how high the character rose and how far over the ground
/// it moved per jump, and the horizontal/vertical velocity components implied
/// by that trajectory.
///
/// It replaces nothing, it only listens.
/// </summary>
public static class PlayerImpulseMonitor
{
    private const float SampleInterval = 5.0f;
    private const float MinUpwardVelocityThreshold = 1f;

    private static bool wasGrounded;
    private static Vector3 lastVelocity;
    private static Vector3 airborneStartPos;
    private static float airborneStartTime;

    private static float recordedLaunchSpeed;
    private static float elapsed;
    private static bool initialized;

    public static float LastRecordedLaunchSpeed => recordedLaunchSpeed;
    public static float LastActualHorizontalDist { get; private set; }
    public static float LastActualVerticalDist { get; private set; }
    public static float LastFlightTime { get; private set; }
    public static float ImpliedHorizontalVelocity { get; private set; }
    public static float ImpliedVerticalVelocity { get; private set; }

    public static void Reset()
    {
        recordedLaunchSpeed = 0f;
        LastActualHorizontalDist = 0f;
        LastActualVerticalDist = 0f;
        LastFlightTime = 0f;
        ImpliedHorizontalVelocity = 0f;
        ImpliedVerticalVelocity = 0f;
        initialized = false;
    }

    public static void Update(CharacterController controller)
    {
        if (controller == null) return;

        bool grounded = controller.isGrounded;
        Vector3 velocity = controller.velocity;
        Vector3 currentPos = controller.transform.position;

        if (!initialized)
        {
            wasGrounded = grounded;
            lastVelocity = velocity;
            airborneStartPos = currentPos;
            airborneStartTime = Time.time;
            initialized = true;
        }
        else
        {
            bool leftGround = wasGrounded && !grounded;
            bool landedGround = !wasGrounded && grounded;
            // A rise in upward velocity of more than 1 while airborne counts as a new launch, so
            // boosts from thrown items mid-flight are recorded.
            bool hasJumpSpike = !grounded && (velocity.y - lastVelocity.y) > MinUpwardVelocityThreshold;

            // --- Record a new launch the moment we leave the ground OR spike upward mid-air ---
            if (leftGround)
            {
                airborneStartPos = currentPos;
                airborneStartTime = Time.time;
                // Don't reset recordedLaunchSpeed - preserve last direct measurement (wishbone jumps)
            }

            if (leftGround || hasJumpSpike)
            {
                // Only upward movement is recorded, so walking off a ledge keeps the previous
                // value.
                if (velocity.y > 0f)
                    recordedLaunchSpeed = velocity.magnitude;
            }

            // --- Profile completed flight the moment we land ---
            if (landedGround)
            {
                LastFlightTime = Time.time - airborneStartTime;

                // A flight shorter than 0.05 seconds is treated as contact jitter and leaves the
                // previous results in place.
                if (LastFlightTime > 0.05f) // ignore sub-frame edge cases
                {
                    Vector3 endPos = currentPos;

                    LastActualHorizontalDist = Vector2.Distance(
                        new Vector2(airborneStartPos.x, airborneStartPos.z),
                        new Vector2(endPos.x, endPos.z));
                    LastActualVerticalDist = endPos.y - airborneStartPos.y;

                    ImpliedHorizontalVelocity = LastActualHorizontalDist / LastFlightTime;
                    // y(t) = y0 + vy*t + 0.5*(-g*ff)*t^2  ->  vy = (dh + 0.5*g*ff*t^2) / t
                    ImpliedVerticalVelocity = (LastActualVerticalDist + 4.905f * LastFlightTime * LastFlightTime) / LastFlightTime;
                }
            }

            wasGrounded = grounded;
            lastVelocity = velocity;

            // --- Sample timer ---
            elapsed += Time.deltaTime;
            if (elapsed >= SampleInterval)
            {
                // Subtracting rather than zeroing keeps leftover time; nothing reads this timer.
                elapsed -= SampleInterval;
            }
        }
    }
}

[HarmonyPatch(typeof(CharacterController), "Move")]
public static class CharacterController_Move_Patch
{
    /// <summary>
    /// Runs after every Move call on any CharacterController; only the player's is sampled.
    /// </summary>
    public static void Postfix(CharacterController __instance)
    {
        if (__instance == null || ENT_Player.GetPlayer() == null || __instance.GetComponentInParent<ENT_Player>() != ENT_Player.GetPlayer()) return;
        PlayerImpulseMonitor.Update(__instance);
    }
}
