/*
 * Lets the Meditative Nature perk use both player hands while an Awakened Amalgamator crafter is
 * in use. A Harmony postfix on HandItem.Initialize attaches one instance to each Amalgamator
 * crafter, and Initialize builds a disabled Hand_Takeover with a copied sprite renderer for the
 * other hand. Each LateUpdate checks the perk and the crafter's private isPickingUp flag. Begin
 * empties and locks the other hand and records its state, the pose then eases in over 0.65
 * seconds, and Release writes the recorded state back. A static map of occupied hands, shared by
 * every instance, stops two crafters from claiming one hand and lets the inventory prefix send
 * items away from it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WelveRelTrue
{
    // Meditative Nature needs both player hands while the Amalgamator is open. The crafter remains
    // in its own hand while a separate SpriteRenderer presents its shape in the other hand.
    [DefaultExecutionOrder(10001)]
    public sealed class AmalgamatorMeditativeHands : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection because isPickingUp is not public; if the field can't be found this
        /// stays null and LateUpdate treats the pose as inactive.
        /// </summary>
        private static readonly FieldInfo IsPickingUpField =
            AccessTools.Field(typeof(HandItem_Crafter), "isPickingUp");
        /// <summary>
        /// Shared by every instance, this maps each locked off hand to the instance holding it, so
        /// Begin refuses a hand that is already taken and the AddItemToHand prefix can recognise
        /// it.
        /// </summary>
        private static readonly Dictionary<ENT_Player.Hand, AmalgamatorMeditativeHands> OccupiedHands =
            new Dictionary<ENT_Player.Hand, AmalgamatorMeditativeHands>();

        private HandItem_Crafter crafter;
        private SpriteRenderer background;
        private SpriteRenderer foreground;
        private Transform cubeRoot;
        private Hand_Takeover takeover;

        /// <summary>
        /// Set by Begin and cleared by Release; the previous* fields below are snapshots taken in
        /// Begin and written back in Release.
        /// </summary>
        private ENT_Player.Hand offHand;
        private Item storedItem;
        /// <summary>
        /// True between a successful Begin and the next Release; Release does nothing while it is
        /// false.
        /// </summary>
        private bool posing;
        /// <summary>
        /// Raw progress of the pose from 0 to 1, before SmoothStep easing is applied.
        /// </summary>
        private float poseBlend;
        private bool previousLock;
        private bool previousBackgroundFlip;
        private bool previousForegroundFlip;
        private Sprite previousBackground;
        private Sprite previousForeground;
        private int previousBackgroundOrder;
        private int previousForegroundOrder;
        private Vector3 previousOffScale;
        private Vector3 previousBackgroundPosition;
        private Quaternion previousBackgroundRotation;
        private Vector3 previousCubePosition;
        private Quaternion previousCubeRotation;

        public void Initialize(HandItem_Crafter handItem)
        {
            crafter = handItem;
            // Passing true includes inactive children, so the renderers are found even if they are
            // hidden when the crafter is set up.
            Transform[] children = GetComponentsInChildren<Transform>(true);
            foreach(Transform child in children)
            {
                if(child.name == "Hand_Background") background = child.GetComponent<SpriteRenderer>();
                else if(child.name == "Hand_Foreground") foreground = child.GetComponent<SpriteRenderer>();
                else if(child.name == "Item_Cube_Root") cubeRoot = child;
            }
            // Without the background or cube root there is nothing to pose, so takeover stays null
            // and LateUpdate never activates.
            if(background == null || cubeRoot == null) return;

            GameObject takeoverObject = new GameObject("MeditativeHandTakeover");
            takeoverObject.transform.SetParent(transform, false);
            takeover = takeoverObject.AddComponent<Hand_Takeover>();
            // Kept disabled so Unity never calls its LateUpdate itself; LateUpdate and Release
            // here call it directly after setting its blend.
            takeover.enabled = false;
            takeover.handBase = crafter;
            takeover.oppositeHand = true;
            takeover.disableWhenNotGrounded = false;
            takeover.disableWhenGrasping = false;
            takeover.disableWhenSprinting = false;
            // The copy starts inactive and is handed to the takeover as its background renderer;
            // LateUpdate copies the crafter's current sprite onto it each frame.
            takeover.backgroundRenderer = CreatePoseRenderer(takeoverObject.transform, background);
        }

        /// <summary>
        /// Copies sprite, material, sorting layer and order from source onto a new inactive child,
        /// so the copy draws in the same layer and order as the crafter's hand.
        /// </summary>
        private static SpriteRenderer CreatePoseRenderer(Transform parent, SpriteRenderer source)
        {
            GameObject poseObject = new GameObject(source.name + "Pose");
            poseObject.transform.SetParent(parent, false);
            SpriteRenderer renderer = poseObject.AddComponent<SpriteRenderer>();
            renderer.sprite = source.sprite;
            renderer.sharedMaterial = source.sharedMaterial;
            renderer.sortingLayerID = source.sortingLayerID;
            renderer.sortingOrder = source.sortingOrder;
            poseObject.SetActive(false);
            return renderer;
        }

        private void LateUpdate()
        {
            // Every condition must hold on each frame; losing any one of them, such as the crafter
            // no longer picking up or the perk being gone, releases the pose at once.
            bool active = crafter != null && crafter.hand != null && takeover != null &&
                StudentPerks.Stacks(StudentPerks.Meditative) > 0 &&
                IsPickingUpField != null && (bool)IsPickingUpField.GetValue(crafter);
            if(!active)
            {
                Release();
                return;
            }
            // A failed Begin leaves posing false, so the attempt repeats on the next frame until
            // the other hand can be taken.
            if(!posing && !Begin()) return;

            // Dividing by .65 makes poseBlend reach 1 after 0.65 seconds; at 60 frames per second
            // each frame adds about 0.026.
            poseBlend = Mathf.MoveTowards(poseBlend, 1f, Time.deltaTime / .65f);
            float blend = Mathf.SmoothStep(0f, 1f, poseBlend);
            ENT_Player player = crafter.hand.GetPlayer();
            Transform camera = player.cam.transform;
            // propSize is half the crafter sprite's world height, kept between .08 and .25; for
            // example an extents.y of .4 gives .25, so each hand sits .2375 to the side of center
            // and .1375 below it.
            float propSize = Mathf.Clamp(background.bounds.extents.y, .08f, .25f);
            // Distance of the crafter in front of the camera, measured along the view direction
            // and held between .35 and 1.2, so the pose keeps a similar depth.
            float distance = Mathf.Clamp(Vector3.Dot(transform.position - camera.position, camera.forward), .35f, 1.2f);
            Vector3 center = camera.position + camera.forward * distance - camera.up * .5f;
            Vector3 leftHand = center - camera.right * propSize * .95f - camera.up * propSize * .55f;
            Vector3 rightHand = center + camera.right * propSize * .95f - camera.up * propSize * .55f;

            // The idle transforms are restored first, then the pose is applied every frame below.
            background.transform.localPosition = previousBackgroundPosition;
            background.transform.localRotation = previousBackgroundRotation;
            cubeRoot.localPosition = previousCubePosition;
            cubeRoot.localRotation = previousCubeRotation;
            // World values are read only after the restore, so the Lerp below starts from the idle
            // pose every frame instead of from last frame's result, which would make the motion
            // compound.
            Vector3 cubePosition = cubeRoot.position;
            Quaternion cubeRotation = cubeRoot.rotation;

            // The crafter's own hand keeps the complete crafter. Its original pose is blended into a
            // neutral chest-high position so both hands can remain visible at once.
            background.transform.position = Vector3.Lerp(background.transform.position,
                crafter.hand.id == 0 ? leftHand : rightHand, blend);
            // Hand id 0 takes the left position and a -20 degree roll, and any other id takes the
            // right position and +20; the off hand below uses the same mapping, so the two mirror
            // each other.
            background.transform.rotation = Quaternion.Slerp(background.transform.rotation,
                camera.rotation * Quaternion.Euler(0f, 0f, crafter.hand.id == 0 ? -20f : 20f), blend);
            cubeRoot.position = Vector3.Lerp(cubePosition,
                center - camera.up * propSize * .8f, blend);
            // Writing back the world rotation read after the restore keeps the cube at its idle
            // orientation while the background turns.
            cubeRoot.rotation = cubeRotation;

            SpriteRenderer imposter = takeover.backgroundRenderer;
            // Copied every frame so the off-hand copy follows the crafter's sprite and visibility
            // as they change.
            imposter.sprite = background.sprite;
            imposter.enabled = background.enabled;
            // Placed at the full target without blending; the takeover receives the eased blend
            // instead.
            imposter.transform.position = offHand.id == 0 ? leftHand : rightHand;
            imposter.transform.rotation = camera.rotation * Quaternion.Euler(0f, 0f, offHand.id == 0 ? -20f : 20f);
            takeover.blend = blend;
            // Called directly because the component is disabled, so this is the only point where
            // it runs while posing.
            takeover.LateUpdate();

            Vector3 backgroundScale = background.transform.lossyScale;
            // The target scale is the background's world scale divided by the off hand's parent's
            // world scale, so the hand model matches the crafter in world size; a background of
            // (0.5, 0.5, 1) under a parent of (2, 2, 1) gives (0.25, 0.25, 1). Absolute values
            // drop mirroring, which flipX sets instead.
            Vector3 parentScale = offHand.handModel.parent.lossyScale;
            offHand.handModel.localScale = Vector3.Lerp(previousOffScale, new Vector3(
                Mathf.Abs(backgroundScale.x / parentScale.x), Mathf.Abs(backgroundScale.y / parentScale.y),
                Mathf.Abs(backgroundScale.z / parentScale.z)), blend);
            // Hand id 0 gets the inverse of the crafter's flip, and any other id gets the same
            // flip.
            offHand.handSprite.flipX = offHand.id == 0 ? !background.flipX : background.flipX;
            if(foreground != null) offHand.handForegroundSprite.flipX = offHand.id == 0 ? !foreground.flipX : foreground.flipX;
        }

        private bool Begin()
        {
            // Fails without changing anything when the other hand is missing, locked or already
            // held by another instance.
            offHand = crafter.hand.GetOtherHand();
            if(offHand == null || offHand.IsLocked() || OccupiedHands.ContainsKey(offHand)) return false;

            ENT_Player player = crafter.hand.GetPlayer();
            player.StopInteraction(offHand.id, "drop", false);
            Inventory inventory = Inventory.instance;
            storedItem = offHand.inventoryHand.currentItem;
            if(storedItem != null)
            {
                storedItem.GetHandItem()?.StopUse();
                // The held item is dropped one unit in front of the camera; if there is no
                // inventory or the drop fails, Begin returns false and tries again on the next
                // frame.
                if(inventory == null || !inventory.DropItemFromHand(player.cam.transform.position + player.cam.transform.forward, offHand.id, true, true, false))
                    return false;
            }

            // Taken after any drop, so these values describe the off hand once it holds nothing.
            previousLock = offHand.IsLocked();
            previousBackgroundFlip = offHand.handSprite.flipX;
            previousForegroundFlip = offHand.handForegroundSprite.flipX;
            previousBackground = offHand.handSprite.sprite;
            previousForeground = offHand.handForegroundSprite.sprite;
            previousBackgroundOrder = offHand.handSprite.sortingOrder;
            previousForegroundOrder = offHand.handForegroundSprite.sortingOrder;
            previousOffScale = offHand.handModel.localScale;
            previousBackgroundPosition = background.transform.localPosition;
            previousBackgroundRotation = background.transform.localRotation;
            previousCubePosition = cubeRoot.localPosition;
            previousCubeRotation = cubeRoot.localRotation;

            // The hand is registered and locked before posing is set, and LateUpdate goes on to
            // apply the first pose in the same frame.
            poseBlend = 0f;
            OccupiedHands.Add(offHand, this);
            offHand.SetLocked(true);
            posing = true;
            return true;
        }

        public void Release()
        {
            // This guard makes repeated calls from LateUpdate, OnDisable and OnDestroy harmless.
            if(!posing) return;
            posing = false;
            poseBlend = 0f;
            // Running the takeover once at blend 0 resets it before the off hand's own state is
            // written back.
            takeover.blend = 0f;
            takeover.LateUpdate();
            // Removed before AddItemToHand below; otherwise the inventory prefix would still see
            // the hand as occupied and send the item to the bag instead.
            OccupiedHands.Remove(offHand);
            if(background != null)
            {
                background.transform.localPosition = previousBackgroundPosition;
                background.transform.localRotation = previousBackgroundRotation;
            }
            if(cubeRoot != null)
            {
                cubeRoot.localPosition = previousCubePosition;
                cubeRoot.localRotation = previousCubeRotation;
            }
            if(offHand != null)
            {
                offHand.SetLocked(previousLock);
                offHand.handSprite.flipX = previousBackgroundFlip;
                offHand.handForegroundSprite.flipX = previousForegroundFlip;
                offHand.SetSprite(previousBackground, previousForeground);
                offHand.SetSortingOrder(previousBackgroundOrder, previousForegroundOrder);
                offHand.handModel.localScale = previousOffScale;
                Inventory inventory = Inventory.instance;
                // The stored item goes back only if it still exists, is still in the bag and the
                // hand is empty; otherwise it stays where it is.
                if(storedItem != null && !storedItem.hasBeenDestroyed && inventory != null &&
                    inventory.bagItems.Contains(storedItem) && offHand.inventoryHand.currentItem == null)
                {
                    inventory.AddItemToHand(storedItem, offHand);
                }
            }
            storedItem = null;
            offHand = null;
        }

        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }

        [HarmonyPatch(typeof(HandItem), "Initialize")]
        private static class InitializeMeditativeHandsPatch
        {
            private static void Postfix(HandItem __instance, Item i)
            {
                // Only Amalgamator crafters get the behaviour, and an existing component is
                // reused, so initialising the same crafter again adds no second copy.
                if(i == null || i.prefabName != AwakenedAmalgamator.ItemId ||
                    __instance is not HandItem_Crafter crafter) return;
                AmalgamatorMeditativeHands behavior = crafter.GetComponent<AmalgamatorMeditativeHands>();
                if(behavior == null)
                {
                    behavior = crafter.gameObject.AddComponent<AmalgamatorMeditativeHands>();
                    behavior.Initialize(crafter);
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItemToHand", new[] { typeof(Item), typeof(ENT_Player.Hand) })]
        private static class OccupiedHandInventoryPatch
        {
            private static bool Prefix(Inventory __instance, Item i, ENT_Player.Hand playerHand)
            {
                // Returning true runs the original method; for an occupied hand the prefix returns
                // false, so the original is skipped and the item goes to the inventory center
                // unless it is already in the bag.
                if(playerHand == null || !OccupiedHands.ContainsKey(playerHand)) return true;
                if(i != null && !__instance.bagItems.Contains(i)) __instance.AddItemToInventoryCenter(i);
                return false;
            }
        }

    }
}
