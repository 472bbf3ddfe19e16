using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bralarel.WelveRel
{
    public sealed class Cimim : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// Spring stiffness in Leg.MoveTo, the cap on every leg force, the constant pull of
        /// PullBodyToward, and an input to GetClimbReach and to the DescendPlan push. The value is
        /// copied into each Leg when the leg is built, so changing it later does not affect legs
        /// that already exist.
        /// </summary>
        public float legStrength     = 18f;
        /// <summary>
        /// Longest forward distance a walking step aims for, and the length of several floor probes
        /// ahead of the body. DescendPlan also stops min(1, 0.3 × this) short of a ledge, which is
        /// 0.975 with the default.
        /// </summary>
        public float walkStepLength  = 3.25f;
        /// <summary>
        /// Peak height of the sine arc a swinging foot follows, reached halfway through a step; it
        /// also sets the height of the floor probe that decides whether a leg may lift.
        /// </summary>
        public float walkStepHeight  = 0.7f;
        /// <summary>
        /// Seconds from lift to landing for one step; WalkingState divides by max(0.05, this), so
        /// zero or negative values cannot divide by zero.
        /// </summary>
        public float walkStepDuration = 0.52f;
        /// <summary>
        /// How far behind the body target the planted feet hold their stance along the walking
        /// direction; the reaction force of that offset is what drives the body forward (see
        /// WalkingState.FixedUpdate).
        /// </summary>
        public float walkStancePullback = 0.45f;
        /// <summary>
        /// Radius of the sight overlap sphere and the longest eye-to-surface distance that counts
        /// as visible. PrioritizeClimb also uses it, with a floor of 24, as the farthest handhold
        /// it will consider.
        /// </summary>
        public float sightRange      = 25f;
        /// <summary>
        /// Full opening angle of the view cone in degrees. IsVisibleFromEye rejects anything more
        /// than half of it away from the eye direction, so 110 allows 55 degrees to each side and
        /// 360 rejects nothing.
        /// </summary>
        [Range(0f, 360f)]
        public float sightFieldOfView = 110f;
        /// <summary>
        /// Layer mask for the sight overlap and the line-of-sight rays; the terrain probes use
        /// their own fixed literal mask instead.
        /// </summary>
        public LayerMask sightLayers = ~4;

        /// <summary>
        /// WalkingState reads legs[0] and legs[1] directly and alternates between them with 1 −
        /// index, so it only runs when exactly this many legs exist.
        /// </summary>
        private const int    LegCount     = 2;
        /// <summary>
        /// Two bones of SegmentLength each make an IK chain of length 4, the same as LegLength, the
        /// joint's distance limit.
        /// </summary>
        private const int    SegmentCount = 2;
        /// <summary>
        /// Linear limit of each tip's joint, measured from the leg root anchor, and the reach
        /// radius used by many of the climbing checks.
        /// </summary>
        private const float  LegLength    = 4f;
        private const float  SegmentLength = 2f;
        private const float  TipRadius    = 0.12f;
        /// <summary>
        /// Height the body should stand above its feet: stance targets sit this far below the body,
        /// and body targets sit this far above the lowest support.
        /// </summary>
        private const float  WalkFootDrop = 2f;
        /// <summary>
        /// Layer for the shadow object; EyeLayer is also applied to the eye, the tip object and the
        /// tip visual.
        /// </summary>
        private const int    ShadowLayer  = 0;
        private const int    EyeLayer     = 0;
        /// <summary>
        /// These sorting orders put the eye (EyeOrder) above the shadow and the tip visuals
        /// (ShadowOrder) wherever they overlap in the same sorting layer.
        /// </summary>
        private const int    ShadowOrder  = 32759;
        private const int    EyeOrder     = 32767;

        /// <summary>
        /// Filled once in Initialize, one entry per leg in creation order: index 0 is the left leg
        /// (side −1) and index 1 the right.
        /// </summary>
        private readonly List<Leg> legs = new List<Leg>(LegCount);
        /// <summary>
        /// World position the body should settle at. WalkingState sets it from the planted feet and
        /// StandUpState from the floor under the leg roots, and anchored legs pull toward it
        /// through their relative targets.
        /// </summary>
        public Vector3 bodyTargetPosition;
        /// <summary>
        /// Shared by all instances: it is created on the first Initialize and reused, with maximum
        /// friction combine and no bounce, and assigned to every tip collider.
        /// </summary>
        private static PhysicsMaterial gripMaterial;
        /// <summary>
        /// Current low-level behaviour. States end themselves by setting this to null, and plans
        /// replace it directly.
        /// </summary>
        private MovementState movementState;
        /// <summary>
        /// These five are created once in Initialize and reused; the one-shot states such as
        /// GrabHandhold are instead created fresh by plans for each attempt.
        /// </summary>
        private WalkingState walkingState;
        private StandUpState standUpState;
        private PrioritizeClimb prioritizeClimb;
        private DescendPlan descendPlan;
        private EdgeClimbPlan edgeClimbPlan;
        /// <summary>
        /// Active plan node, or null; a plan whose FixedUpdate returns true takes the whole physics
        /// step.
        /// </summary>
        private MovementPlanNode movementPlanNode;
        /// <summary>
        /// While hasMovementGoalOverride is set, GetTargetPosition returns this point instead of
        /// the primary target, so WalkingState and the eye follow plan-chosen waypoints.
        /// FixedUpdate clears the flag whenever neither a plan nor a state is active.
        /// </summary>
        private Vector3 movementGoalOverride;
        private bool hasMovementGoalOverride;
        /// <summary>
        /// Look point set by PrioritizeClimb while it tracks a handhold; it is used only while
        /// hasEyeLookOverride is true.
        /// </summary>
        private Vector3 eyeLookTarget;
        /// <summary>
        /// Eye direction eased in each LateUpdate; GetEyeDirection prefers it once the first
        /// LateUpdate has set hasSmoothedEyeDirection.
        /// </summary>
        private Vector3 smoothedEyeDirection;
        private bool hasEyeLookOverride;
        private bool hasSmoothedEyeDirection;
        /// <summary>
        /// Rate of the exponential eye turn: each frame closes 1 − e^(−3.2·dt) of the remaining
        /// angle, about 5% per frame at 60 fps and about 96% of the way after one second.
        /// </summary>
        private const float EyeTurnSpeed = 3.2f;
        private SpriteRenderer bodyRenderer;
        private SpriteRenderer eyeRenderer;
        private Camera viewCamera;
        /// <summary>
        /// Shared hit buffer for the downward terrain rays. One ray reports at most 32 hits, and
        /// the contents are valid only until the next query that reuses the buffer, which is why
        /// callers copy the chosen RaycastHit out as a struct.
        /// </summary>
        private readonly RaycastHit[] surfaceHitBuffer = new RaycastHit[32];
        /// <summary>
        /// Overlap results for HasHigherSupportInReach; at most 64 colliders are examined per call.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[64];
        /// <summary>
        /// Per-leg support hits and flags that StandUpState clears and refills every step; keeping
        /// them here avoids allocating arrays per step.
        /// </summary>
        private readonly RaycastHit[] standingSupports = new RaycastHit[LegCount];
        private readonly bool[] hasStandingSupport = new bool[LegCount];
        /// <summary>
        /// Time after which LateUpdate shows the next shadow frame; frames change every 0.1 s.
        /// </summary>
        private float nextShadowFrameTime;
        /// <summary>
        /// Starts at −1 so that the first advance shows frame 0.
        /// </summary>
        private int shadowFrame = -1;
        /// <summary>
        /// Set by ConfigureGoal; when true, the goal is the player rather than the level goal.
        /// </summary>
        private bool friendly;
        /// <summary>
        /// Level the creature is parented under, refreshed every 0.5 s by UpdateParentLevel.
        /// </summary>
        private M_Level parentLevel;
        private float nextLevelCheckTime;
        /// <summary>
        /// Exit of the next level after parentLevel, recomputed with each level check; the fallback
        /// goal when no levelGoal is set.
        /// </summary>
        private Transform nextLevelGoal;
        private Transform levelGoal;
        /// <summary>
        /// Last "state | plan" text that was printed, so Update logs only when it changes.
        /// </summary>
        private string lastLoggedMovementStatus;

        /// <summary>
        /// Sight overlaps consider at most 128 colliders, and sight rays report at most 32 hits.
        /// </summary>
        private readonly Collider[] sightColliderBuffer = new Collider[128];
        private readonly RaycastHit[] sightRaycastBuffer = new RaycastHit[32];

        /// <summary>
        /// Probe directions for the per-collider surface searches: the six axes plus two diagonals,
        /// each ray cast back toward the query point.
        /// </summary>
        private static readonly Vector3[] colliderRayDirections = new Vector3[]
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down,
            Vector3.forward, Vector3.back,
            new Vector3(1f, 1f, 1f).normalized,
            new Vector3(-1f, 1f, -1f).normalized
        };

        #endregion

        #region Creation

        /// <summary>
        /// Creates and configures a creature at position. The root is placed before the component
        /// and legs are built because the leg tips are separate, unparented objects positioned from
        /// the leg roots' world positions. Parenting keeps the world position, and
        /// UpdateParentLevel may then move the creature under a closer level. sourceLevel must not
        /// be null, since its transform is used for parenting.
        /// </summary>
        public static Cimim Spawn(Vector3 position, M_Level sourceLevel, bool isFriendly, Transform destination)
        {
            GameObject root = new GameObject("Cimim");
            root.transform.position = position;
            Cimim cimim = root.AddComponent<Cimim>();
            cimim.parentLevel = sourceLevel;
            cimim.ConfigureGoal(isFriendly, destination);
            cimim.Initialize();
            root.transform.SetParent(sourceLevel.transform, true);
            cimim.UpdateParentLevel();
            return cimim;
        }

        /// <summary>
        /// Sets the goal mode. It can be called again later to retarget, because
        /// GetPrimaryTargetPosition reads both fields on every call.
        /// </summary>
        public void ConfigureGoal(bool isFriendly, Transform destination)
        {
            friendly = isFriendly;
            levelGoal = destination;
        }

        /// <summary>
        /// Adds and tunes the body rigidbody, the visuals, the shared grip material and the legs,
        /// then the reusable states, which capture this instance.
        /// </summary>
        private void Initialize()
        {
            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.mass = 0.35f;
            body.useGravity = true;
            body.drag = 0.8f;
            body.angularDrag = 8f;
            body.solverIterations = 16;
            body.solverVelocityIterations = 16;
            // Rotation is frozen so the body never tips over, and the body-space leg targets keep
            // a fixed orientation.
            body.constraints = RigidbodyConstraints.FreezeRotation;
            // Interpolation smooths the rendered position between physics steps; LateUpdate reads
            // the tip positions to draw the legs.
            body.interpolation = RigidbodyInterpolation.Interpolate;

            CreateBodyVisuals();

            // The material is static, so only the first creature ever created builds it.
            if (gripMaterial == null)
            {
                gripMaterial = new PhysicsMaterial("CimimGrip");
                gripMaterial.staticFriction  = 1f;
                gripMaterial.dynamicFriction = 1f;
                gripMaterial.frictionCombine = PhysicsMaterialCombine.Maximum;
                gripMaterial.bounciness      = 0f;
                gripMaterial.bounceCombine   = PhysicsMaterialCombine.Maximum;
            }

            // The legs must exist before the states are made, and CreateLeg needs gripMaterial and
            // the body rigidbody added above.
            for (int i = 0; i < LegCount; i++)
                CreateLeg(i);

            walkingState = new WalkingState(this);
            standUpState = new StandUpState(this);
            prioritizeClimb = new PrioritizeClimb(this);
            descendPlan = new DescendPlan(this);
            edgeClimbPlan = new EdgeClimbPlan(this);
        }

        /// <summary>
        /// Builds the shadow billboard as a child and, only when Unseen supplies an eye sprite, the
        /// eye. With no sprite, eyeRenderer stays null and LateUpdate skips the eye update.
        /// </summary>
        private void CreateBodyVisuals()
        {
            GameObject shadow = new GameObject("CimimShadow");
            shadow.layer = ShadowLayer;
            shadow.transform.SetParent(transform, false);
            bodyRenderer = shadow.AddComponent<SpriteRenderer>();
            bodyRenderer.sprite = Unseen.GetSharedCimimShadowFrame(0);
            bodyRenderer.color = Color.black;
            bodyRenderer.sharedMaterial = Unseen.GetOverlayMaterial();
            bodyRenderer.sortingOrder = ShadowOrder;
            shadow.transform.localScale = Vector3.one * 1.25f;

            Sprite eyeSprite = Unseen.GetUnseenEyeSprite();
            if (eyeSprite == null) return;
            GameObject eye = new GameObject("CimimEye");
            eye.layer = EyeLayer;
            eye.transform.SetParent(transform, true);
            eyeRenderer = eye.AddComponent<SpriteRenderer>();
            eyeRenderer.sprite = eyeSprite;
            eyeRenderer.sharedMaterial = Unseen.GetEyeMaterial();
            eyeRenderer.color = Color.white;
            eyeRenderer.sortingOrder = EyeOrder;
        }

        /// <summary>
        /// Builds one leg: a transform chain for IK, shared segment visuals, a free physics tip
        /// (collider, rigidbody, audio, grabbable prop) and a joint on the body that keeps the tip
        /// within LegLength of the leg root. The tip object is not parented to the creature, so it
        /// moves only under physics and OnDestroy must remove it.
        /// </summary>
        private void CreateLeg(int index)
        {
            // Leg 0 is on the left (side −1) and leg 1 on the right. The direction points outward
            // and down, about (±0.722, −0.692, 0) after normalising.
            float side = index == 0 ? -1f : 1f;
            Vector3 localDirection = new Vector3(side * 0.72f, -0.69f, 0f).normalized;

            GameObject rootObject = new GameObject("CimimLegRoot_" + index);
            Transform root = rootObject.transform;
            root.SetParent(transform, false);
            // Roots sit 0.15 to each side of the body centre; the joint anchor below uses this
            // same local position.
            root.localPosition = Vector3.right * side * 0.15f;
            root.localRotation = Quaternion.FromToRotation(Vector3.right, localDirection);

            List<Transform> bones = new List<Transform> { root };
            Transform previous = root;
            // Each bone sits SegmentLength along the previous one's local x, giving root + 2 bones
            // = 3 transforms and a chain length of 4.
            for (int i = 0; i < SegmentCount; i++)
            {
                GameObject boneObject = new GameObject("CimimLegBone_" + index + "_" + i);
                Transform bone = boneObject.transform;
                bone.SetParent(previous, false);
                bone.localPosition = Vector3.right * SegmentLength;
                bones.Add(bone);
                previous = bone;
            }

            // The arm component is disabled and driven by hand: LateUpdate calls Solve and
            // ApplyPoleNormal on these bones every frame.
            DEN_Hunter_Arm arm = rootObject.AddComponent<DEN_Hunter_Arm>();
            arm.enabled = false;
            arm.armSegments = bones;
            arm.endTransform = bones[bones.Count - 1];

            // The tip starts 3 along the outward-down direction, inside the joint's limit of 4, so
            // the limit spring does not act at spawn.
            Vector3 restingTip = root.position + localDirection * 3f;
            arm.SetTargetPosition(restingTip, Vector3.up);

            // One shared segment visual per bone pair; LateUpdate stretches segment i between
            // bones i and i+1.
            List<Transform> segments = new List<Transform>(SegmentCount);
            for (int s = 0; s < SegmentCount; s++)
                segments.Add(Unseen.CreateSharedLegSegment(root, "CimimLegSegment_" + index + "_" + s));

            GameObject tipObject = new GameObject("CimimLegTip_" + index);
            tipObject.transform.position = restingTip;

            GameObject tipVisualObject = new GameObject("CimimLegTipVisual_" + index);
            tipVisualObject.layer = EyeLayer;
            tipVisualObject.transform.SetParent(tipObject.transform, false);
            MeshFilter tipFilter = tipVisualObject.AddComponent<MeshFilter>();
            tipFilter.sharedMesh = Unseen.CreateTipMesh();
            MeshRenderer tipRenderer = tipVisualObject.AddComponent<MeshRenderer>();
            tipRenderer.sharedMaterial = Unseen.GetOverlayMaterial();
            tipRenderer.sortingOrder = ShadowOrder;

            tipObject.layer = EyeLayer;
            // A solid collider with the grip material. IsOwnCollider recognises the creature's own
            // geometry by comparing against these tip colliders.
            SphereCollider tipCollider = tipObject.AddComponent<SphereCollider>();
            tipCollider.radius = TipRadius;
            tipCollider.sharedMaterial = gripMaterial;
            tipCollider.isTrigger = false;

            Rigidbody tipBody = tipObject.AddComponent<Rigidbody>();
            // The tip mass is set to the value of TipRadius, 0.12; Leg.MoveTo derives its damping
            // from this mass.
            tipBody.mass = TipRadius;
            tipBody.drag = 0.45f;
            tipBody.angularDrag = 6f;
            tipBody.useGravity = true;
            tipBody.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous speculative detection keeps fast-moving tips from passing through thin
            // colliders during launches.
            tipBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            tipBody.solverIterations = 12;
            tipBody.solverVelocityIterations = 12;

            // A 3D audio source on the tip, with volume 0 and no play on awake.
            AudioSource tipAudioSource = tipObject.AddComponent<AudioSource>();
            tipAudioSource.spatialBlend = 1f;
            tipAudioSource.playOnAwake = false;
            tipAudioSource.volume = 0f;

            // The tip is a grabbable prop: its events get fresh empty UnityEvents, and damage and
            // fire are off. IsLegHeld detects a player hand whose grabTarget is this prop.
            CL_Prop prop = tipObject.AddComponent<CL_Prop>();
            prop.onGrabEvent = new UnityEngine.Events.UnityEvent();
            prop.onDropEvent = new UnityEngine.Events.UnityEvent();
            prop.onDamage    = new UnityEngine.Events.UnityEvent();
            prop.onKill      = new UnityEngine.Events.UnityEvent();
            prop.unstickEvent = new UnityEngine.Events.UnityEvent();
            prop.damageable = false;
            prop.canCatchFire = false;

            // The hit, drag, break, unstick and damage sound lists are copied from the first
            // loaded prop with a usable hit clip. Every copy is muted with maxVolume 0, and with
            // no donor prop all lists are empty rather than null.
            CL_Prop borrowedAudio = FindCachedPropWithAudio();
            prop.hitSounds = CopyPropAudioEffects(borrowedAudio != null ? borrowedAudio.hitSounds : null);
            prop.dragSounds = CopyPropAudioEffects(borrowedAudio != null ? borrowedAudio.dragSounds : null);
            prop.breakSounds = CopyPropAudioEffects(borrowedAudio != null ? borrowedAudio.breakSounds : null);
            prop.unstickSounds = CopyPropAudioEffects(borrowedAudio != null ? borrowedAudio.unstickSounds : null);
            prop.damageSounds = CopyPropAudioEffects(borrowedAudio != null ? borrowedAudio.damageSounds : null);
            SetPropAudioVolumes(prop.hitSounds, 0f);
            SetPropAudioVolumes(prop.dragSounds, 0f);
            SetPropAudioVolumes(prop.breakSounds, 0f);
            SetPropAudioVolumes(prop.unstickSounds, 0f);
            SetPropAudioVolumes(prop.damageSounds, 0f);
            prop.holdDistance = 0.65f;
            prop.volume = 0f;
            prop.dragVolume = 0f;

            // Reuses a tagger the tip already has, then tags the tip as a pickupable prop.
            ObjectTagger tagger = tipObject.GetComponent<ObjectTagger>()
                                  ?? tipObject.AddComponent<ObjectTagger>();
            tagger.AddTag("Prop");
            tagger.AddTag("Pickupable");

            // Each leg adds its own joint to the body. Motion is limited on all three axes to
            // LegLength between the leg root (anchor in body space) and the tip centre. Inside
            // that distance the tip moves freely; beyond it the soft limit spring (70, damper 32)
            // pulls it back, and projection is off, so there is no hard snapping.
            ConfigurableJoint joint = gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = tipBody;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = root.localPosition;
            joint.connectedAnchor = Vector3.zero;
            joint.xMotion = ConfigurableJointMotion.Limited;
            joint.yMotion = ConfigurableJointMotion.Limited;
            joint.zMotion = ConfigurableJointMotion.Limited;
            SoftJointLimit limit = joint.linearLimit;
            limit.limit = LegLength;
            joint.linearLimit = limit;
            SoftJointLimitSpring spring = joint.linearLimitSpring;
            spring.spring = 70f;
            spring.damper = 32f;
            joint.linearLimitSpring = spring;
            joint.projectionMode = JointProjectionMode.None;
            joint.enableCollision = false;       // Ignore collisions between joined rigidbodies
            joint.enablePreprocessing = true;

            // When the second leg is built, collisions between its tip and the first tip are
            // switched off, so the two tips never collide.
            foreach (Leg otherLeg in legs)
                if (otherLeg.tipCollider != null)
                    Physics.IgnoreCollision(tipCollider, otherLeg.tipCollider, true);   // Tips do not hit each other.

            // relativeTarget starts one unit to the side and WalkFootDrop below the body in body
            // space; this is the rest pose FixedUpdate pulls toward when no state runs.
            legs.Add(new Leg
            {
                root = root,
                bones = bones,
                segments = segments,
                arm = arm,
                body = GetComponent<Rigidbody>(),
                tipBody = tipBody,
                tipCollider = tipCollider,
                reachJoint = joint,
                tipVisual = tipVisualObject.transform,
                prop = prop,
                relativeTarget = new Vector3(side, -WalkFootDrop, 0f),
                strength = legStrength,
            });
        }

        /// <summary>
        /// Scans every loaded CL_Prop, including ones outside the active scene, since
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets. It returns the
        /// first prop whose first hit effect has at least one clip, otherwise null. CreateLeg calls
        /// it once per leg.
        /// </summary>
        private static CL_Prop FindCachedPropWithAudio()
        {
            CL_Prop[] props = Resources.FindObjectsOfTypeAll<CL_Prop>();
            foreach (CL_Prop prop in props)
            {
                if (prop == null || prop.hitSounds == null || prop.hitSounds.Count <= 0) continue;
                CL_Prop.PropAudioEffect hit = prop.hitSounds[0];
                if (hit != null && hit.clip != null && hit.clip.Count > 0) return prop;
            }
            return null;
        }

        /// <summary>
        /// Returns a new list in every case: effects without clips are dropped, each kept effect
        /// gets its own copy of the clip list, and maxVolume is 0, so changes to the copies never
        /// reach the donor prop.
        /// </summary>
        private static List<CL_Prop.PropAudioEffect> CopyPropAudioEffects(List<CL_Prop.PropAudioEffect> source)
        {
            List<CL_Prop.PropAudioEffect> copy = new List<CL_Prop.PropAudioEffect>();
            if (source == null) return copy;
            foreach (CL_Prop.PropAudioEffect effect in source)
            {
                if (effect == null || effect.clip == null || effect.clip.Count == 0) continue;
                copy.Add(new CL_Prop.PropAudioEffect
                {
                    name = effect.name,
                    minVelocity = effect.minVelocity,
                    maxVelocity = effect.maxVelocity,
                    minPitch = effect.minPitch,
                    maxPitch = effect.maxPitch,
                    maxVolume = 0f,
                    clip = new List<AudioClip>(effect.clip)
                });
            }
            return copy;
        }

        /// <summary>
        /// Expects a non-null list; CreateLeg passes only lists built by CopyPropAudioEffects,
        /// which never returns null.
        /// </summary>
        private static void SetPropAudioVolumes(List<CL_Prop.PropAudioEffect> effects, float volume)
        {
            foreach (CL_Prop.PropAudioEffect effect in effects)
                if (effect != null) effect.maxVolume = volume;
        }

        #endregion

        #region Movement

        /// <summary>
        /// Runs once per physics step, in this order: StandUpState corrects the height, a plan may
        /// start and may take the step, otherwise walking starts if it can, and otherwise each leg
        /// is pulled to its rest target. A plan that sets a goal override and returns false relies
        /// on the walking fallback further down in this same method.
        /// </summary>
        private void FixedUpdate()
        {
            // StandUpState.ShouldUse always returns true, so it runs every step before any plan or
            // state. It stands aside by itself while another non-walking state or a
            // PrioritizeClimb anchor is active.
            if (standUpState != null && standUpState.ShouldUse()) standUpState.FixedUpdate();
            // With nothing running, any waypoint left by a finished plan is dropped, so
            // GetTargetPosition falls back to the primary target.
            if (movementPlanNode == null && movementState == null) hasMovementGoalOverride = false;
            // Descending is checked first, so a target more than 4 below wins over climbing;
            // DescendPlan.ShouldUse limits its own ledge search to once every 0.5 s.
            if (movementPlanNode == null && descendPlan != null && descendPlan.ShouldUse())
            {
                movementPlanNode = descendPlan;
                movementPlanNode.Begin();
            }
            // Climbing is considered only when no plan is running and the primary target is more
            // than 0.5 above the body.
            if (movementPlanNode == null && prioritizeClimb != null &&
                GetPrimaryTargetPosition().y > transform.position.y + 0.5f)
            {
                // Prefer a regular handhold when one is close; use an edge only when
                // nothing useful is within the normal reach.
                if (prioritizeClimb.ShouldUse() && prioritizeClimb.HasNearbyRegularHandhold())
                    movementPlanNode = prioritizeClimb;
                else if (edgeClimbPlan != null && edgeClimbPlan.ShouldUse())
                    movementPlanNode = edgeClimbPlan;
                else if (prioritizeClimb.ShouldUse())
                    movementPlanNode = prioritizeClimb;
                // Begin is called once, as soon as a node is chosen; PrioritizeClimb.Begin and
                // EdgeClimbPlan.Begin also exit any running state.
                if (movementPlanNode != null) movementPlanNode.Begin();
            }
            // A plan returning true has handled the step. A plan returning false, including one
            // that has just set a waypoint to be walked toward, lets the walking fallback below
            // run in the same step.
            if (movementPlanNode != null && movementPlanNode.FixedUpdate()) return;

            // WalkingState is entered only when its ShouldUse finds ground under a foot and flat
            // floor ahead; Enter anchors the grounded feet.
            if (movementState == null)
            {
                if (walkingState.ShouldUse())
                {
                    movementState = walkingState;
                    movementState.Enter();
                }
            }

            // With no state, each leg is pulled toward its relativeTarget in body space, and the
            // body takes the equal and opposite force.
            if (movementState != null)
                movementState.FixedUpdate();
            else
                foreach (Leg leg in legs)
                    if (leg != null) leg.MoveTo(leg.relativeTarget, true, true);
        }

        /// <summary>
        /// Refreshes the parent level every 0.5 s and logs a line whenever the state/plan summary
        /// changes.
        /// </summary>
        private void Update()
        {
            if (Time.time >= nextLevelCheckTime)
            {
                nextLevelCheckTime = Time.time + 0.5f;
                UpdateParentLevel();
            }

            // Log which state is running and which plan node, whenever it changes.
            string state = movementState != null ? movementState.GetType().Name : "StandUp";
            // A null state is reported as StandUp because StandUpState runs every step regardless;
            // while walking it runs alongside, hence the combined label.
            if (movementState == walkingState) state = "Walking + StandUp";
            string node = movementPlanNode != null ? movementPlanNode.GetStatus() : "None";
            string status = state + " | " + node;
            if (status == lastLoggedMovementStatus) return;
            lastLoggedMovementStatus = status;
            Debug.Log("[Cimim] State=" + state + "; Plan=" + node, this);
        }

        /// <summary>
        /// The waypoint from a plan when one is set, otherwise the primary goal; WalkingState,
        /// DescendPlan's walk and the eye follow this.
        /// </summary>
        private Vector3 GetTargetPosition()
        {
            if (hasMovementGoalOverride) return movementGoalOverride;
            return GetPrimaryTargetPosition();
        }

        /// <summary>
        /// Goal that ignores plan waypoints: the player when friendly, else the assigned
        /// destination, else the next level's exit. The last fallback is the creature's own
        /// position, which gives zero distance, so WalkingState.ShouldUse returns false and the
        /// climb and descend checks see no height difference.
        /// </summary>
        public Vector3 GetPrimaryTargetPosition()
        {
            if (friendly)
            {
                ENT_Player player = ENT_Player.GetPlayer();
                return player != null ? player.transform.position : transform.position;
            }
            if (levelGoal != null) return levelGoal.position;
            return nextLevelGoal != null ? nextLevelGoal.position : transform.position;
        }

        /// <summary>
        /// Picks the level closest to the creature, falling back to an M_Level parent, and
        /// reparents under it while keeping the world position. If no level is found, parentLevel
        /// keeps its old value. The next exit is recomputed on every call, even when the level has
        /// not changed.
        /// </summary>
        private void UpdateParentLevel()
        {
            WorldLoader.LevelInfo level = WorldLoader.GetClosestLevelToPosition(transform.position);
            M_Level current = level != null ? level.GetLevel() : null;
            if (current == null) current = GetComponentInParent<M_Level>();
            if (current != null && current != parentLevel)
            {
                parentLevel = current;
                transform.SetParent(parentLevel.transform, true);
            }
            nextLevelGoal = FindNextLevelExit(parentLevel);
        }

        /// <summary>
        /// Finds the first entry for level in the current branch and returns the exit of the first
        /// later level that has one. Only the first matching entry is examined (break). Returns
        /// null when the level, the loader or the branch is missing, or when no later exit exists.
        /// </summary>
        private static Transform FindNextLevelExit(M_Level level)
        {
            if (level == null || WorldLoader.instance == null) return null;
            WorldLoader.BranchInfo branch = WorldLoader.instance.GetCurrentBranch();
            if (branch == null || branch.levelTracker == null) return null;

            for (int i = 0; i < branch.levelTracker.Count; i++)
            {
                WorldLoader.LevelInfo info = branch.levelTracker[i];
                if (info == null || info.GetLevel() != level) continue;
                for (int j = i + 1; j < branch.levelTracker.Count; j++)
                {
                    WorldLoader.LevelInfo next = branch.levelTracker[j];
                    M_Level nextLevel = next != null ? next.GetLevel() : null;
                    Transform exit = nextLevel != null ? nextLevel.GetLevelExit() : null;
                    if (exit != null) return exit;
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// First leg in list order that is loose and not held by the player; null when every leg is
        /// anchored or held.
        /// </summary>
        private Leg GetFreeLeg()
        {
            foreach (Leg leg in legs)
                if (leg != null && leg.tipBody != null && !leg.anchored && !IsLegHeld(leg)) return leg;
            return null;
        }

        /// <summary>
        /// First anchored leg in list order that the player is not holding.
        /// </summary>
        private Leg GetAnchoredLeg()
        {
            foreach (Leg leg in legs)
                if (leg != null && leg.tipBody != null && leg.anchored && !IsLegHeld(leg)) return leg;
            return null;
        }

        /// <summary>
        /// Estimates how far the creature can get from a leg launch: LegLength plus a capped flight
        /// distance. With the defaults (legStrength 18, mass 0.35, gravity 9.81): speed term
        /// 18·2/0.35 ≈ 102.9, launch speed √(2·102.9·6.8) ≈ 37.4, flight time √(2·6.8/9.81) ≈ 1.18
        /// s, horizontal 37.4·1.18·0.25 ≈ 11.0, capped at 6.8. The factor is 0.8 − 0.8·0.03 =
        /// 0.776, so the reach is 4 + 6.8·0.776 ≈ 9.28.
        /// </summary>
        private float GetClimbReach()
        {
            Rigidbody creatureBody = GetComponent<Rigidbody>();
            // A missing body falls back to the default mass of 0.35, and the 0.05 floor keeps the
            // division finite.
            float mass = creatureBody != null ? Mathf.Max(0.05f, creatureBody.mass) : 0.35f;
            float maxRiseHeight = 6.8f;
            float maxVerticalSpeed = Mathf.Max(0f, legStrength) * 2f / mass;
            float upwardLaunchSpeed = Mathf.Sqrt(2f * maxVerticalSpeed * maxRiseHeight);
            float flightSeconds = Mathf.Sqrt(2f * maxRiseHeight / Mathf.Max(0.1f, Physics.gravity.magnitude));
            float horizontalReach = upwardLaunchSpeed * flightSeconds * 0.25f;
            // The factor drops by 0.03 per unit of body drag, starting from 0.8, and is clamped to
            // 0..1.
            float drag = Mathf.Clamp01(0.8f - Mathf.Max(0f, creatureBody != null ? creatureBody.drag : 0f) * 0.03f);
            return LegLength + Mathf.Min(maxRiseHeight, horizontalReach) * drag;
        }

        #endregion

        #region Vision

        /// <summary> Returns every object in Cimim's eye sight: colliders within sight range
        ///           that lie inside the view cone and are not hidden behind something else.
        ///           Each object appears once.
        ///           Optional <paramref name="filter"/> narrows the result (e.g. only the player).</summary>
        public List<GameObject> GetObjectsInSight(System.Func<GameObject, bool> filter = null)
        {
            List<GameObject> found = new List<GameObject>();
            // Sight starts 0.12 in front of the body centre along the current eye direction;
            // IsInSight uses the same origin.
            Vector3 origin = transform.position + GetEyeDirection() * TipRadius;

            // Overlaps ignore triggers and stop at 128 colliders; a negative sightRange is treated
            // as 0.
            int count = Physics.OverlapSphereNonAlloc(origin, Mathf.Max(0f, sightRange), sightColliderBuffer, sightLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = sightColliderBuffer[i];
                if (col == null || IsOwnCollider(col)) continue;

                // Colliders are grouped by sight object. An entity with several colliders keeps
                // being tested collider by collider until one is visible, and is listed only once.
                // The filter runs before the raycast test.
                GameObject sightObject = GetSightObject(col);
                if (sightObject == null || found.Contains(sightObject)) continue;
                if (filter != null && !filter(sightObject)) continue;
                if (IsVisibleFromEye(col, sightObject, origin)) found.Add(sightObject);
            }
            return found;
        }

        /// <summary> First object that matches the optional filter, or null. Prefer this
        ///           for "is the player in sight?" style checks.</summary>
        public GameObject FindObjectInSight(System.Func<GameObject, bool> filter)
        {
            // Returns the first visible object in overlap order, not the nearest one.
            List<GameObject> sight = GetObjectsInSight(filter);
            return sight.Count > 0 ? sight[0] : null;
        }

        /// <summary> True while any of the candidate's colliders are inside the sight cone.</summary>
        public bool IsInSight(GameObject candidate, System.Func<GameObject, bool> filter = null)
        {
            if (candidate == null) return false;
            // The candidate is first resolved to its GameEntity, on itself or a parent, so passing
            // any child of an entity tests all of the entity's colliders.
            GameEntity entity = candidate.GetComponent<GameEntity>() ?? candidate.GetComponentInParent<GameEntity>();
            GameObject sightObject = entity != null ? entity.gameObject : candidate;
            if (filter != null && !filter(sightObject)) return false;

            Collider[] candidateColliders = sightObject.GetComponentsInChildren<Collider>();
            Vector3 origin = transform.position + GetEyeDirection() * TipRadius;
            foreach (Collider col in candidateColliders)
            {
                if (col == null || IsOwnCollider(col)) continue;
                if (IsVisibleFromEye(col, sightObject, origin)) return true;
            }
            return false;
        }

        /// <summary> GameEntity colliders resolve to their root; any other collider
        ///           falls back to its rigidbody root or the collider itself.</summary>
        private GameObject GetSightObject(Collider collider)
        {
            GameEntity entity = collider.GetComponentInParent<GameEntity>();
            if (entity != null) return entity.gameObject;
            Rigidbody body = collider.attachedRigidbody;
            return body != null ? body.gameObject : collider.gameObject;
        }

        /// <summary> Range and cone rejection, then a raycast from the eye
        ///           to the nearest surface point on the collider. The nearest hit in
        ///           that line of sight wins, so anything in front of the candidate
        ///           hides it.</summary>
        private bool IsVisibleFromEye(Collider collider, GameObject candidate, Vector3 origin)
        {
            // Aims at the nearest surface point rather than the centre, so a large object that is
            // only partly within range can still be seen.
            Vector3 target = GetColliderSurfacePoint(collider, origin);
            Vector3 direction = target - origin;
            float distance = direction.magnitude;
            if (distance > sightRange) return false;
            // An eye touching or inside the collider counts as seeing it, with no cone or ray
            // test.
            if (distance <= 0.001f) return true;

            direction /= distance;
            // Half-angle test: with 110 the limit is 55 degrees from the eye direction; values
            // outside 0..360 are clamped first.
            if (Vector3.Angle(GetEyeDirection(), direction) > Mathf.Clamp(sightFieldOfView, 0f, 360f) * 0.5f)
                return false;

            // The extra 0.02 makes the ray reach the target surface itself, so the candidate is
            // hit when nothing stands in front of it. Triggers and the creature's tips are
            // ignored.
            int hitCount = Physics.RaycastNonAlloc(
                origin, direction, sightRaycastBuffer, distance + 0.02f,
                sightLayers, QueryTriggerInteraction.Ignore);
            float closest = float.MaxValue;
            GameObject closestObject = null;
            // Keeps the nearest valid hit by hand, because RaycastNonAlloc returns hits in no
            // particular order.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = sightRaycastBuffer[i];
                if (hit.collider == null || IsOwnCollider(hit.collider) || hit.distance >= closest) continue;
                closest = hit.distance;
                closestObject = GetSightObject(hit.collider);
            }
            // Visible only when the nearest hit resolves to the same sight object; with no hit at
            // all closestObject stays null and the result is false.
            return closestObject == candidate;
        }

        #endregion

        #region Physics queries

        /// <summary>
        /// Compares every player hand's grabTarget with this leg's prop; false when there is no
        /// player.
        /// </summary>
        private bool IsLegHeld(Leg leg)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null || leg == null || leg.prop == null) return false;
            foreach (ENT_Player.Hand hand in player.hands)
                if (hand != null && hand.grabTarget == leg.prop) return true;
            return false;
        }

        /// <summary>
        /// Looks for ground just under a tip. The ray starts 0.66 above the tip (0.18 + 0.48) and
        /// reaches 0.67 below it, only surfaces facing up by at least 0.7 count, and the tip's
        /// bottom must be between 0.05 below and 0.2 above the hit. Example: a tip at y 1.2 over a
        /// floor at 1.0 gives a gap of 1.2 − 0.12 − 1.0 = 0.08, so it is grounded.
        /// </summary>
        private bool TryGetGround(Leg leg, out RaycastHit ground)
        {
            ground = default(RaycastHit);
            if (leg == null || leg.tipBody == null) return false;
            if (!TryGetHorizontalSurface(leg.tipBody.position + Vector3.up * 0.18f, 0.48f, 0.85f, out ground))
                return false;
            if (Vector3.Dot(ground.normal, Vector3.up) < 0.7f) return false;
            float gap = leg.tipBody.position.y - TipRadius - ground.point.y;
            return gap >= -0.05f && gap <= 0.2f;
        }

        /// <summary>
        /// Stores the result in leg.grounded, which WalkingState reads to plant feet and to finish
        /// steps; nothing else updates that flag.
        /// </summary>
        private void RefreshGroundState(Leg leg)
        {
            if (leg == null) return;
            RaycastHit ground;
            leg.grounded = TryGetGround(leg, out ground);
        }

        /// <summary>
        /// Finds near-flat floor under point. The ray starts 6 above it (WalkFootDrop + 4) and runs
        /// 22, reaching 16 below. Hits steeper than 0.85, hits on the creature's tips and hits more
        /// than 4 above the body are skipped, and the hit closest in height to point wins.
        /// </summary>
        private bool TryGetStandSurface(Vector3 point, out RaycastHit surface)
        {
            const float probeHeight = WalkFootDrop + 4f;
            int hitCount = Physics.RaycastNonAlloc(
                point + Vector3.up * probeHeight, Vector3.down, surfaceHitBuffer,
                probeHeight + 16f, ~4, QueryTriggerInteraction.Ignore);

            float best = float.MaxValue;
            surface = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = surfaceHitBuffer[i];
                if (hit.collider == null || IsOwnCollider(hit.collider) ||
                    Vector3.Dot(hit.normal, Vector3.up) < 0.85f ||
                    hit.point.y > transform.position.y + 4f) continue;
                float distance = Mathf.Abs(point.y - hit.point.y);
                if (distance >= best) continue;
                best = distance;
                surface = hit;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Closest point on the collider's surface to query, or the nearest point on its bounds box
        /// when no probe ray hits.
        /// </summary>
        private static Vector3 GetColliderSurfacePoint(Collider collider, Vector3 query)
        {
            if (collider == null) return query;
            Vector3 point;
            if (TryGetColliderSurfacePoint(collider, query, out point)) return point;
            return collider.bounds.ClosestPoint(query);
        }

        /// <summary>
        /// Approximates the closest surface point by casting one ray per probe direction from
        /// outside the collider back through query, keeping the hit nearest query. The start
        /// distance, |query − centre| + extents magnitude + 0.1, puts every ray start outside the
        /// bounds, and the length of twice that carries each ray past query. Returns false for a
        /// null or disabled collider, or when no ray hits.
        /// </summary>
        private static bool TryGetColliderSurfacePoint(Collider collider, Vector3 query, out Vector3 point)
        {
            point = query;
            if (collider == null || !collider.enabled) return false;

            Bounds bounds = collider.bounds;
            float best = float.MaxValue;
            float maxDistance = Vector3.Distance(query, bounds.center) + bounds.extents.magnitude + 0.1f;
            for (int i = 0; i < colliderRayDirections.Length; i++)
            {
                Vector3 direction = colliderRayDirections[i];
                Ray ray = new Ray(query + direction * maxDistance, -direction);
                RaycastHit hit;
                if (!collider.Raycast(ray, out hit, maxDistance * 2f)) continue;
                float sqrDistance = (hit.point - query).sqrMagnitude;
                if (sqrDistance >= best) continue;
                best = sqrDistance;
                point = hit.point;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Confirms that point lies on the collider surface. Rays start 0.6 out in each probe
        /// direction and run 1.2 back through point, and the closest hit must be within 0.3.
        /// contact receives that hit, or stays equal to point when the result is false.
        /// </summary>
        private static bool TryGetSurfaceContact(Collider collider, Vector3 point, out Vector3 contact)
        {
            contact = point;
            if (collider == null || !collider.enabled) return false;

            const float maximumContactDistance = 0.3f;
            float best = maximumContactDistance * maximumContactDistance;
            for (int i = 0; i < colliderRayDirections.Length; i++)
            {
                Vector3 direction = colliderRayDirections[i];
                RaycastHit hit;
                if (!collider.Raycast(new Ray(point + direction * 0.6f, -direction), out hit, 1.2f))
                    continue;
                float sqrDistance = (hit.point - point).sqrMagnitude;
                if (sqrDistance >= best) continue;
                best = sqrDistance;
                contact = hit.point;
            }
            return best < maximumContactDistance * maximumContactDistance;
        }

        /// <summary>
        /// Sets the body target from the planted, unheld feet: the horizontal position of the
        /// planted foot farthest along direction (the swinging leg excluded), at WalkFootDrop above
        /// the lowest planted foot. If no foot qualifies for either role, the previous target is
        /// kept. Example: feet anchored at (0, 0, 0) and (1, 0.2, 0), walking along +x with no
        /// swing leg, give (1, 2, 0).
        /// </summary>
        private void UpdateWalkingBodyTarget(Vector3 direction, int swingLegIndex)
        {
            Leg stanceLow = null;
            Leg forwardLeg = null;
            float bestForwardDistance = float.NegativeInfinity;
            for (int i = 0; i < legs.Count; i++)
            {
                Leg leg = legs[i];
                if (leg == null || !leg.anchored || IsLegHeld(leg)) continue;
                if (i != swingLegIndex)
                {
                    float forwardDistance = Vector3.Dot(leg.anchorPosition - transform.position, direction);
                    if (forwardLeg == null || forwardDistance > bestForwardDistance)
                    {
                        forwardLeg = leg;
                        bestForwardDistance = forwardDistance;
                    }
                }
                if (stanceLow == null || leg.anchorPosition.y < stanceLow.anchorPosition.y)
                    stanceLow = leg;
            }
            if (stanceLow == null || forwardLeg == null) return;
            bodyTargetPosition = new Vector3(
                forwardLeg.anchorPosition.x,
                stanceLow.anchorPosition.y + WalkFootDrop,
                forwardLeg.anchorPosition.z);
        }
        /// <summary> World-space horizontal surface under 'point' (the nearest hit wins).</summary>
        private bool TryGetHorizontalSurface(Vector3 point, float startHeight, float distance,
                                             out RaycastHit surface)
        {
            // The ray starts startHeight above point and runs distance + startHeight, so it covers
            // from startHeight above to distance below point. Hits steeper than 0.7 and hits on
            // the creature's tips are skipped, and the hit nearest point in 3D wins.
            int hitCount = Physics.RaycastNonAlloc(
                point + Vector3.up * startHeight, Vector3.down, surfaceHitBuffer, distance + startHeight, ~4,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            surface = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = surfaceHitBuffer[i];
                if (hit.collider == null || IsOwnCollider(hit.collider) || Vector3.Dot(hit.normal, Vector3.up) < 0.7f)
                    continue;
                float distanceSq = (hit.point - point).sqrMagnitude;
                if (distanceSq >= best) continue;
                best = distanceSq;
                surface = hit;
                found = true;
            }
            return found;
        }

        /// <summary> True when the collider belongs to one of Cimim's own legs.</summary>
        private bool IsOwnCollider(Collider collider)
        {
            foreach (Leg leg in legs)
                if (leg != null && leg.tipCollider == collider) return true;
            return false;
        }

        /// <summary> True when there is a handhold or a walkable top above the body within reach.</summary>
        private bool HasHigherSupportInReach()
        {
            // Searches a radius of LegLength around the body centre and includes triggers. Any
            // overlapped active handhold whose nearest surface point is more than 1 above the body
            // and within 4 of it counts.
            int hitCount = Physics.OverlapSphereNonAlloc(
                transform.position, LegLength, overlapBuffer, ~4, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = overlapBuffer[i];
                if (collider == null || IsOwnCollider(collider)) continue;
                CL_Handhold handhold = collider.GetComponentInParent<CL_Handhold>();
                if (handhold != null && handhold.active)
                {
                    Vector3 point = GetColliderSurfacePoint(collider, transform.position);
                    float height = point.y - transform.position.y;
                    if (height > 1f && Vector3.Distance(transform.position, point) <= LegLength)
                        return true;
                }

                // For every other collider, and for handholds that failed the test above, a ray
                // from 1 above the bounds top down to 0.7 above the bounds bottom looks for an
                // up-facing top of that same collider that is above the body and within reach.
                Bounds bounds = collider.bounds;
                Vector3 top = new Vector3(bounds.center.x, bounds.max.y + 1f, bounds.center.z);
                int surfaceCount = Physics.RaycastNonAlloc(top, Vector3.down, surfaceHitBuffer,
                                                           bounds.size.y + 0.3f, ~4,
                                                           QueryTriggerInteraction.Ignore);
                for (int h = 0; h < surfaceCount; h++)
                {
                    RaycastHit hit = surfaceHitBuffer[h];
                    if (hit.collider == collider && Vector3.Dot(hit.normal, Vector3.up) >= 0.85f &&
                        hit.point.y > transform.position.y + 0.1f &&
                        Vector3.Distance(transform.position, hit.point) <= LegLength) return true;
                }
            }
            return false;
        }

        #endregion

        #region Render

        /// <summary>
        /// Visual pass after physics: eases the eye toward its look target, turns the shadow to the
        /// camera, advances the shadow animation, poses the eye, and poses each leg's bones and
        /// visuals from its physics tip. Nothing here applies forces.
        /// </summary>
        private void LateUpdate()
        {
            Vector3 rawEyeDirection = hasEyeLookOverride
                ? eyeLookTarget - transform.position
                : GetTargetPosition() - transform.position;
            // A target at the creature's own position falls back to the body's forward axis, so
            // Normalize always gets a non-zero vector.
            if (rawEyeDirection.sqrMagnitude < 0.0001f) rawEyeDirection = transform.forward;
            rawEyeDirection.Normalize();

            // Turn the eye smoothly toward its look direction.
            if (!hasSmoothedEyeDirection)
            {
                // The first frame snaps to the raw direction; later frames ease toward it.
                smoothedEyeDirection = rawEyeDirection;
                hasSmoothedEyeDirection = true;
            }
            else
            {
                // Exponential blend that does not depend on frame rate; see EyeTurnSpeed for the
                // numbers.
                float blend = 1f - Mathf.Exp(-EyeTurnSpeed * Time.deltaTime);
                smoothedEyeDirection = Vector3.Slerp(
                    smoothedEyeDirection, rawEyeDirection, blend).normalized;
            }

            // Camera.main is read again every frame, so a change of camera is picked up at once.
            viewCamera = Camera.main;
            if (viewCamera != null && bodyRenderer != null)
            {
                // Turns the shadow so its forward axis points at the camera, using the camera's
                // up.
                Vector3 shadowToView = viewCamera.transform.position - bodyRenderer.transform.position;
                if (shadowToView.sqrMagnitude > 0.0001f)
                    bodyRenderer.transform.rotation = Quaternion.LookRotation(
                        shadowToView.normalized, viewCamera.transform.up);
            }

            // Every 0.1 s the shadow shows the next shared frame, wrapping round by the frame
            // count.
            if (Time.time >= nextShadowFrameTime && bodyRenderer != null)
            {
                nextShadowFrameTime = Time.time + 0.1f;
                int count = Unseen.SharedCimimShadowFrameCount;
                shadowFrame = (shadowFrame + 1) % count;
                bodyRenderer.sprite = Unseen.GetSharedCimimShadowFrame(shadowFrame);
            }
            if (eyeRenderer != null)
                Unseen.UpdateSharedEyePose(eyeRenderer, transform, GetEyeDirection(), TipRadius, 0.45f, 0f);

            foreach (Leg leg in legs)
            {
                if (leg == null || leg.tipBody == null) continue;
                // The IK chain is solved toward the physics tip every frame, so the drawn leg
                // always ends at the tip body; the bones never drive the tip.
                leg.arm.Solve(leg.bones, leg.tipBody.position, 5, 1f);
                // The bend plane of the chain then comes from GetLegPoleNormal.
                DEN_Hunter_Arm.ApplyPoleNormal(leg.bones, GetLegPoleNormal(leg), 1f);

                // Segment i spans bones i and i+1; bones has one more entry than segments, so the
                // index stays in range.
                for (int i = 0; i < leg.segments.Count; i++)
                    Unseen.UpdateSharedLegSegment(leg.segments[i],
                        leg.bones[i].position, leg.bones[i + 1].position);

                // Place a short tip visual between the last bone and the tip body.
                if (leg.tipVisual != null)
                {
                    // The tip visual runs from the tip back toward the second-to-last bone. Its
                    // length is that distance capped at 0.3, it is centred half that length behind
                    // the tip, and its z scale equals the length. Example: a tip 1.0 from that
                    // bone draws a piece 0.3 long, centred 0.15 behind the tip.
                    Vector3 tip = leg.tipBody.position;
                    Vector3 toTip = tip - leg.bones[leg.bones.Count - 2].position;
                    // A zero-length span falls back to the root's right axis, so LookRotation gets
                    // a valid direction.
                    if (toTip.sqrMagnitude < 0.0001f) toTip = leg.root.right;
                    float visibleLength = Mathf.Min(0.3f, Vector3.Distance(tip, leg.bones[leg.bones.Count - 2].position));
                    leg.tipVisual.position = tip - toTip.normalized * (visibleLength * 0.5f);
                    leg.tipVisual.rotation = Quaternion.LookRotation(toTip.normalized, transform.up);
                    leg.tipVisual.localScale = new Vector3(0.08f, 0.08f, visibleLength);
                }
            }
        }

        /// <summary>
        /// Normal of the plane the leg bends in: the cross product of the root-to-tip axis and a
        /// preferred bend direction. When a cross product vanishes because the vectors are
        /// parallel, the outward direction and then world forward are used instead; the result is
        /// normalised.
        /// </summary>
        private Vector3 GetLegPoleNormal(Leg leg)
        {
            Vector3 limbAxis = leg.tipBody.position - leg.bones[0].position;
            if (limbAxis.sqrMagnitude < 0.0001f) limbAxis = Vector3.down;
            limbAxis.Normalize();

            Vector3 awayFromGaze = -GetEyeDirection();
            // Outward is the horizontal offset from the body centre to the leg root. The roots sit
            // 0.15 to the side, so this is normally non-zero, and the fallback uses the side of
            // the root's local x.
            Vector3 away = Vector3.ProjectOnPlane(leg.root.position - transform.position, Vector3.up);
            if (away.sqrMagnitude < 0.0001f)
                away = transform.right * (leg.root.localPosition.x < 0f ? -1f : 1f);
            away.Normalize();

            // Bend both limbs outward and downward, away from the gaze.
            Vector3 target = (Vector3.down * 0.7f + awayFromGaze * 0.6f + away * 0.8f).normalized;

            Vector3 polePlaneNormal = Vector3.Cross(limbAxis, target);
            if (polePlaneNormal.sqrMagnitude < 0.0001f)
                polePlaneNormal = Vector3.Cross(limbAxis, away);
            if (polePlaneNormal.sqrMagnitude < 0.0001f)
                polePlaneNormal = Vector3.Cross(limbAxis, Vector3.forward);
            return polePlaneNormal.normalized;
        }

        /// <summary>
        /// The smoothed direction once LateUpdate has produced one; before that, the raw direction
        /// to the look override or the target, or forward when that is zero. The sight queries and
        /// the pole normal use this.
        /// </summary>
        private Vector3 GetEyeDirection()
        {
            if (hasSmoothedEyeDirection && smoothedEyeDirection.sqrMagnitude > 0.0001f)
                return smoothedEyeDirection.normalized;

            Vector3 direction = hasEyeLookOverride
                ? eyeLookTarget - transform.position
                : GetTargetPosition() - transform.position;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
        }

        /// <summary>
        /// Makes LateUpdate and GetEyeDirection aim at worldPosition until ClearEyeLookOverride is
        /// called.
        /// </summary>
        private void SetEyeLookTarget(Vector3 worldPosition)
        {
            eyeLookTarget = worldPosition;
            hasEyeLookOverride = true;
        }

        private void ClearEyeLookOverride()
        {
            hasEyeLookOverride = false;
            // Leave hasSmoothedEyeDirection true. Temporary plans then decay
            // smoothly back to the primary target instead of snapping instantly.
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Returns the shared segment visuals and destroys the tip objects, which are not children
        /// of the creature and would otherwise stay behind when it goes.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Leg leg in legs)
            {
                if (leg == null) continue;
                foreach (Transform segment in leg.segments)
                    Unseen.ReleaseSharedLegSegment(segment);
                if (leg.tipBody != null) Destroy(leg.tipBody.gameObject);
            }
        }

        #endregion

        #region Types

        /// <summary>
        /// Per-leg data and force helpers. anchored and anchorPosition are shared by every state
        /// and plan: an anchored tip is kinematic and fixed, and forces on the body act at or
        /// toward anchorPosition.
        /// </summary>
        private sealed class Leg
        {
            public Transform root;
            /// <summary>
            /// IK chain: the root, then two bones; bones.Count is always segments.Count + 1.
            /// </summary>
            public List<Transform> bones;
            public List<Transform> segments;
            public DEN_Hunter_Arm arm;
            /// <summary>
            /// The creature's own rigidbody, which receives the reaction and pull forces.
            /// </summary>
            public Rigidbody body;
            public Rigidbody tipBody;
            public SphereCollider tipCollider;
            /// <summary>
            /// Joint on the body that limits this tip to LegLength from the root.
            /// </summary>
            public ConfigurableJoint reachJoint;
            public Transform tipVisual;
            public CL_Prop prop;
            /// <summary>
            /// Body-space target that MoveTo aims for when isRelative is true; states rewrite it
            /// every step.
            /// </summary>
            public Vector3 relativeTarget;
            /// <summary>
            /// World point that pull forces act at. SetAnchored sets it to the tip position, and
            /// the grab and reach states then move it to the confirmed surface contact.
            /// </summary>
            public Vector3 anchorPosition;
            /// <summary>
            /// True while the tip is kinematic and planted; it changes only through SetAnchored,
            /// which keeps the kinematic flag in step with it.
            /// </summary>
            public bool anchored;
            /// <summary>
            /// Last result of RefreshGroundState.
            /// </summary>
            public bool grounded;
            /// <summary>
            /// Copied from legStrength when the leg is built.
            /// </summary>
            public float strength;

            /// <summary> Pushes the tip toward a target. Position is in the Cimim local space by default.</summary>
            public void MoveTo(Vector3 position, bool isRelative = true, bool applyBodyReaction = true)
            {
                // Does nothing without both bodies or with a strength that is not positive.
                if (body == null || tipBody == null || strength <= 0f) return;

                // A leg the player is holding is released from its anchor and gets no force, so it
                // hangs freely in the hand.
                ENT_Player player = ENT_Player.GetPlayer();
                if (prop != null && player != null)
                    foreach (ENT_Player.Hand hand in player.hands)
                        if (hand != null && hand.grabTarget == prop)
                        {
                            SetAnchored(false);
                            return;
                        }

                // Relative positions are body-local points passed through TransformPoint, so they
                // follow the body's current position.
                Vector3 target = isRelative ? body.transform.TransformPoint(position) : position;
                Vector3 offset = target - tipBody.position;
                // Damping acts on the tip's velocity relative to the body's velocity at the target
                // point, so a tip keeping pace with the body is not braked.
                Vector3 bodyVelocity = body.GetPointVelocity(target);
                float springCoefficient = strength;
                // Critical damping for the tip, c = 2√(k·m); with k = 18 and m = 0.12 this is
                // 2·√2.16 ≈ 2.94.
                float dampingCoefficient = 2f * Mathf.Sqrt(springCoefficient * Mathf.Max(0.001f, tipBody.mass));
                Vector3 relativeVelocity = tipBody.velocity - bodyVelocity;
                Vector3 tipForce = offset * springCoefficient - relativeVelocity * dampingCoefficient;
                // The force is capped at strength. Example: a tip 2 from its target and at rest
                // relative to the body gives 2·18 = 36, which is clamped to 18.
                tipForce = Vector3.ClampMagnitude(tipForce, strength);
                // An anchored tip is kinematic and receives no force, but the body reaction below
                // still acts; this is how planted legs move the body.
                if (!anchored)
                    tipBody.AddForce(tipForce, ForceMode.Force);
                // The body gets the opposite force at the target point; with an anchored tip, this
                // pulls the body until body + target in world space meets the tip. Passing false,
                // as the reaching climb states do, moves the tip without pushing the body back.
                if (applyBodyReaction)
                    body.AddForceAtPosition(-tipForce, target, ForceMode.Force);
            }

            /// <summary>
            /// A constant force of size strength on the body at the anchor point, along direction;
            /// it acts only while anchored and for a non-zero direction.
            /// </summary>
            public void PullBodyToward(Vector3 direction)
            {
                if (!anchored || body == null || direction.sqrMagnitude < 0.0001f) return;
                body.AddForceAtPosition(direction.normalized * strength,
                                        anchorPosition, ForceMode.Force);
            }

            /// <summary>
            /// Switches anchoring. A call with the current value does nothing, so anchorPosition is
            /// captured only on a change from false to true. Anchoring records the tip position and
            /// zeroes its velocity before the tip turns kinematic; releasing turns physics back on
            /// without moving the tip.
            /// </summary>
            public void SetAnchored(bool value)
            {
                if (tipBody == null || anchored == value) return;
                anchored = value;
                if (value)
                {
                    anchorPosition = tipBody.position;
                    if (!tipBody.isKinematic)
                    {
                        tipBody.velocity = Vector3.zero;
                        tipBody.angularVelocity = Vector3.zero;
                    }
                }
                // An anchored tip is kinematic, so it stays where it was planted.
                tipBody.isKinematic = value;
            }
        }

        /// <summary> Base for every movement behaviour. Each state owns its own pose logic.</summary>
        public abstract class MovementState
        {
            /// <summary>
            /// Back reference each state uses to read the legs and queries and to end itself by
            /// clearing cimim.movementState.
            /// </summary>
            protected readonly Cimim cimim;
            /// <summary>
            /// Progress watch: the best remaining distance seen so far, and how long it has gone
            /// without improving by TipRadius.
            /// </summary>
            private bool hasProgressSample;
            private float bestProgressDistance;
            private float noProgressTime;
            protected MovementState(Cimim creature) { cimim = creature; }

            /// <summary>
            /// The reusable states answer this; the one-shot states that plans create always return
            /// false.
            /// </summary>
            public abstract bool ShouldUse();
            public abstract void FixedUpdate();
            /// <summary>
            /// Enter resets the progress watch. A newly built state that is run without Enter
            /// behaves the same way, because hasProgressSample starts false.
            /// </summary>
            public virtual void Enter() { ResetProgressWatch(); }
            public virtual void Exit() { }

            protected void ResetProgressWatch()
            {
                hasProgressSample = false;
                bestProgressDistance = float.PositiveInfinity;
                noProgressTime = 0f;
            }

            /// <summary> Resets only after real progress. Reversing/oscillation becomes a stall.</summary>
            protected bool HasStalled(float remainingDistance)
            {
                // NaN or infinite distances neither count as progress nor advance the timer.
                if (float.IsNaN(remainingDistance) || float.IsInfinity(remainingDistance)) return false;
                // The first sample only records a baseline.
                if (!hasProgressSample)
                {
                    hasProgressSample = true;
                    bestProgressDistance = remainingDistance;
                    noProgressTime = 0f;
                    return false;
                }
                // Only a gain of at least TipRadius counts as progress. Example: with a baseline
                // of 10, readings of 9.95 or 10.3 add time, while a reading of 9.88 resets the
                // timer and becomes the new best.
                if (remainingDistance <= bestProgressDistance - TipRadius)
                {
                    bestProgressDistance = remainingDistance;
                    noProgressTime = 0f;
                    return false;
                }
                // After 5 s of summed fixed steps without progress this returns true, and it keeps
                // returning true until a reset or real progress.
                noProgressTime += Time.fixedDeltaTime;
                return noProgressTime >= 5f;
            }
        }

        /// <summary> Base for a higher-level plan that drives movement states toward a goal.</summary>
        public abstract class MovementPlanNode
        {
            /// <summary>
            /// Same progress watch as MovementState, kept separately, so a plan and its current
            /// state stall independently.
            /// </summary>
            protected readonly Cimim cimim;
            private bool hasProgressSample;
            private float bestProgressDistance;
            private float noProgressTime;
            protected MovementPlanNode(Cimim creature) { cimim = creature; }

            public abstract bool ShouldUse();
            public abstract void Begin();
            /// <summary>
            /// Returns true when the plan handled the step, which makes Cimim.FixedUpdate skip
            /// walking and the rest pose.
            /// </summary>
            public abstract bool FixedUpdate();
            /// <summary>
            /// Plans end themselves by calling End and clearing cimim.movementPlanNode.
            /// </summary>
            public virtual void End() { }
            /// <summary>
            /// Text shown in the movement log.
            /// </summary>
            public virtual string GetStatus() { return GetType().Name; }

            protected void ResetProgressWatch()
            {
                hasProgressSample = false;
                bestProgressDistance = float.PositiveInfinity;
                noProgressTime = 0f;
            }

            /// <summary> Resets only after real progress. Reversing/oscillation becomes a stall.</summary>
            protected bool HasStalled(float remainingDistance)
            {
                if (float.IsNaN(remainingDistance) || float.IsInfinity(remainingDistance)) return false;
                if (!hasProgressSample)
                {
                    hasProgressSample = true;
                    bestProgressDistance = remainingDistance;
                    noProgressTime = 0f;
                    return false;
                }
                if (remainingDistance <= bestProgressDistance - TipRadius)
                {
                    bestProgressDistance = remainingDistance;
                    noProgressTime = 0f;
                    return false;
                }
                noProgressTime += Time.fixedDeltaTime;
                return noProgressTime >= 5f;
            }
        }

        /// <summary> A point on a handhold, kept in the collider's local space so it follows moving holds.</summary>
        private sealed class ClimbTarget
        {
            /// <summary>
            /// The handhold this target belongs to; a hold that is null or inactive makes the climb
            /// states stop.
            /// </summary>
            public CL_Handhold handhold;
            public Collider collider;
            public Vector3 point;
            /// <summary>
            /// The point in the collider's local space, or in the handhold's when there is no
            /// collider, captured when the target is made.
            /// </summary>
            public Vector3 localPoint;
            public bool isSurfaceTop;

            /// <summary>
            /// Follows the moving collider first, then the handhold transform, and uses the fixed
            /// world point only when both are gone.
            /// </summary>
            public Vector3 CurrentPoint
            {
                get
                {
                    if (collider != null) return collider.transform.TransformPoint(localPoint);
                    if (handhold != null) return handhold.transform.TransformPoint(localPoint);
                    return point;
                }
            }
        }

        /// <summary>
        /// One leg reaches for a handhold point with the body reaction on and anchors once it is
        /// within 0.4 and the point is confirmed on the surface; the other legs are then released.
        /// Plans build one per attempt and run it until it clears cimim.movementState.
        /// </summary>
        private sealed class GrabHandhold : MovementState
        {
            private readonly Leg leg;
            private readonly ClimbTarget target;
            public GrabHandhold(Cimim creature, Leg limb, ClimbTarget destination) : base(creature)
            {
                leg = limb;
                target = destination;
            }
            public override bool ShouldUse() { return false; }
            public override void Exit() { if (leg != null) leg.SetAnchored(false); }
            public override void FixedUpdate()
            {
                // A missing or deactivated hold ends the state at once and leaves the anchors as
                // they are.
                if (leg == null || target == null || target.handhold == null || !target.handhold.active)
                {
                    cimim.movementState = null; return;
                }
                Vector3 point = target.CurrentPoint;
                float distance = Vector3.Distance(leg.tipBody.position, point);
                Vector3 contact;
                // Success needs the tip within 0.4 and, when there is a collider, the target point
                // confirmed on its surface, that is, a hit within 0.3 of it.
                if (distance <= 0.4f && (target.collider == null ||
                                         TryGetSurfaceContact(target.collider, point, out contact)))
                {
                    // One last force is applied before anchoring, and anchorPosition is then set
                    // to the surface contact, so later pulls act at the hold even though the
                    // kinematic tip stays where it stopped.
                    Vector3 anchorPoint = point;
                    if (target.collider != null) TryGetSurfaceContact(target.collider, point, out anchorPoint);
                    leg.MoveTo(anchorPoint, false, true);
                    leg.SetAnchored(true);
                    leg.anchorPosition = anchorPoint;      // Pull/constraint uses this point.
                    // After a grab only the gripping leg stays planted.
                    foreach (Leg other in cimim.legs) if (other != leg) other.SetAnchored(false);
                    cimim.movementState = null;
                    return;
                }
                // Five seconds without closing 0.12 of distance gives up and frees the leg.
                if (HasStalled(distance))
                {
                    leg.SetAnchored(false);
                    cimim.movementState = null;
                    return;
                }
                leg.MoveTo(point, false, true);
            }
        }

        /// <summary> One leg stays anchored on a handhold while the other reaches
        ///           for the next one; the anchored leg pulls the body along.</summary>
        private sealed class ReachFromHandhold : MovementState
        {
            private readonly Leg anchorLeg;
            private readonly Leg reachingLeg;
            private readonly ClimbTarget target;
            /// <summary>
            /// Seconds since Enter; the attempt ends after 8.
            /// </summary>
            private float elapsed;

            public ReachFromHandhold(Cimim creature, Leg anchor, Leg reaching, ClimbTarget destination)
                : base(creature)
            {
                anchorLeg = anchor;
                reachingLeg = reaching;
                target = destination;
            }
            public override bool ShouldUse() { return false; }
            /// <summary>
            /// Enter frees the reaching leg so it can move. The anchor must already be anchored, or
            /// the first step ends the state.
            /// </summary>
            public override void Enter() { base.Enter(); elapsed = 0f; reachingLeg.SetAnchored(false); }
            public override void FixedUpdate()
            {
                // Ends without changing the anchors when the anchor has let go, the hold is gone,
                // or its collider is disabled.
                if (anchorLeg == null || !anchorLeg.anchored || reachingLeg == null || target == null ||
                    target.handhold == null || !target.handhold.active ||
                    (target.collider != null && !target.collider.enabled))
                {
                    cimim.movementState = null; return;
                }
                Vector3 point = target.CurrentPoint;
                // Progress uses the body-to-point distance plus the reaching tip's error, so
                // either the body or the tip closing in counts.
                Vector3 toPoint = point - cimim.transform.position;
                float remaining = toPoint.magnitude;
                float reachingError = Vector3.Distance(reachingLeg.tipBody.position, point);
                elapsed += Time.fixedDeltaTime;
                // Also gives up when the anchor is more than 6.8 from the new point.
                if (Vector3.Distance(anchorLeg.anchorPosition, point) > 6.8f || elapsed > 8f || HasStalled(remaining + reachingError))
                {
                    cimim.movementState = null; return;
                }

                // More than LegLength − 0.6 = 3.4 away: the tip aims 3.2 (0.8·LegLength) from the
                // body along the line to the point, not at the point itself.
                if (remaining > LegLength - 0.6f)
                {
                    // Still too far: keep pulling and reach as far as the leg allows toward the target.
                    anchorLeg.PullBodyToward(toPoint);
                    Vector3 reachPoint = cimim.transform.position + toPoint.normalized * LegLength * 0.8f;
                    // No body reaction while reaching, so only the anchor's pull moves the body.
                    reachingLeg.MoveTo(reachPoint, false, false);
                    return;
                }
                anchorLeg.PullBodyToward(toPoint);
                reachingLeg.MoveTo(point, false, false);

                Vector3 contact;
                // Waits until the tip is within 0.4 and the point is confirmed on the surface.
                // Then the reaching leg becomes the anchor at the contact and the old anchor lets
                // go, which completes one hand-over-hand move.
                if (reachingError > 0.4f || (target.collider != null &&
                                             !TryGetSurfaceContact(target.collider, point, out contact)))
                    return;
                Vector3 anchorPoint = point;
                if (target.collider != null) TryGetSurfaceContact(target.collider, point, out anchorPoint);
                reachingLeg.SetAnchored(true);
                reachingLeg.anchorPosition = anchorPoint;
                anchorLeg.SetAnchored(false);
                cimim.movementState = null;
            }
        }

        /// <summary>
        /// Jumps from an anchored leg to a handhold: the anchor pulls the body toward the point for
        /// 0.15 s and then lets go, while the other leg reaches for the point without body
        /// reaction. With the defaults the pull is 18 on a 0.35 body, about 51 units/s² for 0.15 s,
        /// roughly 7.7 of velocity before gravity, drag and the joints. Success anchors the
        /// reaching leg at the contact.
        /// </summary>
        private sealed class LaunchToHandholdFromHandhold : MovementState
        {
            private readonly Leg anchorLeg;
            private readonly Leg reachingLeg;
            private readonly ClimbTarget target;
            /// <summary>
            /// A fresh instance is built for each attempt, so these start at zero and false.
            /// </summary>
            private float elapsed;
            private float anchoredPushElapsed;
            private bool releasedForJump;
            private const float AnchoredPushDuration = 0.15f;

            public LaunchToHandholdFromHandhold(Cimim creature, Leg anchor, Leg reaching,
                                                ClimbTarget destination) : base(creature)
            {
                anchorLeg = anchor;
                reachingLeg = reaching;
                target = destination;
            }
            public override bool ShouldUse() { return false; }
            /// <summary>
            /// Releases every leg except the anchor, which must already be anchored;
            /// FindLaunchAnchor and EdgeClimbPlan make sure it is.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                foreach (Leg leg in cimim.legs) if (leg != anchorLeg) leg.SetAnchored(false);
            }
            /// <summary>
            /// Exit frees both legs, so leaving in mid-jump drops everything.
            /// </summary>
            public override void Exit()
            {
                if (anchorLeg != null) anchorLeg.SetAnchored(false);
                if (reachingLeg != null) reachingLeg.SetAnchored(false);
            }
            public override void FixedUpdate()
            {
                if (anchorLeg == null || reachingLeg == null || target == null ||
                    target.handhold == null || !target.handhold.active)
                {
                    if (anchorLeg != null) anchorLeg.SetAnchored(false);
                    if (reachingLeg != null) reachingLeg.SetAnchored(false);
                    cimim.movementState = null; return;
                }
                Vector3 point = target.CurrentPoint;
                Vector3 toPoint = point - cimim.transform.position;
                // Progress counts whichever of the body or the reaching tip is closer to the
                // point.
                float remainingDistance = Mathf.Min(
                    Vector3.Distance(cimim.transform.position, point),
                    Vector3.Distance(reachingLeg.tipBody.position, point));
                // Aborts when the anchor was lost before the planned release (for example taken by
                // the player), when the body is more than 7 from the point, or when the point is
                // more than 6 above the body.
                if ((!releasedForJump && !anchorLeg.anchored) ||
                    Vector3.Distance(cimim.transform.position, point) > 7f ||
                    toPoint.y > 6f)
                {
                    anchorLeg.SetAnchored(false); reachingLeg.SetAnchored(false);
                    cimim.movementState = null; return;
                }
                if (HasStalled(remainingDistance))
                {
                    anchorLeg.SetAnchored(false);
                    reachingLeg.SetAnchored(false);
                    cimim.movementState = null;
                    return;
                }
                // Pull phase: while still anchored, the body is pushed toward the point until 0.15
                // s of fixed time have passed; then the anchor is released and the jump is marked
                // as started, so the missing anchor no longer aborts.
                if (!releasedForJump && anchorLeg.anchored && toPoint.sqrMagnitude > 0.01f)
                {
                    anchorLeg.PullBodyToward(toPoint.normalized);
                    anchoredPushElapsed += Time.fixedDeltaTime;
                    if (anchoredPushElapsed >= AnchoredPushDuration)
                    {
                        anchorLeg.SetAnchored(false);
                        releasedForJump = true;
                    }
                }
                reachingLeg.MoveTo(point, false, false);
                elapsed += Time.fixedDeltaTime;
                // 0.16 is 0.4 squared: the tip must be within 0.4, and the point must be on the
                // surface.
                Vector3 tipOffset = reachingLeg.tipBody.position - point;
                if (tipOffset.sqrMagnitude <= 0.16f &&
                    (target.collider == null || TryGetSurfaceContact(target.collider, point, out Vector3 contact)))
                {
                    Vector3 anchorPoint = point;
                    if (target.collider != null)
                        TryGetSurfaceContact(target.collider, point, out anchorPoint);
                    reachingLeg.MoveTo(anchorPoint, false, false);
                    reachingLeg.SetAnchored(true);
                    reachingLeg.anchorPosition = anchorPoint;
                    if (anchorLeg.anchored) anchorLeg.SetAnchored(false);
                    cimim.movementState = null;
                }
                else if (elapsed > 10f)
                {
                    // After 10 s of reaching without contact, both legs are freed and the state
                    // ends.
                    anchorLeg.SetAnchored(false);
                    reachingLeg.SetAnchored(false);
                    cimim.movementState = null;
                }
            }
        }

        /// <summary> Keeps one leg anchored near a surface point and steps the other around it
        ///           in a rising half circle until the body is up on the surface.</summary>
        private sealed class CircleAroundSurface : MovementState
        {
            /// <summary>
            /// Point on top of the edge being climbed; the climb ends once the body is WalkFootDrop
            /// above it.
            /// </summary>
            private readonly Vector3 center;
            private Leg anchorLeg;
            private Leg movingLeg;
            /// <summary>
            /// Horizontal direction from the surface point to the body at construction; each step
            /// rotates it around world up.
            /// </summary>
            private Vector3 radial;
            /// <summary>
            /// Completed steps; the state ends after 6.
            /// </summary>
            private int step;
            private float elapsed;

            public CircleAroundSurface(Cimim creature, Leg firstAnchor, Vector3 surfacePoint)
                : base(creature)
            {
                anchorLeg = firstAnchor;
                center = surfacePoint;
                // With the body almost straight above the point, forward is used instead, so the
                // sweep has a direction to rotate.
                radial = Vector3.ProjectOnPlane(creature.transform.position - surfacePoint, Vector3.up);
                if (radial.sqrMagnitude < 0.01f) radial = creature.transform.forward;
                radial.Normalize();
            }

            public override bool ShouldUse() { return false; }
            /// <summary>
            /// Exit frees every leg.
            /// </summary>
            public override void Exit() { foreach (Leg leg in cimim.legs) leg.SetAnchored(false); }
            public override void FixedUpdate()
            {
                elapsed += Time.fixedDeltaTime;
                // Ends on success (body WalkFootDrop above the point), after 10 s, or after 6
                // steps, freeing all legs each time.
                if (cimim.transform.position.y >= center.y + WalkFootDrop || elapsed >= 10f || step >= 6)
                {
                    foreach (Leg leg in cimim.legs) leg.SetAnchored(false);
                    cimim.movementState = null; return;
                }
                float remainingHeight = Mathf.Max(0f, center.y + WalkFootDrop - cimim.transform.position.y);
                // Progress adds 0.25 for each step still to do, so every completed step lowers the
                // measure by more than the 0.12 needed to count, even when the body has not risen.
                if (HasStalled(remainingHeight + (6 - step) * 0.25f))
                {
                    foreach (Leg leg in cimim.legs) leg.SetAnchored(false);
                    cimim.movementState = null; return;
                }
                if (movingLeg == null)
                {
                    // If no leg is free, the anchor is released and the search repeated, so a lone
                    // anchor can become the mover; with no free leg at all the step waits.
                    movingLeg = cimim.GetFreeLeg();
                    if (movingLeg == null) { anchorLeg.SetAnchored(false); movingLeg = cimim.GetFreeLeg(); }
                    if (movingLeg == null) return;
                }
                // The step fraction (step+1)/6 sets both the sweep and the height: step 0 aims 30
                // degrees round and 0.33 up, step 2 aims 90 degrees and 1.0 up, step 5 aims 180
                // degrees and 2.0 up, always 0.65 from the point horizontally.
                float angle = (step + 1f) / 6f;
                Vector3 side = Quaternion.AngleAxis(angle * 180f, Vector3.up) * radial;
                Vector3 target = center + side * 0.65f + Vector3.up * (angle * 4f * 0.5f);
                // The body reaction stays on, so each reach also pulls the body.
                movingLeg.MoveTo(target, false);
                // Waits until the tip is within 0.5 (0.25 squared) of the step target, then plants
                // it and makes it the new anchor.
                if ((movingLeg.tipBody.position - target).sqrMagnitude > 0.25f) return;
                movingLeg.SetAnchored(true);
                movingLeg.anchorPosition = movingLeg.tipBody.position;
                anchorLeg.SetAnchored(false);
                anchorLeg = movingLeg;
                movingLeg = null;
                step++;
            }
        }

        /// <summary> When the target is well below, walks to the nearest ledge of the
        ///           current floor and then pushes off toward the target.</summary>
        private sealed class DescendPlan : MovementPlanNode
        {
            /// <summary>
            /// Horizontal position to walk to, a little back from the chosen ledge.
            /// </summary>
            private Vector3 ledgeGoal;
            private float nextSearchTime;
            /// <summary>
            /// Set after a push, so the plan does not start again until the target stops being more
            /// than 4 below.
            /// </summary>
            private bool committed;
            public DescendPlan(Cimim creature) : base(creature) { }
            /// <summary>
            /// True only when the target is more than 4 below the body, no push has happened yet,
            /// the 0.5 s search interval has passed and FindLedge finds a ledge.
            /// </summary>
            public override bool ShouldUse()
            {
                Vector3 target = cimim.GetPrimaryTargetPosition();
                if (target.y >= cimim.transform.position.y - 4f) { committed = false; return false; }
                if (committed || Time.time < nextSearchTime) return false;
                nextSearchTime = Time.time + 0.5f;
                return FindLedge(target);
            }
            /// <summary>
            /// Exits any non-walking state so that walking toward the ledge can take over, and
            /// turns on the goal override whose value FixedUpdate fills in.
            /// </summary>
            public override void Begin()
            {
                if (cimim.movementState != null && cimim.movementState != cimim.walkingState)
                { cimim.movementState.Exit(); cimim.movementState = null; }
                cimim.hasMovementGoalOverride = true;
                ResetProgressWatch();
            }
            public override string GetStatus() { return "Descend:ToLedge"; }
            /// <summary>
            /// Ends as soon as the target is no longer well below. Otherwise it walks toward the
            /// ledge at the body's own height and, once close enough or unable to walk, frees all
            /// feet and pushes the body toward the target.
            /// </summary>
            public override bool FixedUpdate()
            {
                Vector3 target = cimim.GetPrimaryTargetPosition();
                if (target.y >= cimim.transform.position.y - 4f)
                {
                    End();
                    cimim.movementPlanNode = null;
                    return false;
                }
                // The waypoint keeps the body's height, so WalkingState sees a purely horizontal
                // goal.
                cimim.movementGoalOverride = new Vector3(
                    ledgeGoal.x, cimim.transform.position.y, ledgeGoal.z);
                // While walking runs, the plan drives it and takes the step until walking ends.
                if (cimim.movementState == cimim.walkingState)
                {
                    cimim.movementState.FixedUpdate();
                    if (cimim.movementState != null) return true;
                }
                float remaining = Vector3.ProjectOnPlane(
                    ledgeGoal - cimim.transform.position, Vector3.up).magnitude;
                // Stalling aborts only while more than 3.2 away; closer than that the plan goes on
                // to the push even without progress.
                if (remaining > 3.2f && HasStalled(remaining))
                {
                    End();
                    cimim.movementPlanNode = null;
                    return false;
                }
                // Still more than 0.5 away and walkable: returning false lets Cimim.FixedUpdate
                // start WalkingState toward the waypoint in this same step.
                if (remaining > 0.5f && cimim.walkingState.ShouldUse()) return false;
                // Not walkable and farther than LegLength + 2 = 6: the plan gives up.
                if (remaining > LegLength + 2f)
                {
                    End();
                    cimim.movementPlanNode = null;
                    return false;
                }
                foreach (Leg leg in cimim.legs) leg.SetAnchored(false);
                Rigidbody body = cimim.GetComponent<Rigidbody>();
                if (body != null)
                {
                    Vector3 push = (target - body.position).normalized;
                    // A one-off velocity change toward the target of legStrength / 8, clamped to
                    // 1..3.5, which is 2.25 with the default 18.
                    float forceMagnitude = Mathf.Clamp(cimim.legStrength / 8f, 1f, 3.5f);
                    body.AddForce(push * forceMagnitude, ForceMode.VelocityChange);
                }
                // committed blocks a second push until ShouldUse sees the target no longer below.
                committed = true;
                End();
                cimim.movementPlanNode = null;
                return false;
            }
            public override void End()
            {
                cimim.hasMovementGoalOverride = false;
                if (cimim.movementState != null && cimim.movementState != cimim.walkingState)
                { cimim.movementState.Exit(); cimim.movementState = null; }
            }
            /// <summary>
            /// Turn offsets in degrees, tried in this order; each degree adds 0.02 to the score.
            /// </summary>
            private static readonly float[] DirectionOffsets =
                new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };

            /// <summary>
            /// From the floor under the body, marches outward in each offset direction in steps of
            /// 0.5 up to 20 and stops at the first sample with no floor, a steep floor or a height
            /// change of more than 0.5; that is the ledge. The goal is the last flat point, stepped
            /// back by min(1, 0.3·walkStepLength). The score is the goal's distance from the body
            /// plus the turn cost: a goal 5 away straight ahead scores 5, one 3 away at 135 degrees
            /// scores 3 + 2.7 = 5.7.
            /// </summary>
            private bool FindLedge(Vector3 target)
            {
                RaycastHit origin;
                if (!cimim.TryGetStandSurface(cimim.transform.position, out origin)) return false;
                Vector3 direction = Vector3.ProjectOnPlane(target - origin.point, Vector3.up);
                // With the target straight below, the body's forward is used instead.
                if (direction.sqrMagnitude < 0.01f)
                    direction = Vector3.ProjectOnPlane(cimim.transform.forward, Vector3.up);
                direction.Normalize();

                // Consider straight, +/-30, +/-60, +/-90, +/-135, and exactly backward;
                // larger turns cost a little more.
                float bestScore = float.MaxValue;
                Vector3 bestGoal = default(Vector3);
                for (int directionIndex = 0; directionIndex < DirectionOffsets.Length; directionIndex++)
                {
                    Vector3 testDirection = Quaternion.AngleAxis(
                        DirectionOffsets[directionIndex], Vector3.up) * direction;
                    Vector3 lastFlat = origin.point;
                    bool foundLedge = false;
                    for (float distance = 0.5f; distance <= 20f; distance += 0.5f)
                    {
                        Vector3 test = origin.point + testDirection * distance;
                        RaycastHit surface;
                        // Each probe ray spans from 1.5 above to 2 below the sample.
                        if (!cimim.TryGetHorizontalSurface(test, 1.5f, 2f, out surface) ||
                            Vector3.Dot(surface.normal, Vector3.up) < 0.85f ||
                            Mathf.Abs(surface.point.y - origin.point.y) > 0.5f)
                        {
                            foundLedge = true;
                            break;
                        }
                        lastFlat = surface.point;
                    }
                    if (!foundLedge) continue;

                    // When the very first sample already fails, lastFlat is the origin, and the
                    // goal lies behind the floor point under the body. Directions with floor all
                    // the way to 20 were skipped above.
                    Vector3 goal = lastFlat - testDirection *
                                   Mathf.Min(1f, cimim.walkStepLength * 0.3f);
                    float score = Vector3.Distance(cimim.transform.position, goal) +
                                  Mathf.Abs(DirectionOffsets[directionIndex]) * 0.02f;
                    if (score >= bestScore) continue;
                    bestScore = score;
                    bestGoal = goal;
                }
                // No direction reached a ledge within 20.
                if (bestScore == float.MaxValue) return false;
                ledgeGoal = bestGoal;
                return true;
            }
        }

        /// <summary> Climbs toward a higher target over edge holds:
        ///           source edge -> destination edge -> surface on top.</summary>
        private sealed class EdgeClimbPlan : MovementPlanNode
        {
            /// <summary>
            /// The edge to grab first, near the body.
            /// </summary>
            private ClimbTarget source;
            /// <summary>
            /// The higher edge to jump to from the source.
            /// </summary>
            private ClimbTarget destination;
            /// <summary>
            /// Flat top found next to the destination; CircleAroundSurface climbs onto it.
            /// </summary>
            private Vector3 surfacePoint;
            private float nextSearchTime;
            /// <summary>
            /// 0 approach the source, 1 grab the source, 2 start the launch, 3 launching to the
            /// destination, 4 circling onto the top, 5 launching from the ground to the source
            /// before going to stage 2.
            /// </summary>
            private int stage;

            public EdgeClimbPlan(Cimim creature) : base(creature) { }
            /// <summary>
            /// Searches again at most every 0.5 s; a successful search overwrites source,
            /// destination and surfacePoint.
            /// </summary>
            public override bool ShouldUse()
            {
                if (Time.time < nextSearchTime) return false;
                nextSearchTime = Time.time + 0.5f;
                return FindRoute();
            }
            /// <summary>
            /// Starts at stage 0 and exits whatever state was running, walking included.
            /// </summary>
            public override void Begin()
            {
                stage = 0;
                if (cimim.movementState != null)
                {
                    cimim.movementState.Exit();
                    cimim.movementState = null;
                }
                ResetProgressWatch();
            }
            public override string GetStatus()
            {
                string first = source != null && source.handhold != null ? source.handhold.name : "?";
                string second = destination != null && destination.handhold != null ? destination.handhold.name : "?";
                return "EdgeClimb:" + stage + ":" + first + ">" + second;
            }
            public override bool FixedUpdate()
            {
                // Ends when the destination or its collider is gone, or the target is no longer
                // above the body.
                if (destination == null || destination.handhold == null ||
                    !destination.handhold.active || destination.collider == null)
                {
                    Finish(); return false;
                }
                if (cimim.GetPrimaryTargetPosition().y <= cimim.transform.position.y + 0.25f)
                {
                    Finish(); return false;
                }

                if (stage == 0)
                {
                    // Stage 0: farther than LegLength from the source means approaching it first.
                    float distanceToSource = Vector3.Distance(
                        cimim.transform.position, source.CurrentPoint);
                    if (distanceToSource > LegLength)
                    {
                        Vector3 toSource = source.CurrentPoint - cimim.transform.position;
                        float horizontalDistance = Vector3.ProjectOnPlane(
                            toSource, Vector3.up).magnitude;
                        // A source well below and nearly straight down is reached by
                        // launching from an anchored leg instead of walking.
                        if (toSource.y < -2f && horizontalDistance < WalkFootDrop - 0.8f &&
                            distanceToSource <= 6.8f)
                        {
                            // This case is a source more than 2 below, horizontally within 1.2
                            // (WalkFootDrop − 0.8) and at most 6.8 away. An existing anchor is
                            // used, or else the first grounded leg is anchored; the launch goes to
                            // the source, and stage 5 carries on after it.
                            Leg carriedAnchor = cimim.GetAnchoredLeg();
                            if (carriedAnchor == null)
                            {
                                // Use a leg already standing on the ground as the anchor.
                                foreach (Leg potentialAnchor in cimim.legs)
                                {
                                    RaycastHit ground;
                                    if (!cimim.TryGetGround(potentialAnchor, out ground)) continue;
                                    potentialAnchor.SetAnchored(true);
                                    carriedAnchor = potentialAnchor;
                                    break;
                                }
                            }
                            Leg reachingLeg = cimim.GetFreeLeg();
                            if (carriedAnchor != null && reachingLeg != null)
                            {
                                cimim.movementState = new LaunchToHandholdFromHandhold(
                                    cimim, carriedAnchor, reachingLeg, source);
                                cimim.movementState.Enter();
                                stage = 5;
                                return true;
                            }
                            // No anchor or no free reaching leg: the plan ends.
                            Finish(); return false;
                        }
                        // Otherwise the body walks: the waypoint is set at the source's horizontal
                        // position and false is returned so the walking fallback moves the body; 5
                        // s without progress ends the plan.
                        if (HasStalled(distanceToSource)) { Finish(); return false; }
                        cimim.movementGoalOverride = new Vector3(
                            source.CurrentPoint.x, cimim.transform.position.y, source.CurrentPoint.z);
                        cimim.hasMovementGoalOverride = true;
                        return false;
                    }
                    if (stage != 5)
                    {
                        // Within reach: a free leg is picked, releasing every unheld leg if none
                        // is free, and GrabHandhold starts on the source.
                        Leg leg = cimim.GetFreeLeg();
                        if (leg == null)
                        {
                            // No free leg: release every leg the player is not holding.
                            foreach (Leg stickyLeg in cimim.legs)
                                if (stickyLeg != null && !cimim.IsLegHeld(stickyLeg))
                                    stickyLeg.SetAnchored(false);
                            leg = cimim.GetFreeLeg();
                        }
                        if (leg == null) { Finish(); return false; }
                        cimim.movementGoalOverride = source.CurrentPoint;
                        cimim.hasMovementGoalOverride = true;
                        // The new GrabHandhold starts with hasProgressSample false, so its stall
                        // watch begins fresh; stage 1 below runs its first step now.
                        cimim.movementState = new GrabHandhold(cimim, leg, source);
                        stage = 1; // falls through as this leg grabs the source edge
                    }
                }
                // Stage 1 waits for the grab; success means some leg is anchored within 0.75 of
                // the source point.
                if (stage == 1)
                {
                    if (cimim.movementState != null) cimim.movementState.FixedUpdate();
                    if (cimim.movementState != null) return true;
                    if (!HasAnchorAt(source)) { Finish(); return false; }
                    stage = 2;
                }
                if (stage == 2)
                {
                    // Stage 2 launches from the source anchor toward the destination with the free
                    // leg, and stage 3 runs in the same step.
                    Leg anchor = FindAnchorAt(source);
                    Leg reachingLeg = cimim.GetFreeLeg();
                    if (anchor == null || reachingLeg == null) { Finish(); return false; }
                    cimim.movementState = new LaunchToHandholdFromHandhold(
                        cimim, anchor, reachingLeg, destination);
                    cimim.movementState.Enter();
                    stage = 3;
                }
                if (stage == 3)
                {
                    if (cimim.movementState != null) cimim.movementState.FixedUpdate();
                    if (cimim.movementState != null) return true;
                    // Stage 3: after the launch, a leg must be anchored within 0.75 of the
                    // destination; it becomes the pivot for CircleAroundSurface.
                    Leg anchor = FindAnchorAt(destination);
                    if (anchor == null) { Finish(); return false; }
                    cimim.movementState = new CircleAroundSurface(cimim, anchor, surfacePoint);
                    stage = 4;
                }
                if (stage == 4)
                {
                    if (cimim.movementState != null) cimim.movementState.FixedUpdate();
                    if (cimim.movementState != null) return true;
                    Finish();
                    return false;
                }
                // Stage 5 is checked after the others, so once it switches to stage 2 the launch
                // toward the destination starts on the next step.
                if (stage == 5)
                {
                    if (cimim.movementState != null) cimim.movementState.FixedUpdate();
                    if (cimim.movementState != null) return true;
                    if (!HasAnchorAt(source)) { Finish(); return false; }
                    stage = 2; // claimed source anchor -> launch to second handhold
                }
                // Stages that fall through without returning still count the step as handled.
                return true;
            }
            /// <summary>
            /// Clears the waypoint and exits any running state, which frees whatever legs that
            /// state releases on Exit.
            /// </summary>
            public override void End()
            {
                cimim.hasMovementGoalOverride = false;
                if (cimim.movementState != null) { cimim.movementState.Exit(); cimim.movementState = null; }
            }
            private void Finish() { End(); cimim.movementPlanNode = null; }

            /// <summary>
            /// Picks the best pair of edge holds: a source near the body and below the target, and
            /// a destination edge point at least 0.5 above the source, within climb reach of it,
            /// not above the target, and next to a flat top that is above the body. A hold counts
            /// as an edge when its name or object name contains "edge". Score = source distance +
            /// 0.35·transfer − 0.15·rise, and the lowest wins; source 3 away, transfer 5 and rise 2
            /// give 3 + 1.75 − 0.3 = 4.45.
            /// </summary>
            private bool FindRoute()
            {
                source = null;
                destination = null;
                Vector3 creaturePosition = cimim.transform.position;
                Vector3 target = cimim.GetPrimaryTargetPosition();
                // Only a target more than 0.5 above the body starts a search.
                if (target.y <= creaturePosition.y + 0.5f) return false;

                // Every loaded handhold is looked at; inactive, disabled holds and holds outside a
                // loaded scene are skipped.
                CL_Handhold[] allHolds = Resources.FindObjectsOfTypeAll<CL_Handhold>();
                // The solid, enabled colliders of every edge hold are gathered once as destination
                // candidates.
                List<Collider> eligibleEdgeColliders = new List<Collider>();
                foreach (CL_Handhold edgeHold in allHolds)
                    if (edgeHold == null || !edgeHold.active || !edgeHold.enabled ||
                        !edgeHold.gameObject.scene.IsValid() || !edgeHold.gameObject.scene.isLoaded)
                        continue;
                else
                {
                        string holdName = edgeHold.name + " " + edgeHold.gameObject.name;
                        if (holdName.IndexOf("edge", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Collider[] colliders = edgeHold.GetComponentsInChildren<Collider>();
                        foreach (Collider collider in colliders)
                        {
                            if (collider == null || !collider.enabled || collider.isTrigger) continue;
                            eligibleEdgeColliders.Add(collider);
                        }
                    }

                // The search radius is 1.5 × reach and at least 3.4, about 13.9 with the default
                // reach of 9.28.
                float reach = cimim.GetClimbReach();
                float edgeSearchRadius = Mathf.Max(3.4f, reach * 1.5f);
                float bestScore = float.MaxValue;
                foreach (CL_Handhold sourceHold in allHolds)
                    if (sourceHold == null || !sourceHold.active || !sourceHold.enabled ||
                        !sourceHold.gameObject.scene.IsValid() || !sourceHold.gameObject.scene.isLoaded)
                        continue;
                else
                {
                        string holdName = sourceHold.name + " " + sourceHold.gameObject.name;
                        if (holdName.IndexOf("edge", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    Collider[] colliders = sourceHold.GetComponentsInChildren<Collider>();
                    foreach (Collider collider in colliders)
                    {
                        if (collider == null || !collider.enabled || collider.isTrigger)
                            continue;
                        List<Vector3> edgePoints = FindNearbyEdgePoints(
                            collider, creaturePosition, edgeSearchRadius);
                        foreach (Vector3 edgePoint in edgePoints)
                        {
                            float sourceDistance = Vector3.Distance(creaturePosition, edgePoint);
                            // Source points must lie within the radius and below the target;
                            // points not level with the body (within 0.15) must also be within
                            // 6.8.
                            if (sourceDistance > edgeSearchRadius || edgePoint.y >= target.y) continue;
                            if (Mathf.Abs(edgePoint.y - creaturePosition.y) > 0.15f && sourceDistance > 6.8f)
                                continue;
                            // Destination points are searched around a spot above the source,
                            // raised by the target height minus the edge height, clamped to
                            // 0.5..4.
                            Vector3 possibleSurfaceCenter = edgePoint + Vector3.up *
                                Mathf.Min(4f, Mathf.Max(0.5f, target.y - edgePoint.y));
                            // Any edge collider can serve as the destination, including the
                            // source's own.
                            foreach (Collider destinationCollider in eligibleEdgeColliders)
                            {
                                if (destinationCollider == null || !destinationCollider.enabled ||
                                    destinationCollider.isTrigger) continue;
                                List<Vector3> destinationPoints = FindNearbyEdgePoints(
                                    destinationCollider, possibleSurfaceCenter, reach);
                                foreach (Vector3 destinationPoint in destinationPoints)
                                {
                                    float rise = destinationPoint.y - edgePoint.y;
                                    if (rise < 0.5f || destinationPoint.y > target.y + 0.05f) continue;
                                    float transferDistance = Vector3.Distance(edgePoint, destinationPoint);
                                    if (transferDistance > reach) continue;
                                    Vector3 surface;
                                    // The destination needs a flat top nearby, and that top must
                                    // be more than 0.25 above the body.
                                    if (!TryFindFlatSurfaceAtEdge(destinationPoint, out surface)) continue;
                                    if (surface.y <= creaturePosition.y + 0.25f) continue;

                                    float score = sourceDistance + transferDistance * 0.35f - rise * 0.15f;
                                    if (score >= bestScore) continue;
                                    bestScore = score;
                                    source = new ClimbTarget
                                    {
                                        handhold = sourceHold,
                                        collider = collider,
                                        point = edgePoint,
                                        localPoint = collider.transform.InverseTransformPoint(edgePoint)
                                    };
                                    // A destination collider without a CL_Handhold parent is given
                                    // the source hold, so the destination.handhold checks in
                                    // FixedUpdate then test the source hold.
                                    CL_Handhold destinationHold = destinationCollider.GetComponentInParent<CL_Handhold>();
                                    destination = new ClimbTarget
                                    {
                                        handhold = destinationHold != null ? destinationHold : sourceHold,
                                        collider = destinationCollider,
                                        point = destinationPoint,
                                        localPoint = destinationCollider.transform.InverseTransformPoint(destinationPoint)
                                    };
                                    surfacePoint = surface;
                                }
                            }
                        }
                    }
                }
                return source != null && destination != null;
            }

            private bool HasAnchorAt(ClimbTarget target)
            {
                return FindAnchorAt(target) != null;
            }

            /// <summary>
            /// An anchored leg within 0.75 of the target's current point counts as holding it.
            /// </summary>
            private Leg FindAnchorAt(ClimbTarget target)
            {
                if (target == null) return null;
                foreach (Leg leg in cimim.legs)
                    if (leg != null && leg.anchored && Vector3.Distance(leg.anchorPosition, target.CurrentPoint) <= 0.75f)
                        return leg;
                return null;
            }

            /// <summary> Casts rays inward from three latitude rings of eight directions
            ///           around <paramref name="center"/> and returns the distinct surface
            ///           points hit on the collider.</summary>
            public static List<Vector3> FindNearbyEdgePoints(
                Collider collider, Vector3 center, float radius)
            {
                // 3 × 8 = 24 probes at most, so a capacity of 26 never needs to grow.
                List<Vector3> points = new List<Vector3>(26);
                if (collider == null || radius <= 0f) return points;
                const int LongitudeSamples = 8;
                for (int latitudeStep = -1; latitudeStep <= 1; latitudeStep++)
                {
                    // Latitudes of −55, 0 and 55 degrees; longitudes every 45 degrees.
                    float theta = latitudeStep * 55f * Mathf.Deg2Rad;
                    for (int longitudeStep = 0; longitudeStep < LongitudeSamples; longitudeStep++)
                    {
                        float phi = longitudeStep * 45f * Mathf.Deg2Rad;
                        Vector3 direction = new Vector3(
                            Mathf.Cos(theta) * Mathf.Cos(phi),
                            Mathf.Sin(theta),
                            Mathf.Cos(theta) * Mathf.Sin(phi));
                        RaycastHit hit;
                        // Each ray starts on the sphere of the given radius and runs 2·radius
                        // inward through center, hitting the collider surface that faces that
                        // direction.
                        if (!collider.Raycast(new Ray(center + direction * radius, -direction),
                                              out hit, radius * 2f)) continue;
                        // A hit within 0.4 (0.16 squared) of an earlier point counts as the same
                        // point.
                        bool duplicate = false;
                        foreach (Vector3 existing in points)
                            if ((existing - hit.point).sqrMagnitude < 0.16f)
                            {
                                duplicate = true;
                                break;
                            }
                        if (!duplicate) points.Add(hit.point);
                    }
                }
                return points;
            }

            /// <summary>
            /// Samples rings of radius 0.35, 1.0 and 1.65 around the edge, 8 points each, for
            /// up-facing floor (at least 0.85) within 2 in height, and keeps the hit nearest the
            /// edge point. Any accepted hit is at most about 2.6 away (1.65 across, 2 down), so the
            /// 3 threshold amounts to "found at least one".
            /// </summary>
            private bool TryFindFlatSurfaceAtEdge(Vector3 edgePoint, out Vector3 surfacePoint)
            {
                surfacePoint = default(Vector3);
                float best = float.MaxValue;
                for (int ring = 0; ring < 3; ring++)
                {
                    float radius = 0.35f + ring * 0.65f;
                    for (int sample = 0; sample < 8; sample++)
                    {
                        float angle = sample * 45f * Mathf.Deg2Rad;
                        Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                        Vector3 query = edgePoint + outward;
                        RaycastHit hit;
                        // Each probe ray spans from 1.25 above to 2 below the sample.
                        if (!cimim.TryGetHorizontalSurface(query, 1.25f, 2f, out hit) ||
                            Vector3.Dot(hit.normal, Vector3.up) < 0.85f) continue;
                        if (Mathf.Abs(hit.point.y - edgePoint.y) > 2f) continue;
                        float distance = Vector3.Distance(hit.point, edgePoint);
                        if (distance >= best) continue;
                        best = distance;
                        surfacePoint = hit.point;
                    }
                }
                return best < 3f;
            }
        }

        /// <summary> Picks the best regular handhold toward a higher target, approaches it,
        ///           grabs it, and uses the same leg as the anchor for the next reach.</summary>
        private sealed class PrioritizeClimb : MovementPlanNode
        {
            /// <summary>
            /// The hold currently being approached or grabbed; null while searching.
            /// </summary>
            private ClimbTarget target;
            /// <summary>
            /// The leg holding the last grabbed hold; hand-over-hand reaches and launches start
            /// from it.
            /// </summary>
            private Leg climbAnchor;
            private float nextScanTime;
            /// <summary>
            /// After a failed target choice, ShouldUse waits 0.75 s.
            /// </summary>
            private float nextAttemptTime;
            /// <summary>
            /// Deadline for pulling the body up to climbAnchor, 3 s after the grab.
            /// </summary>
            private float anchorDeadline;
            /// <summary>
            /// Rebuilt by Scan at most every 0.5 s.
            /// </summary>
            private readonly List<ClimbTarget> candidates = new List<ClimbTarget>();
            /// <summary>
            /// Per-hold times before which the hold is skipped: 8 s after a failure, and 4 s after
            /// a successful grab so the hold just grabbed is not chosen again.
            /// </summary>
            private readonly Dictionary<CL_Handhold, float> blockedUntil = new Dictionary<CL_Handhold, float>();
            /// <summary>
            /// Shown in the log through GetStatus.
            /// </summary>
            private string phase = "Searching";

            public PrioritizeClimb(Cimim creature) : base(creature) { }
            public bool HasClimbAnchor { get { return climbAnchor != null && climbAnchor.anchored; } }

            public override bool ShouldUse()
            {
                // True once the retry delay has passed and the goal is more than 0.5 above the
                // body.
                return Time.time >= nextAttemptTime && cimim.GetPrimaryTargetPosition().y > cimim.transform.position.y + 0.5f;
            }
            /// <summary>
            /// Clears the target and anchor, exits any state, and forces an immediate scan by
            /// setting nextScanTime to zero.
            /// </summary>
            public override void Begin()
            {
                if (cimim.movementState != null) { cimim.movementState.Exit(); cimim.movementState = null; }
                target = null;
                climbAnchor = null;
                phase = "Searching";
                nextScanTime = 0f;
                ResetProgressWatch();
                Scan();
            }
            /// <summary>
            /// Also clears the waypoint and the eye look override, so the eye eases back toward the
            /// goal.
            /// </summary>
            public override void End()
            {
                if (cimim.movementState != null) { cimim.movementState.Exit(); cimim.movementState = null; }
                target = null;
                climbAnchor = null;
                cimim.hasMovementGoalOverride = false;
                cimim.ClearEyeLookOverride();
            }
            public override string GetStatus()
            {
                return "PrioritizeClimb:" + (target != null && target.handhold != null
                    ? target.handhold.name : "Searching") + ":" + phase;
            }

            /// <summary>
            /// True when some unblocked regular hold, no more than 3 below the body, is within 6.6
            /// of the climb anchor, within 6.8 of the body, or within sightRange with walkable
            /// floor toward it. It calls Scan, so it also refreshes the candidates.
            /// </summary>
            public bool HasNearbyRegularHandhold()
            {
                Scan();
                foreach (ClimbTarget candidate in candidates)
                {
                    if (IsBlocked(candidate.handhold)) continue;
                    float distance = Vector3.Distance(cimim.transform.position, candidate.CurrentPoint);
                    if (candidate.CurrentPoint.y < cimim.transform.position.y - 3f) continue;
                    if ((HasClimbAnchor && Vector3.Distance(climbAnchor.anchorPosition,
                                                            candidate.CurrentPoint) <= 6.6f) ||
                        distance <= 6.8f ||
                        (distance <= cimim.sightRange && CanWalkToward(candidate.CurrentPoint))) return true;
                }
                return false;
            }

            public override bool FixedUpdate()
            {
                // Ends as soon as the goal is no longer more than 0.5 above the body.
                if (cimim.GetPrimaryTargetPosition().y <= cimim.transform.position.y + 0.5f)
                {
                    End();
                    cimim.movementPlanNode = null;
                    return false;
                }
                Scan();
                // An anchor that has let go, or that the player holds, is forgotten.
                if (climbAnchor != null && (!climbAnchor.anchored || cimim.IsLegHeld(climbAnchor)))
                    climbAnchor = null;

                if (cimim.movementState != null)
                {
                    if (cimim.movementState == cimim.walkingState)
                    {
                        // Walking toward a hold stops once within 6.8 of it, so the grab or launch
                        // choices below take over in this same step.
                        if (target != null && Vector3.Distance(cimim.transform.position, target.CurrentPoint) <= 6.8f)
                        {
                            cimim.movementState.Exit();
                            cimim.movementState = null;
                            ResetProgressWatch();
                        }
                        else
                        {
                            // Otherwise walking keeps the step; when it ends, a target with no
                            // walkable floor toward it is blocked for 8 s.
                            cimim.movementState.FixedUpdate();
                            if (cimim.movementState != null) return true;

                            // Walking ended; if the target cannot be walked toward, pick another one.
                            if (target != null && !CanWalkToward(target.CurrentPoint)) BlockTarget();
                            ResetProgressWatch();
                        }
                    }
                    else
                    {
                        // A grab, reach or launch state runs until it ends; afterwards, a leg
                        // anchored within 0.75 of the target means success.
                        cimim.movementState.FixedUpdate();
                        if (cimim.movementState != null) return true;
                        if (target != null)
                        {
                            Leg newAnchor = FindAnchorAt(target.CurrentPoint);
                            if (newAnchor != null)
                            {
                                // On success that leg becomes the climb anchor, the hold is
                                // blocked for 4 s, and the plan pulls the body up next.
                                climbAnchor = newAnchor;
                                anchorDeadline = Time.time + 3f;
                                blockedUntil[target.handhold] = Time.time + 4f;
                                target = null;
                                phase = "Pull";
                                ResetProgressWatch();
                                return true;
                            }
                            // No leg ended up at the hold, so it is blocked for 8 s.
                            BlockTarget();
                        }
                    }
                }
                if (climbAnchor != null)
                {
                    // While the body is more than 1.8 from the anchor, the anchor pulls it closer
                    // for up to 3 s; after the deadline the anchor is released and the plan goes
                    // on without it.
                    Vector3 toAnchor = climbAnchor.anchorPosition - cimim.transform.position;
                    if (toAnchor.magnitude > 1.8f)
                    {
                        if (Time.time >= anchorDeadline)
                        {
                            climbAnchor.SetAnchored(false);
                            climbAnchor = null;
                        }
                        else
                        {
                            climbAnchor.PullBodyToward(toAnchor);
                            phase = "Pull";
                            return true;
                        }
                    }
                }

                // No target and none can be chosen: the plan ends, and ShouldUse allows another
                // try only after 0.75 s.
                if (target == null && !ChooseTarget())
                {
                    nextAttemptTime = Time.time + 0.75f;
                    End();
                    cimim.movementPlanNode = null;
                    return false;
                }
                if (target == null) return true;

                Vector3 point = target.CurrentPoint;
                float distanceToTarget = Vector3.Distance(cimim.transform.position, point);
                // The eye looks at the hold while it is the target.
                cimim.SetEyeLookTarget(point);
                // Five seconds without getting 0.12 closer blocks the hold.
                if (HasStalled(distanceToTarget))
                {
                    BlockTarget();
                    return true;
                }
                // Moves are chosen in this order: hand over hand from the anchor when the hold is
                // at least 0.3 above it and within 6.6, a plain grab within 3.8, a launch within
                // 6.8, and otherwise walking closer.
                if (HasClimbAnchor && point.y >= climbAnchor.anchorPosition.y + 0.3f &&
                    Vector3.Distance(climbAnchor.anchorPosition, point) <= 6.6f)
                {
                    Leg reaching = GetReachingLeg(climbAnchor);
                    if (reaching == null) { BlockTarget(); return true; }
                    cimim.movementState = new ReachFromHandhold(cimim, climbAnchor, reaching, target);
                    cimim.movementState.Enter();
                    phase = "HandOverHand";
                    // New states run their first step at once rather than waiting for the next
                    // step.
                    cimim.movementState.FixedUpdate();
                    return true;
                }
                if (distanceToTarget <= 3.8f)
                {
                    Leg grabbing = GetReachingLeg();
                    if (grabbing == null) { BlockTarget(); return true; }
                    cimim.movementState = new GrabHandhold(cimim, grabbing, target);
                    cimim.movementState.Enter();
                    phase = "Grab";
                    cimim.movementState.FixedUpdate();
                    return true;
                }
                if (distanceToTarget <= 6.8f)
                {
                    // A launch needs a planted leg; without one, PrepareLaunchFoot tries to plant
                    // a foot, and the launch is tried again on later steps.
                    Leg anchor = FindLaunchAnchor();
                    if (anchor == null)
                    {
                        if (!PrepareLaunchFoot()) BlockTarget();
                        else phase = "Prepare";
                        return true;
                    }
                    Leg reaching = GetReachingLeg(anchor);
                    if (reaching == null) { BlockTarget(); return true; }
                    cimim.movementState = new LaunchToHandholdFromHandhold(cimim, anchor, reaching, target);
                    cimim.movementState.Enter();
                    phase = "Launch";
                    cimim.movementState.FixedUpdate();
                    return true;
                }

                // Walk toward the hold's horizontal position at the body's own height.
                cimim.movementGoalOverride = new Vector3(point.x, cimim.transform.position.y, point.z);
                cimim.hasMovementGoalOverride = true;
                // If walking straight toward it is not possible, floor points along the way are
                // probed from min(walkStepLength, distance) down to 0.5 in steps of 0.35. The
                // first one at walking foot height (within 0.65 of body height − 2) that lets
                // WalkingState start becomes the waypoint.
                if (!cimim.walkingState.ShouldUse())
                {
                    Vector3 horizontalTarget = Vector3.ProjectOnPlane(
                        point - cimim.transform.position, Vector3.up).normalized;
                    bool foundForwardFloor = false;
                    for (float probe = Mathf.Min(cimim.walkStepLength, Vector3.Distance(
                                                        cimim.transform.position, point));
                         probe >= 0.5f; probe -= 0.35f)
                    {
                        Vector3 forwardProbe = cimim.transform.position + horizontalTarget * probe;
                        RaycastHit forwardFloor;
                        if (!cimim.TryGetHorizontalSurface(forwardProbe, WalkFootDrop + 2f,
                                                           WalkFootDrop + 4f, out forwardFloor)) continue;
                        if (Vector3.Dot(forwardFloor.normal, Vector3.up) < 0.85f ||
                            Mathf.Abs(forwardFloor.point.y - (cimim.transform.position.y - WalkFootDrop)) >
                            0.65f) continue;
                        cimim.movementGoalOverride = new Vector3(
                            forwardFloor.point.x, cimim.transform.position.y, forwardFloor.point.z);
                        if (cimim.walkingState.ShouldUse()) { foundForwardFloor = true; break; }
                    }
                    // No reachable floor ahead, so the hold is blocked.
                    if (!foundForwardFloor)
                    {
                        BlockTarget();
                        return true;
                    }
                }
                // Enter anchors the grounded feet, and the first walking step runs now.
                cimim.movementState = cimim.walkingState;
                cimim.movementState.Enter();
                phase = "Approach";
                cimim.movementState.FixedUpdate();
                return true;
            }

            /// <summary>
            /// Collects the regular holds: enabled, active in the hierarchy, in a loaded scene,
            /// with "handhold" or "piton" in the object name and without "edge", which
            /// EdgeClimbPlan handles. Runs at most every 0.5 s, and each candidate records the hold
            /// surface point nearest the body at scan time.
            /// </summary>
            private void Scan()
            {
                if (Time.time < nextScanTime) return;
                nextScanTime = Time.time + 0.5f;
                candidates.Clear();
                CL_Handhold[] holds = Resources.FindObjectsOfTypeAll<CL_Handhold>();
                foreach (CL_Handhold hold in holds)
                {
                    if (hold == null || !hold.active || !hold.enabled ||
                        !hold.gameObject.activeInHierarchy || !hold.gameObject.scene.IsValid() ||
                        !hold.gameObject.scene.isLoaded) continue;
                    string name = hold.gameObject.name;
                    if (name.IndexOf("edge", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (name.IndexOf("handhold", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("piton", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ClimbTarget candidate;
                    if (TryCreateTarget(hold, out candidate)) candidates.Add(candidate);
                }
            }

            /// <summary>
            /// Scores each unblocked candidate and keeps the lowest. Holds below anchor + 0.4 (or
            /// below body − 3 without an anchor), above goal + LegLength, or farther than
            /// max(sightRange, 24) are skipped.
            /// </summary>
            private bool ChooseTarget()
            {
                Vector3 position = cimim.transform.position;
                float anchorLimit = climbAnchor != null ? climbAnchor.anchorPosition.y + 0.4f : position.y - 3f;
                float targetHeight = cimim.GetPrimaryTargetPosition().y;
                float bestScore = float.MaxValue;
                ClimbTarget best = null;
                foreach (ClimbTarget candidate in candidates)
                {
                    if (IsBlocked(candidate.handhold)) continue;
                    Vector3 point = candidate.CurrentPoint;
                    if (point.y < anchorLimit || point.y > targetHeight + LegLength) continue;
                    float distance = Vector3.Distance(position, point);
                    if (distance > Mathf.Max(cimim.sightRange, 24f)) continue;
                    // Tiers: 0 reachable from the anchor, 1 within 3.8, 2 within 6.8, 3 walkable
                    // toward, and 4 skipped. Each tier adds 100, while distance adds at most 25
                    // with the defaults.
                    int priority = HasClimbAnchor && point.y >= climbAnchor.anchorPosition.y + 0.3f &&
                        Vector3.Distance(climbAnchor.anchorPosition, point) <= 6.6f ? 0 :
                        distance <= 3.8f ? 1 :
                        distance <= 6.8f ? 2 :
                        CanWalkToward(point) ? 3 : 4;
                    if (priority == 4) continue;
                    // Prefer holds that gain height and that lead on to a higher next hold.
                    float nextHandholdGain = GetNextHandholdGain(point);
                    // Example: a tier-1 hold 3 away, 2 above, with a next hold 3 higher, scores
                    // 100 + 3 − 0.7 − 1.35 = 100.95, so a tier-2 hold would need around 100 more
                    // in height bonuses to beat it.
                    float score = priority * 100f + distance - Mathf.Max(0f, point.y - position.y) * 0.35f -
                                  nextHandholdGain * 0.45f;
                    if (score >= bestScore) continue;
                    bestScore = score;
                    best = candidate;
                }
                target = best;
                if (target == null) return false;
                phase = "Selected";
                ResetProgressWatch();
                return true;
            }

            /// <summary>
            /// Largest rise to another unblocked candidate that is at least 0.5 higher and within
            /// 6.6, capped at 2·LegLength = 8.
            /// </summary>
            private float GetNextHandholdGain(Vector3 point)
            {
                float bestGain = 0f;
                foreach (ClimbTarget candidate in candidates)
                {
                    if (IsBlocked(candidate.handhold)) continue;
                    Vector3 next = candidate.CurrentPoint;
                    if (next.y <= point.y + 0.5f || Vector3.Distance(point, next) > 6.6f)
                        continue;
                    bestGain = Mathf.Max(bestGain, next.y - point.y);
                }
                return Mathf.Min(bestGain, LegLength * 2f);
            }

            /// <summary>
            /// Always succeeds for a non-null hold: it uses the nearest surface point over the
            /// hold's solid colliders or, when none yields one, the hold's origin, which then
            /// follows the hold transform.
            /// </summary>
            private bool TryCreateTarget(CL_Handhold hold, out ClimbTarget candidate)
            {
                candidate = null;
                if (hold == null) return false;
                Vector3 position = cimim.transform.position;
                Collider[] colliders = hold.GetComponentsInChildren<Collider>();
                float best = float.MaxValue;
                foreach (Collider collider in colliders)
                {
                    if (collider == null || !collider.enabled || collider.isTrigger) continue;
                    Vector3 point;
                    if (!TryGetColliderSurfacePoint(collider, position, out point)) continue;
                    float sqrDistance = (position - point).sqrMagnitude;
                    if (sqrDistance >= best) continue;
                    best = sqrDistance;
                    candidate = new ClimbTarget
                    {
                        handhold = hold,
                        collider = collider,
                        point = point,
                        localPoint = collider.transform.InverseTransformPoint(point)
                    };
                }
                if (candidate == null)
                    candidate = new ClimbTarget { handhold = hold, point = hold.transform.position, localPoint = Vector3.zero };
                return true;
            }

            /// <summary>
            /// True when the floor min(1.5, distance) ahead toward the point faces up (at least
            /// 0.85) and lies within 0.75 of body height − WalkFootDrop; points closer than 0.5
            /// horizontally never count as walkable. The probe ray spans from 4 above to 6 below
            /// the sample.
            /// </summary>
            private bool CanWalkToward(Vector3 point)
            {
                Vector3 direction = Vector3.ProjectOnPlane(point - cimim.transform.position, Vector3.up);
                if (direction.magnitude < 0.5f) return false;
                Vector3 probe = cimim.transform.position + direction.normalized * Mathf.Min(1.5f, direction.magnitude);
                RaycastHit floor;
                if (!cimim.TryGetHorizontalSurface(probe, WalkFootDrop + 2f, WalkFootDrop + 4f, out floor)) return false;
                return Vector3.Dot(floor.normal, Vector3.up) >= 0.85f &&
                       Mathf.Abs(floor.point.y - (cimim.transform.position.y - WalkFootDrop)) <= 0.75f;
            }

            /// <summary>
            /// A null hold counts as blocked; expired entries stay in the dictionary but no longer
            /// block.
            /// </summary>
            private bool IsBlocked(CL_Handhold hold)
            {
                float until;
                return hold == null || (blockedUntil.TryGetValue(hold, out until) && Time.time < until);
            }

            /// <summary>
            /// Blocks the current hold for 8 s and goes back to searching, dropping the waypoint
            /// and resetting the progress watch.
            /// </summary>
            private void BlockTarget()
            {
                if (target != null && target.handhold != null)
                    blockedUntil[target.handhold] = Time.time + 8f;
                target = null;
                phase = "Searching";
                cimim.hasMovementGoalOverride = false;
                ResetProgressWatch();
            }

            private Leg FindAnchorAt(Vector3 point)
            {
                foreach (Leg leg in cimim.legs)
                    if (leg != null && leg.anchored && Vector3.Distance(leg.anchorPosition, point) <= 0.75f)
                        return leg;
                return null;
            }

            /// <summary>
            /// Prefers the climb anchor, then any anchored unheld leg, and otherwise anchors the
            /// first grounded leg.
            /// </summary>
            private Leg FindLaunchAnchor()
            {
                if (climbAnchor != null && climbAnchor.anchored) return climbAnchor;
                Leg existingAnchor = cimim.GetAnchoredLeg();
                if (existingAnchor != null) return existingAnchor;
                foreach (Leg leg in cimim.legs)
                {
                    RaycastHit ground;
                    if (leg == null || !cimim.TryGetGround(leg, out ground)) continue;
                    leg.SetAnchored(true);
                    return leg;
                }
                return null;
            }

            /// <summary>
            /// Plants the first unheld leg whose root has floor below it within LegLength of the
            /// body. Returns true while trying and anchors only once the tip is within 0.3
            /// (TipRadius + 0.18); returns false when no leg qualifies.
            /// </summary>
            private bool PrepareLaunchFoot()
            {
                foreach (Leg leg in cimim.legs)
                {
                    RaycastHit ground;
                    if (leg == null || cimim.IsLegHeld(leg) ||
                        !cimim.TryGetStandSurface(leg.root.position, out ground)) continue;

                    // Plant the tip on the floor below the leg root, if it is within reach.
                    Vector3 plantPosition = ground.point + ground.normal * TipRadius;
                    if (Vector3.Distance(cimim.transform.position, plantPosition) > LegLength)
                        continue;
                    leg.MoveTo(plantPosition, false,
                               true);
                    if (Vector3.Distance(leg.tipBody.position, plantPosition) <=
                        TipRadius + 0.18f) leg.SetAnchored(true);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Prefers a loose, unheld leg other than the anchor; failing that, the first unheld
            /// non-anchor leg is released and used.
            /// </summary>
            private Leg GetReachingLeg(Leg anchor = null)
            {
                foreach (Leg leg in cimim.legs)
                    if (leg != null && leg != anchor && !leg.anchored && !cimim.IsLegHeld(leg)) return leg;
                foreach (Leg leg in cimim.legs)
                {
                    if (leg == null || leg == anchor || cimim.IsLegHeld(leg)) continue;
                    leg.SetAnchored(false);
                    return leg;
                }
                return null;
            }
        }

        /// <summary> Walks on flat ground toward the current target, stepping one leg
        ///           at a time while the other stays planted.</summary>
        private sealed class WalkingState : MovementState
        {
            /// <summary>
            /// The leg to step next; it alternates between 0 and 1.
            /// </summary>
            private int nextLeg;
            /// <summary>
            /// The leg now in its swing, or −1 between steps.
            /// </summary>
            private int activeLeg = -1;
            private float stepTime;
            /// <summary>
            /// Ends of the swing path in body-local directions: stepStart is the tip's offset from
            /// the body target, stepEnd is WalkFootDrop below and one step ahead.
            /// </summary>
            private Vector3 stepStart;
            private Vector3 stepEnd;
            public int ActiveLeg { get { return activeLeg; } }

            public WalkingState(Cimim creature) : base(creature) { }

            /// <summary>
            /// Walkable when the goal is at least 0.1 away horizontally and is not a climb of more
            /// than 4 with support in reach; at least one foot must be grounded on flat floor below
            /// the body, both feet within 0.35 of each other in height, and flat floor within 0.35
            /// of the support height one step ahead.
            /// </summary>
            public override bool ShouldUse()
            {
                Vector3 target = cimim.GetTargetPosition();
                Vector3 toTarget = target - cimim.transform.position;
                Vector3 horizontal = Vector3.ProjectOnPlane(toTarget, Vector3.up);
                if (horizontal.magnitude < 0.1f) return false;

                // A large height difference with higher support in reach is left to climbing.
                if (Mathf.Abs(toTarget.y) > 4f && cimim.HasHigherSupportInReach()) return false;

                if (cimim.legs.Count != LegCount) return false;

                RaycastHit leftGround;
                bool hasLeftGround = cimim.TryGetGround(cimim.legs[0], out leftGround);
                RaycastHit rightGround;
                bool hasRightGround = cimim.TryGetGround(cimim.legs[1], out rightGround);
                if (!hasLeftGround && !hasRightGround) return false;
                if (hasLeftGround && (cimim.legs[0].tipBody.position.y >=
                                      cimim.transform.position.y ||
                                      Vector3.Dot(leftGround.normal, Vector3.up) < 0.85f)) return false;
                if (hasRightGround && (cimim.legs[1].tipBody.position.y >=
                                       cimim.transform.position.y ||
                                       Vector3.Dot(rightGround.normal, Vector3.up) < 0.85f)) return false;
                if (hasLeftGround && hasRightGround &&
                    Mathf.Abs(leftGround.point.y - rightGround.point.y) > 0.35f)
                    return false;

                Vector3 direction = horizontal.normalized;
                // The support is the midpoint of both ground hits, or the single hit.
                Vector3 supportPoint = hasLeftGround && hasRightGround
                    ? (leftGround.point + rightGround.point) * 0.5f
                    : hasLeftGround ? leftGround.point : rightGround.point;
                // Probes one step ahead, capped by the distance; the ray spans from 0.65 above to
                // 1.3 below.
                float probe = Mathf.Min(cimim.walkStepLength, horizontal.magnitude);
                RaycastHit forwardFloor;
                return cimim.TryGetHorizontalSurface(supportPoint + direction * probe,
                                                     0.65f, 1.3f,
                                                     out forwardFloor) &&
                       Mathf.Abs(forwardFloor.point.y - supportPoint.y) <= 0.35f &&
                   Vector3.Dot(forwardFloor.normal, Vector3.up) >= 0.85f;
            }

            /// <summary>
            /// Plants every grounded foot and makes leg 0 the next to step.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                foreach (Leg leg in cimim.legs)
                {
                    RaycastHit ground;
                    if (cimim.TryGetGround(leg, out ground)) leg.SetAnchored(true);
                }
                nextLeg = 0;
                activeLeg = -1;
                stepTime = 0f;
            }

            /// <summary>
            /// Releases all legs; FixedUpdate calls this when it stops itself, and plans call it
            /// when they take over.
            /// </summary>
            public override void Exit()
            {
                foreach (Leg leg in cimim.legs) leg.SetAnchored(false);
                activeLeg = -1;
            }

            /// <summary>
            /// One walking step: the stop checks, planting grounded feet, picking and lifting a
            /// swing leg when there is floor ahead, refreshing the body target, then moving the
            /// swing leg along its arc while the planted legs pull the body forward.
            /// </summary>
            public override void FixedUpdate()
            {
                Vector3 toTarget = cimim.GetTargetPosition() - cimim.transform.position;
                Vector3 direction = Vector3.ProjectOnPlane(toTarget, Vector3.up).normalized;
                float horizontalDistance = Vector3.ProjectOnPlane(toTarget, Vector3.up).magnitude;
                // Five seconds without getting 0.12 closer horizontally ends walking.
                if (HasStalled(horizontalDistance))
                {
                    cimim.movementState = null;
                    Exit();
                    return;
                }
                // Ends when no horizontal goal is left, or when the goal is a climb of more than 4
                // with support in reach.
                if (direction.sqrMagnitude < 0.001f ||
                    Vector3.ProjectOnPlane(toTarget, Vector3.up).magnitude < 0.1f ||
                    (Mathf.Abs(toTarget.y) > 4f && cimim.HasHigherSupportInReach()))
                {
                    cimim.movementState = null;
                    Exit();
                    return;
                }

                // Anchor any grounded foot that is not stepping.
                for (int i = 0; i < cimim.legs.Count; i++)
                {
                    Leg leg = cimim.legs[i];
                    cimim.RefreshGroundState(leg);
                    // The swing leg is skipped, so it is not planted again in the middle of a
                    // step.
                    if (!cimim.IsLegHeld(leg) && !leg.anchored && leg.grounded && i != activeLeg)
                        leg.SetAnchored(true);
                }
                // If the player grabs the swinging leg, the step is abandoned and the other leg
                // goes next.
                if (activeLeg >= 0 && cimim.IsLegHeld(cimim.legs[activeLeg]))
                {
                    nextLeg = 1 - activeLeg;
                    activeLeg = -1;
                }
                foreach (Leg leg in cimim.legs)
                {
                    // Held legs are never anchored while walking.
                    if (cimim.IsLegHeld(leg)) leg.SetAnchored(false);
                }

                if (activeLeg < 0)
                {
                    int other = 1 - nextLeg;
                    // Step with the unplanted leg first so the planted one keeps supporting the body.
                    if (!cimim.legs[other].anchored && cimim.legs[nextLeg].anchored)
                    {
                        nextLeg = other;
                        other = 1 - nextLeg;
                    }
                    // The step length is the distance left, kept between 0.1 and walkStepLength.
                    float stepProgress = Mathf.Min(cimim.walkStepLength,
                                                  Mathf.Max(0.1f, horizontalDistance));
                    RaycastHit forwardFloor;
                    // Only lift a leg when the other is planted and there is floor ahead.
                    if (cimim.legs[other].anchored &&
                        cimim.TryGetHorizontalSurface(cimim.legs[nextLeg].tipBody.position +
                            direction * stepProgress,
                                                  cimim.walkStepHeight + 0.7f,
                                                  cimim.walkStepHeight + 1f,
                                                  out forwardFloor) &&
                        Vector3.Dot(forwardFloor.normal, Vector3.up) >= 0.85f)
                    {
                        // Lifting needs the other leg planted and floor ahead of the stepping tip;
                        // that probe spans walkStepHeight + 0.7 above to walkStepHeight + 1 below,
                        // 1.4 and 1.7 with the defaults. Without either, walking ends.
                        activeLeg = nextLeg;
                        Leg lifted = cimim.legs[activeLeg];
                        lifted.SetAnchored(false);
                        stepTime = 0f;
                    }
                    else
                    {
                        cimim.movementState = null;
                        Exit();
                        return;
                    }
                }

                // The body target leaves the swing leg out of the forward choice.
                cimim.UpdateWalkingBodyTarget(direction, activeLeg);
                // stepTime is 0 only on the first step of a swing, so the path ends are captured
                // once per swing.
                if (activeLeg >= 0 && stepTime <= 0f)
                {
                    // stepStart is measured from bodyTargetPosition, while MoveTo later adds the
                    // path points to the actual body position.
                    stepStart = cimim.transform.InverseTransformDirection(
                        cimim.legs[activeLeg].tipBody.position - cimim.bodyTargetPosition);
                    float stepProgress = Mathf.Min(cimim.walkStepLength,
                                                  Mathf.Max(0.1f, horizontalDistance));
                    stepEnd = cimim.transform.InverseTransformDirection(Vector3.down * WalkFootDrop +
                                                                        direction * stepProgress);
                }

                for (int i = 0; i < cimim.legs.Count; i++)
                {
                    Leg leg = cimim.legs[i];
                    if (cimim.IsLegHeld(leg))
                    {
                        // For a held leg, MoveTo only makes sure it is unanchored and applies no
                        // force.
                        leg.MoveTo(leg.relativeTarget, true);
                        continue;
                    }
                    if (i == activeLeg)
                    {
                        stepTime += Time.fixedDeltaTime;
                        // Swing timing: t runs from 0 to 1 over walkStepDuration, is eased with
                        // smoothstep t²(3 − 2t), and is lifted by sin(πt)·walkStepHeight. At t =
                        // 0.5 the foot is halfway along and 0.7 up with the defaults; at t = 1 it
                        // is at stepEnd.
                        float t = Mathf.Clamp01(stepTime / Mathf.Max(0.05f, cimim.walkStepDuration));
                        float eased = t * t * (3f - 2f * t);
                        Vector3 target = Vector3.Lerp(stepStart, stepEnd, eased) +
                                         Vector3.up * (Mathf.Sin(t * Mathf.PI) * cimim.walkStepHeight);
                        leg.MoveTo(target, true);
                        // The step ends when the tip is within 0.3 (0.09 squared) of the end
                        // point, or when it is grounded and 85% of the duration has passed; the
                        // leg is then planted, and the other leg goes next.
                        if ((leg.tipBody.position - cimim.transform.TransformPoint(stepEnd)).sqrMagnitude <=
                            0.09f || (leg.grounded && t >= 0.85f))
                        {
                            leg.SetAnchored(true);
                            nextLeg = 1 - activeLeg;
                            activeLeg = -1;
                        }
                    }
                    else if (leg.anchored)
                    {
                        // Planted legs pull the body forward by holding a stance slightly behind it.
                        float forwardContact = Vector3.Dot(
                            leg.anchorPosition - cimim.bodyTargetPosition, direction);
                        // The anchored tip takes no force, so only the reaction acts, pulling the
                        // body toward anchor − target. Along direction that settles at bodyTarget
                        // + walkStancePullback, so with the default 0.45 the body is drawn 0.45
                        // past the body target, and WalkFootDrop above the foot.
                        Vector3 pullWorldTarget = Vector3.down * WalkFootDrop +
                                                  direction * (
                            forwardContact - cimim.walkStancePullback);
                        leg.relativeTarget = cimim.transform.InverseTransformDirection(pullWorldTarget);
                        leg.MoveTo(leg.relativeTarget, true);
                    }
                    else
                    {
                        // A loose leg that is neither swinging nor held is pulled toward its last
                        // relative target.
                        leg.MoveTo(leg.relativeTarget, true);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the body at standing height above the floor under its leg roots, running every
        /// physics step before plans and states. While walking it only checks whether the body can
        /// rise and adds pulls from the planted feet; otherwise it plants feet on the floor below
        /// the roots and pulls the body up to lowest floor + WalkFootDrop.
        /// </summary>
        private sealed class StandUpState : MovementState
        {
            public StandUpState(Cimim creature) : base(creature) { }
            public override bool ShouldUse() { return true; }

            public override void FixedUpdate()
            {
                // Stands aside while PrioritizeClimb hangs from a climb anchor, leaving the body
                // to that anchor's pull.
                if (cimim.movementPlanNode == cimim.prioritizeClimb && cimim.prioritizeClimb.HasClimbAnchor) return;
                // Any other non-walking state has control, and the watch is reset so stall time
                // does not build up meanwhile.
                if (cimim.movementState != null && cimim.movementState != cimim.walkingState)
                {
                    ResetProgressWatch();
                    return;
                }

                bool walking = cimim.movementState == cimim.walkingState;
                if (walking)
                {
                    // If the body cannot rise to its walking height, stop walking.
                    float gap = cimim.bodyTargetPosition.y - cimim.transform.position.y;
                    // Five seconds with the body more than 0.35 below its target and not rising by
                    // 0.12 releases the legs and stops walking.
                    if (gap > 0.35f && HasStalled(gap))
                    {
                        foreach (Leg leg in cimim.legs) leg.SetAnchored(false);
                        cimim.movementState.Exit();
                        cimim.movementState = null;
                        ResetProgressWatch();
                        return;
                    }
                    if (gap <= 0.35f) ResetProgressWatch();

                    int activeLeg = cimim.walkingState.ActiveLeg;
                    for (int i = 0; i < cimim.legs.Count; i++)
                    {
                        Leg leg = cimim.legs[i];
                        // While the body is still low, planted feet get an extra MoveTo here,
                        // which adds to the pull WalkingState applies later in the same step.
                        if (gap > 0.35f && i != activeLeg && leg.anchored && !cimim.IsLegHeld(leg))
                            leg.MoveTo(leg.relativeTarget, true);
                    }
                    return;
                }

                // Not walking: floor under each leg root is found with TryGetStandSurface and
                // stored in the reused arrays.
                RaycastHit[] supports = cimim.standingSupports;
                bool[] hasSupport = cimim.hasStandingSupport;
                Array.Clear(hasSupport, 0, hasSupport.Length);
                float lowestSupport = float.MaxValue;
                Vector3 averageSupport = Vector3.zero;
                int supportCount = 0;
                for (int i = 0; i < cimim.legs.Count; i++)
                {
                    Leg leg = cimim.legs[i];
                    if (leg == null || leg.root == null) continue;
                    Vector3 rootPosition = leg.root.position;
                    if (!cimim.TryGetStandSurface(rootPosition, out supports[i])) continue;
                    hasSupport[i] = true;
                    lowestSupport = Mathf.Min(lowestSupport, supports[i].point.y);
                    averageSupport += supports[i].point;
                    supportCount++;
                }
                if (supportCount == 0) { ResetProgressWatch(); return; }
                averageSupport /= supportCount;
                // Body target: the average floor x and z, at the lowest floor height +
                // WalkFootDrop. Example: floors at y 0 and 0.3 give a target height of 2.
                cimim.bodyTargetPosition = new Vector3(averageSupport.x,
                                                       lowestSupport + WalkFootDrop,
                                                       averageSupport.z);
                float verticalGap = cimim.bodyTargetPosition.y - cimim.transform.position.y;
                // Stuck more than 0.35 low for 5 s: feet planted near their floor are released so
                // they can be placed again.
                if (verticalGap > 0.35f && HasStalled(verticalGap))
                {
                    for (int i = 0; i < cimim.legs.Count; i++)
                        if (cimim.legs[i].anchored && hasSupport[i] &&
                            Mathf.Abs(cimim.legs[i].anchorPosition.y - supports[i].point.y) <= 0.65f)
                            cimim.legs[i].SetAnchored(false);
                    ResetProgressWatch();
                    return;
                }
                if (verticalGap <= 0.35f) ResetProgressWatch();

                for (int i = 0; i < cimim.legs.Count; i++)
                {
                    Leg leg = cimim.legs[i];
                    if (leg == null || cimim.IsLegHeld(leg) || !hasSupport[i]) continue;

                    cimim.RefreshGroundState(leg);
                    // A loose leg is steered to TipRadius above its floor point and anchored once
                    // it is within 0.3.
                    if (!leg.anchored)
                    {
                        // Move the tip onto the support surface below the leg root.
                        Vector3 tipTarget = supports[i].point + supports[i].normal * TipRadius;
                        // The relative target is taken from the actual body position, so it moves
                        // with the body.
                        leg.relativeTarget = cimim.transform.InverseTransformDirection(
                            tipTarget - cimim.transform.position);
                        leg.MoveTo(leg.relativeTarget, true);
                        if (Vector3.Distance(leg.tipBody.position, tipTarget) <= TipRadius + 0.18f)
                            leg.SetAnchored(true);
                    }
                    // A planted foot near its floor (within 0.65 in height) gets the target anchor
                    // − bodyTarget. The anchored tip is fixed, so the reaction pulls the body
                    // until it sits at bodyTargetPosition.
                    if (leg.anchored && Mathf.Abs(leg.anchorPosition.y - supports[i].point.y) <=
                        0.65f)
                    {
                        leg.relativeTarget = cimim.transform.InverseTransformDirection(
                            leg.anchorPosition - cimim.bodyTargetPosition);
                        leg.MoveTo(leg.relativeTarget, true);
                    }
                }
            }
        }

        #endregion
    }
}
