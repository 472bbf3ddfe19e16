/*
 * Lets the Unseen companion use a held item. Create picks a subclass by the type of the item's
 * hand asset, and each subclass copies that asset's settings once and implements TryUse with its
 * own cooldown. The base constructor gathers the asset's non-empty audio sets, hides the renderers
 * of the held world object and spawns an inert copy of the hand prefab. UpdateVisual eases that
 * copy toward the companion's hand origin and aim each frame. Release turns the renderers back on
 * and destroys the copy, so it has to run when the companion stops holding the item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
    public abstract class UnseenHandItem
    {
        /// <summary>
        /// The renderers hidden by CreateVisual; Release turns each one back on and clears the
        /// list.
        /// </summary>
        private readonly List<Renderer> worldRenderers = new List<Renderer>();
        /// <summary>
        /// Holds only sets that have at least one clip, in the order the handler lists them.
        /// </summary>
        private readonly List<UT_AudioClipHandler.AudioSet> audioSets = new List<UT_AudioClipHandler.AudioSet>();

        protected readonly Unseen owner;
        protected readonly Item item;
        protected readonly HandItem source;
        /// <summary>
        /// The Time.time before which Ready refuses a use; one value is shared by every use of this
        /// item.
        /// </summary>
        protected float nextUseTime;

        private GameObject visual;
        /// <summary>
        /// Velocity state that SmoothDamp carries from frame to frame; it must persist between
        /// calls for the smoothing to work.
        /// </summary>
        private Vector3 visualVelocity;

        protected UnseenHandItem(Unseen owner, Item item, HandItem source)
        {
            this.owner = owner;
            this.item = item;
            this.source = source;
            CacheAudioSets();
            CreateVisual();
        }

        public abstract bool TryUse();

        /// <summary>
        /// Position follows the hand origin through SmoothDamp, with the smooth time floored at
        /// 0.001. Rotation turns toward the aim only when the direction is not near zero, moving 1
        /// - exp(-speed*dt) of the way each frame. For example, speed 10 at dt 0.02 moves about
        /// 0.18 of the way.
        /// </summary>
        public void UpdateVisual()
        {
            if (visual == null) return;
            Vector3 direction = owner.GetUnseenHandItemDirection();
            Vector3 origin = owner.GetUnseenHandItemOrigin();
            visual.transform.position = Vector3.SmoothDamp(visual.transform.position, origin, ref visualVelocity,
                Mathf.Max(0.001f, owner.heldHandItemVisualPositionSmoothTime), float.PositiveInfinity,
                Time.deltaTime);
            if (direction.sqrMagnitude > 0.0001f)
            {
                Quaternion targetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                float blend = 1f - Mathf.Exp(-Mathf.Max(0.01f, owner.heldHandItemVisualRotationSpeed) * Time.deltaTime);
                visual.transform.rotation = Quaternion.Slerp(visual.transform.rotation, targetRotation, blend);
            }
        }

        /// <summary>
        /// After a first call the list is empty and the visual is null, so a second call does
        /// nothing.
        /// </summary>
        public void Release()
        {
            foreach (Renderer renderer in worldRenderers)
                if (renderer != null) renderer.enabled = true;
            worldRenderers.Clear();
            if (visual != null) UnityEngine.Object.Destroy(visual);
            visual = null;
        }

        /// <summary>
        /// An item already marked used counts as unavailable, as does a null item.
        /// </summary>
        protected bool IsAvailable()
        {
            return item != null && !item.used;
        }

        /// <summary>
        /// Marks the item used before the owner is optionally asked to destroy it, so IsAvailable
        /// returns false from then on in both cases.
        /// </summary>
        protected void Consume(bool destroy)
        {
            if (item == null) return;
            item.SetUsed(true);
            if (destroy) owner.DestroyUnseenHeldHandItem(item);
        }

        /// <summary>
        /// Tries the names in the given order, and for each one takes the first cached set whose
        /// name contains it, ignoring case; for ("shoot", "use"), a set named "Shoot_Loud" is
        /// chosen over one named "Use". With no match, the first cached set is used. One random
        /// clip then plays at the hand origin, with volume and pitch drawn from that set's ranges.
        /// </summary>
        protected void PlayUseSound(params string[] names)
        {
            UT_AudioClipHandler.AudioSet selected = null;
            foreach (string name in names)
            {
                foreach (UT_AudioClipHandler.AudioSet set in audioSets)
                {
                    if (set == null || set.clips == null || set.clips.Count == 0 ||
                        string.IsNullOrEmpty(set.name)) continue;
                    if (set.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    selected = set;
                    break;
                }
                if (selected != null) break;
            }
            if (selected == null && audioSets.Count > 0) selected = audioSets[0];
            if (selected == null || selected.clips == null || selected.clips.Count == 0) return;
            AudioClip clip = selected.clips[UnityEngine.Random.Range(0, selected.clips.Count)];
            if (clip != null)
                AudioManager.PlaySound(clip, owner.GetUnseenHandItemOrigin(),
                    UnityEngine.Random.Range(selected.minVolume, selected.maxVolume),
                    UnityEngine.Random.Range(selected.minPitch, selected.maxPitch),
                    Mathf.Clamp01(selected.spatialBlend));
        }

        private void CacheAudioSets()
        {
            if (source == null) return;
            UT_AudioClipHandler handler = source.GetComponent<UT_AudioClipHandler>();
            if (handler == null || handler.groups == null) return;
            foreach (UT_AudioClipHandler.AudioGroup group in handler.groups)
            {
                if (group == null || group.audioSets == null) continue;
                foreach (UT_AudioClipHandler.AudioSet set in group.audioSets)
                    if (set != null && set.clips != null && set.clips.Count > 0) audioSets.Add(set);
            }
        }

        /// <summary>
        /// Hides every renderer under the held world object, inactive ones included. It then clones
        /// the hand prefab at the origin with its HandItem scripts disabled, its sprite-controller
        /// objects deactivated and its colliders off, so the copy only shows the item.
        /// </summary>
        private void CreateVisual()
        {
            Item_Object source3D = owner.GetUnseenHeldItemObject();
            if (source3D != null)
            {
                foreach (Renderer renderer in source3D.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    worldRenderers.Add(renderer);
                    renderer.enabled = false;
                }
            }
            if (source == null || source.gameObject == null) return;
            visual = UnityEngine.Object.Instantiate(source.gameObject, owner.GetUnseenHandItemOrigin(),
                Quaternion.identity);
            foreach (HandItem behaviour in visual.GetComponentsInChildren<HandItem>(true))
                behaviour.enabled = false;
            foreach (Hand_SpriteController controller in visual.GetComponentsInChildren<Hand_SpriteController>(true))
                if (controller != null) controller.gameObject.SetActive(false);
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            UpdateVisual();
        }

        /// <summary>
        /// The type checks run in order and the first match wins, so an asset type derived from one
        /// of these goes to the first branch it matches; a spear asset derived from HandItem_Shoot
        /// becomes a shoot item. Any unlisted asset gets the generic utility item, and a null
        /// owner, item or asset gives null.
        /// </summary>
        public static UnseenHandItem Create(Unseen owner, Item item)
        {
            if (owner == null || item == null || item.handItemAsset == null) return null;
            HandItem source = item.handItemAsset;
            if (source is HandItem_Shoot) return new UnseenHandItemShoot(owner, item, (HandItem_Shoot)source);
            if (source is HandItem_BlinkEye) return new UnseenHandItemBlinkEye(owner, item, (HandItem_BlinkEye)source);
            if (source is HandItem_Buff) return new UnseenHandItemConsumable(owner, item, (HandItem_Buff)source);
            if (source is HandItem_Food) return new UnseenHandItemFood(owner, item, (HandItem_Food)source);
            if (source is HandItem_Melee) return new UnseenHandItemMelee(owner, item, (HandItem_Melee)source);
            if (source is HandItem_GrapplingHook)
                return new UnseenHandItemGrapplingHook(owner, item, (HandItem_GrapplingHook)source);
            if (source is HandItem_Piton) return new UnseenHandItemPiton(owner, item, (HandItem_Piton)source);
            if (source is HandItem_Rewind) return new UnseenHandItemRewind(owner, item, (HandItem_Rewind)source);
            if (source is HandItem_Flashlight)
                return new UnseenHandItemFlashlight(owner, item, (HandItem_Flashlight)source);
            return new UnseenHandItemUtility(owner, item, source);
        }

        /// <summary>
        /// Checks and starts the cooldown in one step, so a use that fails after Ready still spends
        /// it. The cooldown is floored at 0.05 s; for example, Ready(0.45f) at time 10 allows the
        /// next use from 10.45.
        /// </summary>
        protected bool Ready(float cooldown)
        {
            if (Time.time < nextUseTime) return false;
            nextUseTime = Time.time + Mathf.Max(0.05f, cooldown);
            return true;
        }

        /// <summary>
        /// Returns a new list, so adding "unseen" leaves the source list unchanged; null gives an
        /// empty list.
        /// </summary>
        protected static List<string> CopyTags(List<string> tags)
        {
            return tags != null ? new List<string>(tags) : new List<string>();
        }
    }

    public sealed class UnseenHandItemShoot : UnseenHandItem
    {
        private readonly GameObject projectile;
        private readonly float shootSpeed;
        private readonly float recoil;
        private readonly LayerMask aimMask;
        private readonly float initialInaccuracy;
        private readonly float addedInaccuracy;
        private readonly float maxInaccuracy;
        private readonly float inaccuracyLossRate;
        private readonly bool useAmmo;
        private readonly int maxAmmo;
        private readonly bool destroyAfterShoot;
        /// <summary>
        /// Spread that each shot raises by addedInaccuracy, up to maxInaccuracy, and that TryUse
        /// lowers again.
        /// </summary>
        private float currentInaccuracy;

        public UnseenHandItemShoot(Unseen owner, Item item, HandItem_Shoot source) : base(owner, item, source)
        {
            projectile = source.projectile;
            shootSpeed = source.shootSpeed;
            recoil = source.recoil;
            aimMask = source.aimMask;
            initialInaccuracy = source.initialShotInaccuracy;
            addedInaccuracy = source.addedShotInaccuracy;
            maxInaccuracy = source.maxShotInaccuracyMagnitude;
            inaccuracyLossRate = source.shotInaccuracyLoseRate;
            useAmmo = source.useAmmo;
            maxAmmo = source.maxAmmo;
            // Assets flagged to be destroyed, spear assets, and items whose name, prefab name or
            // tag contains "rebar" are all used up after one shot.
            destroyAfterShoot = source.destroyItemAfterShoot || source is HandItem_Shoot_Spear ||
                                ContainsRebarName(item);
        }

        public override bool TryUse()
        {
            // Decays by the fixed time step once per call, so spread falls with the number of
            // calls rather than with elapsed time; rate 1 at a 0.02 step removes 0.02 per call.
            currentInaccuracy = Mathf.Max(0f, currentInaccuracy - Time.fixedDeltaTime * inaccuracyLossRate);
            // The target search range is the projectile speed, but never less than 12.
            GameEntity target = owner.GetUnseenHandItemTarget(Mathf.Max(12f, shootSpeed));
            // Ready is tested last, so a failure in the earlier checks does not spend the
            // cooldown.
            if (!IsAvailable() || target == null || projectile == null || useAmmo && GetAmmo() <= 0 ||
                !Ready(0.45f)) return false;
            Vector3 origin = owner.GetUnseenHandItemOrigin();
            // Aims half a unit above the target's position.
            Vector3 direction = target.transform.position + Vector3.up * 0.5f - origin;
            if (direction.sqrMagnitude < 0.001f) return false;
            // The random offset lies inside a sphere whose radius is the larger of the base and
            // current spread, is clamped to maxInaccuracy, and is added to the unit aim before
            // renormalising; a radius of 0.05 tilts the shot by at most about 3 degrees.
            Vector3 inaccuracy = UnityEngine.Random.insideUnitSphere * Mathf.Max(initialInaccuracy, currentInaccuracy);
            inaccuracy = Vector3.ClampMagnitude(inaccuracy, maxInaccuracy);
            direction = (direction.normalized + inaccuracy).normalized;
            GameObject shot = UnityEngine.Object.Instantiate(projectile, origin, Quaternion.LookRotation(direction));
            Projectile projectileComponent = shot.GetComponent<Projectile>();
            if (projectileComponent == null)
            {
                UnityEngine.Object.Destroy(shot);
                return false;
            }
            // The companion's shots do at most 4 damage; the cap is on this shot, not the prefab.
            projectileComponent.damage = Math.Min(projectileComponent.damage, 4f);
            // The list is copied first, so adding the tag changes only this projectile's own list.
            projectileComponent.damageTags = CopyTags(projectileComponent.damageTags);
            if (!projectileComponent.damageTags.Contains("unseen")) projectileComponent.damageTags.Add("unseen");
            int playerLayer = LayerMask.NameToLayer("Player");
            // An empty aim mask falls back to a fixed mask; in both cases the Player layer is
            // added when it exists, so the shot can hit the player.
            int mask = aimMask.value == 0 ? -5 : aimMask.value;
            if (playerLayer >= 0) mask |= 1 << playerLayer;
            projectileComponent.hitMask = mask;
            // The player is not skewerable while the companion's shot is set up, and is as before after it.
            ENT_Player player = ENT_Player.GetPlayer();
            bool playerSkewerable = player.skewerable;
            player.skewerable = false;
            projectileComponent.Initialize(direction * shootSpeed, null, item);
            player.skewerable = playerSkewerable;
            PlayUseSound("shoot", "use");
            // Recoil pushes the companion opposite to the shot direction.
            owner.ApplyUnseenHandItemRecoil(-direction * recoil);
            currentInaccuracy = Mathf.Min(maxInaccuracy, currentInaccuracy + addedInaccuracy);
            if (useAmmo) SetAmmo(GetAmmo() - 1);
            if (destroyAfterShoot) Consume(true);
            return true;
        }

        /// <summary>
        /// Reads the item's "ammo" data; when that data is missing or not a number, the item counts
        /// as full at maxAmmo, and a negative value reads as 0.
        /// </summary>
        private int GetAmmo()
        {
            string value = item.GetFirstDataStringByType("ammo", false);
            int ammo;
            return int.TryParse(value, out ammo) ? Mathf.Max(0, ammo) : Mathf.Max(0, maxAmmo);
        }

        private static bool ContainsRebarName(Item item)
        {
            if (item == null) return false;
            return ContainsRebarText(item.itemName) || ContainsRebarText(item.prefabName) || ContainsRebarText(item.itemTag);
        }

        private static bool ContainsRebarText(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf("rebar", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SetAmmo(int ammo)
        {
            // Never writes a value below 0.
            item.SetFirstDataStringsofType("ammo", Mathf.Max(0, ammo).ToString());
        }
    }

    public sealed class UnseenHandItemBlinkEye : UnseenHandItem
    {
        private readonly LayerMask blinkMask;
        private readonly float blinkDistance;
        private readonly float cooldown;
        private readonly bool crushOnLastUse;

        public UnseenHandItemBlinkEye(Unseen owner, Item item, HandItem_BlinkEye source) : base(owner, item, source)
        {
            blinkMask = source.blinkMask;
            blinkDistance = source.blinkDistance;
            // The cooldown is 3 s for eyes that crush on their last use and 1.5 s otherwise; the
            // floor of 1 changes neither value.
            cooldown = Mathf.Max(1f, source.crushOnLastUse ? 3f : 1.5f);
            crushOnLastUse = source.crushOnLastUse;
        }

        public override bool TryUse()
        {
            // Aims at a target within twice the blink distance, or else along the owner's aim
            // direction.
            GameEntity target = owner.GetUnseenHandItemTarget(blinkDistance * 2f);
            Vector3 direction = target != null
                ? target.transform.position - owner.GetUnseenHandItemOrigin()
                : owner.GetUnseenHandItemDirection();
            // Missing or unreadable use data counts as one use.
            int uses = GetUses();
            if (!IsAvailable() || uses <= 0 || direction.sqrMagnitude < 0.001f || !Ready(cooldown)) return false;
            // A failed blink comes after Ready, so it spends the cooldown but keeps the use.
            if (!owner.TryUnseenHandItemBlink(direction.normalized, blinkDistance, blinkMask)) return false;
            uses--;
            item.SetFirstDataStringsofType("uses", uses.ToString());
            // The lowered count is saved before the possible crush; at 1 use left, the count goes
            // to 0 and a crushing eye is destroyed, while any other eye stays but fails the uses
            // check from then on.
            if (uses <= 0 && crushOnLastUse) Consume(true);
            PlayUseSound("warp", "squish", "eye");
            return true;
        }

        private int GetUses()
        {
            string value = item.GetFirstDataStringByType("uses", false);
            int uses;
            return int.TryParse(value, out uses) ? uses : 1;
        }
    }

    public sealed class UnseenHandItemConsumable : UnseenHandItem
    {
        private readonly BuffContainer buff;
        private readonly List<BuffContainer> secondaryBuffs;
        private readonly bool useSecondaryBuffs;
        private readonly float healAmount;

        public UnseenHandItemConsumable(Unseen owner, Item item, HandItem_Buff source) : base(owner, item, source)
        {
            // Containers come from CopyBuffContainer on the asset's containers, and null secondary
            // entries are skipped.
            buff = source.buff != null ? source.buff.CopyBuffContainer() : null;
            secondaryBuffs = new List<BuffContainer>();
            if (source.secondaryBuffs != null)
                foreach (BuffContainer secondary in source.secondaryBuffs)
                    if (secondary != null) secondaryBuffs.Add(secondary.CopyBuffContainer());
            useSecondaryBuffs = source.useSecondaryBuffs;
            healAmount = source.healAmount;
        }

        public override bool TryUse()
        {
            if (!IsAvailable() || !Ready(8f)) return false;
            // Secondary buffs are passed only when the asset enables them; the item is then marked
            // used and destroyed, so each item works once.
            owner.ApplyUnseenHandItemConsumable(buff, useSecondaryBuffs ? secondaryBuffs : null, healAmount);
            PlayUseSound("use", "consume");
            Consume(true);
            return true;
        }
    }

    public sealed class UnseenHandItemFood : UnseenHandItem
    {
        private readonly float gripAmount;
        private readonly float healAmount;
        private readonly BuffContainer buff;
        private readonly bool useBuff;

        public UnseenHandItemFood(Unseen owner, Item item, HandItem_Food source) : base(owner, item, source)
        {
            gripAmount = source.gripAmountAdded;
            healAmount = source.healAmount;
            buff = source.buff != null ? source.buff.CopyBuffContainer() : null;
            useBuff = source.useBuff;
        }

        public override bool TryUse()
        {
            if (!IsAvailable() || !Ready(7f)) return false;
            // Grip is added to healing at a tenth of its value, so heal 10 with grip 20 heals 12;
            // the buff is passed only when useBuff is set.
            owner.ApplyUnseenHandItemConsumable(useBuff ? buff : null, null, healAmount + gripAmount * 0.1f);
            PlayUseSound("eat", "use");
            Consume(true);
            return true;
        }
    }

    public sealed class UnseenHandItemMelee : UnseenHandItem
    {
        private readonly float damage;
        private readonly float range;
        private readonly List<string> damageTags;
        private readonly float force;

        public UnseenHandItemMelee(Unseen owner, Item item, HandItem_Melee source) : base(owner, item, source)
        {
            damage = source.damage;
            range = source.range;
            damageTags = CopyTags(source.damageTags);
            // Knockback is 40 per unit of hammerAmount, with a floor of 8; a hammerAmount of 0.5
            // gives 20.
            force = Mathf.Max(8f, source.hammerAmount * 40f);
        }

        /// <summary>
        /// Reach is the range plus one unit; the item is neither checked for availability nor
        /// marked used, so one item can strike again after each cooldown.
        /// </summary>
        public override bool TryUse()
        {
            GameEntity target = owner.GetUnseenHandItemTarget(range + 1f);
            if (target == null || Vector3.Distance(owner.GetUnseenHandItemOrigin(), target.transform.position) >
                range + 1f || !Ready(0.8f)) return false;
            List<string> tags = CopyTags(damageTags);
            if (!tags.Contains("unseen")) tags.Add("unseen");
            target.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, "Melee", tags, null));
            Vector3 direction = target.transform.position - owner.GetUnseenHandItemOrigin();
            if (direction.sqrMagnitude > 0.001f) target.AddForce(direction.normalized * force, "unseen");
            // The owner takes 8% of the force as recoil back along the hit line; a force of 20
            // gives 1.6.
            owner.ApplyUnseenHandItemRecoil(-direction.normalized * force * 0.08f);
            PlayUseSound("swing", "use");
            return true;
        }
    }

    public sealed class UnseenHandItemGrapplingHook : UnseenHandItem
    {
        private readonly float distance;
        private readonly float force;
        private readonly LayerMask mask;

        public UnseenHandItemGrapplingHook(Unseen owner, Item item, HandItem_GrapplingHook source) : base(owner, item,
            source)
        {
            distance = source.grappleDistance;
            force = source.grappleForce;
            mask = source.grappleMask;
        }

        public override bool TryUse()
        {
            GameEntity target = owner.GetUnseenHandItemTarget(distance);
            Vector3 direction = target != null
                ? target.transform.position - owner.GetUnseenHandItemOrigin()
                : owner.GetUnseenHandItemDirection();
            // Uses a target within grapple range, or else the aim direction; the sound plays only
            // when the owner reports that the grapple succeeded.
            if (direction.sqrMagnitude < 0.001f || !Ready(1.4f)) return false;
            bool result = owner.TryUnseenHandItemGrapple(direction.normalized, distance, force, mask);
            if (result) PlayUseSound("grapple", "use");
            return result;
        }
    }

    public sealed class UnseenHandItemPiton : UnseenHandItem
    {
        private readonly float damage;
        private readonly float distance;
        private readonly LayerMask mask;

        public UnseenHandItemPiton(Unseen owner, Item item, HandItem_Piton source) : base(owner, item, source)
        {
            damage = source.damage;
            distance = source.placeDistance;
            mask = source.damageMask;
        }

        public override bool TryUse()
        {
            GameEntity target = owner.GetUnseenHandItemTarget(distance + 1f);
            if (target == null || Vector3.Distance(owner.GetUnseenHandItemOrigin(), target.transform.position) >
                distance + 1f || !Ready(1.2f)) return false;
            // Deals the asset's damage, then pulls the owner toward the target with a fixed force
            // of 5 within the place distance; the pull's result does not change the return value.
            target.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, "piton", new List<string> { "unseen" }, null));
            owner.TryUnseenHandItemGrapple(
                (target.transform.position - owner.GetUnseenHandItemOrigin()).normalized, distance, 5f, mask);
            PlayUseSound("use", "piton");
            return true;
        }
    }

    public sealed class UnseenHandItemRewind : UnseenHandItem
    {
        private readonly float staminaRegen;
        private readonly float healthRegen;

        public UnseenHandItemRewind(Unseen owner, Item item, HandItem_Rewind source) : base(owner, item, source)
        {
            staminaRegen = source.staminaRegenRate;
            healthRegen = source.healthRegenRate;
        }

        public override bool TryUse()
        {
            // Only starts a 5 s cooldown and plays a sound; the item is not marked used.
            if (!Ready(5f)) return false;
            PlayUseSound("use", "rewind");
            return true;
        }
    }

    public sealed class UnseenHandItemFlashlight : UnseenHandItem
    {
        private readonly float chargeRate;
        public UnseenHandItemFlashlight(Unseen owner, Item item, HandItem_Flashlight source) : base(owner, item, source)
        {
            chargeRate = Mathf.Max(0.1f, source.lightPosition != null ? 1f : 0.5f);
        }

        public override bool TryUse()
        {
            // Only starts a 4 s cooldown and plays a pump or use sound.
            if (!Ready(4f)) return false;
            PlayUseSound("pump", "use");
            return true;
        }
    }

    public sealed class UnseenHandItemUtility : UnseenHandItem
    {
        public UnseenHandItemUtility(Unseen owner, Item item, HandItem source) : base(owner, item, source)
        {
        }

        /// <summary>
        /// Handles every asset type that Create does not list, with a 6 s cooldown and a generic
        /// use sound.
        /// </summary>
        public override bool TryUse()
        {
            if (!Ready(6f)) return false;
            PlayUseSound("use");
            return true;
        }
    }
}
