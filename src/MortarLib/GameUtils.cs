using UnityEngine;

namespace MortarLib {
    /// <summary>
    /// What the weapon buff patches and the Wishbone read from and do to the local player.
    /// </summary>
    public static class GameUtils {
        /// <summary>
        /// The summed amount of the player's current buffs with this id; 0 with no player.
        /// </summary>
        public static float GetPlayerBuffAmount(string buffId) {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || player.curBuffs == null) return 0f;
            return player.curBuffs.GetBuff(buffId);
        }

        public static bool HasPlayerBuff(string buffId) {
            return GetPlayerBuffAmount(buffId) > 0f;
        }

        /// <summary>
        /// Pushes the player by the amount, opposite the way the camera looks.
        /// </summary>
        public static void ApplyRecoil(float amount) {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || player.cam == null) return;
            player.AddForce(-player.cam.transform.forward * amount, "recoil");
        }

        /// <summary>
        /// The hand grabs the handhold on this transform at once, wherever it is.
        /// </summary>
        public static void ForceGrabHandhold(ENT_Player.Hand hand, Transform handhold) {
            if (hand == null || handhold == null) return;
            CL_Handhold hold = handhold.GetComponent<CL_Handhold>();
            if (hold != null) hold.Interact(hand);
        }
    }
}
