/*
 * Builds and runs the Hadal Diver summon for the custom endless mode. CreateDiverLevel turns a
 * clone of the generic "To_Anywhere" level into a hidden level that holds a copied diver, its
 * spawn root and summon timer, and BuildDiverRegion wraps that level in a one-level region sized
 * to the diver's length. When a "To_Diver" entrance level is used, AttachDiverSummonRig copies the
 * lever and diver rig from the source level, and TryConfigureDiverRig points the generated level's
 * EndlessDiverLevel marker at that copy and destroys the level's own spawn root. StartDiverSummon
 * runs EnterDiver, which waits for the diver level, plays the summon timer, waits for segments and
 * enters the chamber. FinishDiverEntrance then puts the player at the tail and starts the dive,
 * and WatchDiverExit ends the ride. The shared pendingDiverSummons set stops a second summon for a
 * source while one is still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using Object = System.Object;

namespace Bralarel.WelveRel;

public static partial class EndlessConfiguration
{
    /// <summary>
    /// Runs only for levels named "To_Diver" and returns the rig already attached, so repeated
    /// calls do not stack rigs. The lever assembly and the diver rig are copied from the cached
    /// source level. They go under an inactive proxy placed at the source lever's pose. Both copies
    /// keep their world positions, so their offsets to each other are kept. Moving the proxy onto
    /// this level's "Lever" then carries both copies there together.
    /// </summary>
    private static DiverSummonRig AttachDiverSummonRig(M_Level level)
    {
        if (level == null || level.levelName != "To_Diver") return null;
        DiverSummonRig existing = level.GetComponentInChildren<DiverSummonRig>(true);
        if (existing != null) return existing;

        M_Level source = GetDiverSourceLevel();
        Transform leverTarget = FindChildByName(level.transform, "Lever");
        Transform leverSource = FindChildByName(source != null ? source.transform : null, "Prop_Lever_01");
        // The parent of Prop_Lever_01 is copied rather than the prop alone, so the whole lever
        // assembly comes along.
        if (leverSource != null) leverSource = leverSource.parent;
        Transform rigSource = FindChildByName(source != null ? source.transform : null, "HadalDiver");
        if (leverTarget == null || leverSource == null || rigSource == null)
        {
            Debug.LogWarning("Custom Endless To_Diver lever or source rig is unavailable");
            return null;
        }

        GameObject proxy = new("HadalDiverRig");
        Transform proxyTransform = proxy.transform;
        proxyTransform.SetParent(level.transform, false);
        // While the proxy is inactive, the copies' Awake and OnEnable do not run until the proxy
        // is activated at the end, after the setup below.
        proxy.SetActive(false);
        proxyTransform.position = leverSource.position;
        proxyTransform.rotation = leverSource.rotation;

        GameObject lever = UnityEngine.Object.Instantiate(leverSource.gameObject, proxyTransform, true);
        GameObject rigCopy = UnityEngine.Object.Instantiate(rigSource.gameObject, proxyTransform, true);
        // Each copied hold lever is reset to an unused, unlocked state. A snap point stays active
        // only if it lies within its snapRange of initialAngle. For example, with initialAngle 0
        // and snapRange 15, a point at angle 10 is active and one at 90 is not.
        foreach (CL_HoldLever holdLever in lever.GetComponentsInChildren<CL_HoldLever>(true))
        {
            holdLever.active = true;
            holdLever.canUse = true;
            holdLever.locked = false;
            holdLever.hasBeenPressed = false;
            holdLever.hasFinished = false;
            if (holdLever.snapPoints != null)
            {
                foreach (CL_HoldLever.SnapPoint snap in holdLever.snapPoints)
                    snap.isActive = Mathf.Abs(snap.angle - holdLever.initialAngle) <= snap.snapRange;
            }
            Collider physicalTrigger = holdLever.GetComponent<Collider>();
            if (physicalTrigger != null) physicalTrigger.enabled = true;
        }

        foreach (CL_Prop prop in lever.GetComponentsInChildren<CL_Prop>(true))
        {
            prop.canInteract = true;
            Collider[] colliders = prop.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders) collider.enabled = true;
        }
        Transform rigRoot = FindChildByName(rigCopy.transform, "HadalDiver_Root");
        Transform summonTimer = FindChildByName(lever.transform, "Hadal Diver Summon");
        GameObject spawnRoot = rigRoot != null ? rigRoot.gameObject : null;
        UT_Timer timer = summonTimer != null ? summonTimer.GetComponent<UT_Timer>() : null;
        DEN_HadalDiver diver = spawnRoot != null ? spawnRoot.GetComponentInChildren<DEN_HadalDiver>(true) : null;
        // The proxy is destroyed before the DiverSummonRig component is added, so a failed build
        // leaves nothing for the early-return lookup to find, and a later call can try again.
        if (spawnRoot == null || timer == null || diver == null)
        {
            UnityEngine.Object.Destroy(proxy);
            Debug.LogWarning("Custom Endless To_Diver source rig is incomplete");
            return null;
        }
        // The spawn root stays hidden until the timer ends. Replacing exitEvent and endEvent with
        // fresh UnityEvents drops the listeners copied from the source, so only the listener added
        // below fires.
        spawnRoot.SetActive(false);
        diver.exitEvent = new UnityEngine.Events.UnityEvent();
        diver.gameObject.AddComponent<EndlessDiverInstance>();
        Animator animator = diver.GetComponent<Animator>();
        if (animator != null) animator.SetBool("Idle", true);
        // With runOnAwake off, the timer starts only when EnterDiver calls Play.
        timer.runOnAwake = false;
        timer.endEvent = new UnityEngine.Events.UnityEvent();
        // Trigger zones whose onEnter calls EnterChamber are disabled. Entering the chamber then
        // happens only through EnterDiver's explicit call. Only the matching zone is disabled, and
        // the inner loop stops at the first match.
        foreach (UT_TriggerZone zone in rigCopy.GetComponentsInChildren<UT_TriggerZone>(true))
        {
            if (zone.onEnter == null) continue;
            for (int i = 0; i < zone.onEnter.GetPersistentEventCount(); i++)
            {
                if (zone.onEnter.GetPersistentMethodName(i) == "EnterChamber")
                {
                    zone.enabled = false;
                    break;
                }
            }
        }

        DiverSummonRig rig = proxy.AddComponent<DiverSummonRig>();
        rig.SpawnRoot = spawnRoot;
        rig.SummonTimer = timer;
        rig.Diver = diver;
        rig.Level = level;
        diver.GetComponent<EndlessDiverInstance>().Rig = rig;
        // When the timer ends, configuration is tried again in case the diver level generated
        // after the rig was built, and then the diver is shown.
        timer.endEvent.AddListener(() =>
        {
            TryConfigureDiverRig(rig);
            spawnRoot.SetActive(true);
        });
        proxyTransform.position = leverTarget.position;
        proxyTransform.rotation = leverTarget.rotation;
        proxy.SetActive(true);
        TryConfigureDiverRig(rig);
        // The watcher runs on WorldLoader, so it keeps going regardless of the rig's own active
        // state.
        if (WorldLoader.instance != null) WorldLoader.instance.StartCoroutine(WatchDiverRig(rig));
        return rig;
    }

    /// <summary>
    /// Polls every frame until the rig is configured, its spawn root is active and the diver has
    /// segments, then hands off to WatchDiverExit. The loop ends silently once the rig or its diver
    /// is destroyed.
    /// </summary>
    private static System.Collections.IEnumerator WatchDiverRig(DiverSummonRig rig)
    {
        while (rig != null && rig.Diver != null)
        {
            TryConfigureDiverRig(rig);
            if (rig.Configured && rig.SpawnRoot.activeSelf
                    && rig.Diver.segments != null && rig.Diver.segments.Count > 0)
            {
                yield return WatchDiverExit(rig.Diver);
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// The multiplier comes from the global "diver_length_mult" setting or a per-slot override, and
    /// defaults to 1 when neither exists. Head and Tail groups are forced to length 1. A
    /// non-positive or NaN multiplier removes the middle groups. Other groups are scaled, rounded
    /// and capped at int.MaxValue, so a body group of 6 with multiplier 1.5 becomes 9. The group
    /// lengths are written back onto the diver, so this both configures the diver and measures it.
    /// </summary>
    private static float ConfigureDiverLength(DEN_HadalDiver diver, int slot)
    {
        float multiplier = CustomUIManager.SettingFloats.ContainsKey("diver_length_mult")
                || (slot >= 0 && HasSlotSetting($"slot_{slot}_length_mult"))
            ? GetFloatStateForSlot("diver_length_mult", "diver", slot) : 1f;
        float length = 0f;
        foreach (DEN_HadalDiver.SegmentGroup group in diver.segmentGroups)
        {
            if (group == null || group.segmentPrefabs == null || group.segmentPrefabs.Count == 0) continue;
            if (group.id == "Head" || group.id == "Tail") group.length = 1;
            else if (multiplier <= 0f || float.IsNaN(multiplier)) group.length = 0;
            else group.length = (int)Math.Min(int.MaxValue, Math.Round(group.length * (double)multiplier));
            // Segment prefabs are reused in turn (index modulo count). Each one adds the distance
            // from its transform to its endLocator, with a floor of 1. For example, a 3-unit head,
            // nine 2-unit body segments and a 0.5-unit tail give 3 + 18 + 1 = 22. The floor of 40
            // at the end then returns 40.
            for (int i = 0; i < group.length; i++)
            {
                DEN_HadalDiver_Segment segment = group.segmentPrefabs[i % group.segmentPrefabs.Count];
                if (segment == null || segment.endLocator == null) continue;
                length += Mathf.Max(1f, Vector3.Distance(segment.transform.position, segment.endLocator.position));
            }
        }
        return Mathf.Max(40f, length);
    }

    /// <summary>
    /// Returns null if any source asset is missing. The summon timer is found by its object name,
    /// because the source level may hold other UT_Timer components. The level is built inactive and
    /// is registered as a runtime object before it is returned.
    /// </summary>
    private static M_Level CreateDiverLevel(int slot, M_Region region, M_Subregion subregion)
    {
        M_Level generic = CustomLevelRegistry.Load("To_Anywhere");
        M_Level source = GetDiverSourceLevel();
        Transform rigSource = FindChildByName(source != null ? source.transform : null, "HadalDiver_Root");
        UT_Timer timerSource = null;
        if (source != null)
        {
            foreach (UT_Timer candidate in source.GetComponentsInChildren<UT_Timer>(true))
            {
                if (candidate != null && candidate.gameObject.name == "Hadal Diver Summon")
                {
                    timerSource = candidate;
                    break;
                }
            }
        }
        DEN_HadalDiver diverSource = rigSource != null ? rigSource.GetComponentInChildren<DEN_HadalDiver>(true) : null;
        if (generic == null || rigSource == null || timerSource == null || diverSource == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver summon assets are unavailable");
            return null;
        }

        M_Level level = UnityEngine.Object.Instantiate(generic);
        level.gameObject.SetActive(false);
        level.name = "CustomEndless_HadalDiver";
        level.gameObject.name = level.name;
        // Every child of the generic clone is disabled, so only the diver content added below is
        // active in this level.
        foreach (Transform child in level.transform) child.gameObject.SetActive(false);
        GameObject spawnRoot = UnityEngine.Object.Instantiate(rigSource.gameObject, level.transform, false);
        spawnRoot.name = "CustomEndless_HadalDiver_SpawnRoot";
        spawnRoot.transform.localPosition = new Vector3(0f, 0f, 0f);
        spawnRoot.SetActive(false);

        DEN_HadalDiver diver = spawnRoot.GetComponentInChildren<DEN_HadalDiver>(true);

        GameObject summon = UnityEngine.Object.Instantiate(timerSource.gameObject, level.transform, false);
        summon.name = "Hadal Diver Summon";
        summon.transform.localPosition = Vector3.zero;
        summon.transform.localRotation = Quaternion.identity;
        summon.SetActive(true);
        UT_Timer timer = summon.GetComponent<UT_Timer>();
        timer.runOnAwake = false;
        timer.endEvent = new UnityEngine.Events.UnityEvent();
        // Unlike the entrance rig, this fallback timer only reveals the spawn root.
        timer.endEvent.AddListener(() => spawnRoot.SetActive(true));
        // Destroying the level also removes the summon object already created under it.
        if (diver == null)
        {
            UnityEngine.Object.Destroy(level.gameObject);
            return null;
        }

        diver.exitEvent = new UnityEngine.Events.UnityEvent();
        Animator animator = diver.GetComponent<Animator>();
        if (animator != null) animator.SetBool("Idle", true);
        foreach (UT_TriggerZone zone in spawnRoot.GetComponentsInChildren<UT_TriggerZone>(true))
        {
            if (zone.onEnter == null) continue;
            for (int i = 0; i < zone.onEnter.GetPersistentEventCount(); i++)
            {
                if (zone.onEnter.GetPersistentMethodName(i) == "EnterChamber")
                {
                    zone.enabled = false;
                    break;
                }
            }
        }

        float length = ConfigureDiverLength(diver, slot);
        // The spawn root and the exit both sit at the top of the level, one diver length above the
        // entrance. LookRotation(up, forward) turns the entrance so its forward axis points
        // straight up along that length.
        spawnRoot.transform.localPosition = new Vector3(0f, length, 0f);
        diver.noiseBlend = 1f;
        Transform entrance = new GameObject("HadalDiverEntrance").transform;
        entrance.SetParent(level.transform, false);
        entrance.localPosition = Vector3.zero;
        entrance.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        Transform exit = new GameObject("HadalDiverExit").transform;
        exit.SetParent(level.transform, false);
        exit.localPosition = new Vector3(0f, length, 0f);
        exit.localRotation = entrance.localRotation;

        level.levelName = "CustomEndless_HadalDiver";
        level.levelEntrance = entrance;
        level.levelExit = exit;
        level.spawnPosition = entrance;
        level.region = region;
        level.subRegion = subregion;
        level.loadAdjacent = true;
        level.pauseGeneration = false;
        level.isLODGap = false;
        level.lastLevel = false;
        level.canFlip = false;
        level.lodAsset = null;
        level.customBounds = true;
        // The bounds have a 16 by 16 footprint and span from 0 to length on the y axis, so their
        // centre is at half the length. The value is also written through the cachedLevelBounds
        // reflection handle when that handle exists.
        level.levelBounds = new Bounds(new Vector3(0f, length * 0.5f, 0f), new Vector3(16f, length, 16f));
        if (cachedLevelBounds != null) cachedLevelBounds.SetValue(level, level.levelBounds);
        // The marker records the slot so that TryConfigureDiverRig can later re-size an entrance
        // rig with the same length settings.
        EndlessDiverLevel marker = level.gameObject.AddComponent<EndlessDiverLevel>();
        marker.Diver = diver;
        marker.SpawnRoot = spawnRoot;
        marker.SummonTimer = timer;
        marker.Slot = slot;
        EndlessDiverInstance instance = diver.gameObject.AddComponent<EndlessDiverInstance>();
        instance.Level = marker;
        RegisterRuntimeObject(level.gameObject, false);
        return level;
    }

    /// <summary>
    /// Returns null if the filtered template has no first subregion or the level cannot be built.
    /// The template's first subregion is rewritten to hold exactly one sequential group with the
    /// single diver level, marked as the end of the subregion. The region's height is set to that
    /// level's length.
    /// </summary>
    private static M_Region BuildDiverRegion(int slot)
    {
        M_Region template = GetAndFilterRegion("Region_Shortcut_HadalDiver", slot);
        if (template == null || template.subregionGroups == null || template.subregionGroups.Count == 0
                || template.subregionGroups[0].subregions == null || template.subregionGroups[0].subregions.Count == 0)
            return null;
        M_Subregion subregion = template.subregionGroups[0].subregions[0];
        M_Level level = CreateDiverLevel(slot, template, subregion);
        if (level == null) return null;
        M_Level.LevelAssetHolder holder = M_Level.LevelAssetHolder.GetNewHolderFromLevel(level);
        holder.region = template;
        holder.subregion = subregion;
        subregion.subregionOrder = M_Subregion.SubregionOrder.Sequential;
        subregion.useLevelCount = true;
        subregion.subregionMinLength = 1;
        subregion.subregionMaxLength = 1;
        subregion.levelReferences = new List<M_Level.LevelAssetHolder>();
        subregion.startLevelReferences = new List<M_Level.LevelAssetHolder>();
        subregion.endLevelReferences = new List<M_Level.LevelAssetHolder>();
        subregion.levelGroups = new List<M_Subregion.LevelGroup>
        {
            new()
            {
                name = "HadalDiver",
                length = 1,
                endSubregion = true,
                levelReferences = new List<M_Level.LevelAssetHolder> { holder }
            }
        };
        template.regionHeight = level.GetLength();
        return template;
    }

    /// <summary>
    /// Looks only at levels generated after `source` in the branch's level tracker and returns the
    /// first one with the given levelName. It returns null if the branch has no tracker or `source`
    /// is not in it.
    /// </summary>
    private static M_Level FindFollowingLevel(WorldLoader.BranchInfo branch, M_Level source, string name)
    {
        if (branch == null || branch.levelTracker == null) return null;
        int sourceIndex = branch.levelTracker.FindIndex(info => info != null && info.GetLevel() == source);
        if (sourceIndex < 0) return null;
        for (int i = sourceIndex + 1; i < branch.levelTracker.Count; i++)
        {
            M_Level level = branch.levelTracker[i] != null ? branch.levelTracker[i].GetLevel() : null;
            if (level != null && level.levelName == name) return level;
        }
        return null;
    }

    /// <summary>
    /// Does nothing until the diver level following the rig's level exists and carries a marker. It
    /// can therefore be called every frame until it succeeds. It re-sizes the entrance rig's diver
    /// with the marker's slot, then moves the marker onto the rig's objects and destroys the
    /// level's own spawn root. Configured is set last, so every early return leaves it open to a
    /// retry.
    /// </summary>
    private static void TryConfigureDiverRig(DiverSummonRig rig)
    {
        if (rig == null || rig.Configured || rig.Diver == null || rig.Level == null) return;
        WorldLoader worldLoader = WorldLoader.instance;
        WorldLoader.BranchInfo branch = worldLoader != null ? worldLoader.GetCurrentBranch() : null;
        M_Level summonedLevel = FindFollowingLevel(branch, rig.Level, "CustomEndless_HadalDiver");
        EndlessDiverLevel marker = summonedLevel != null ? summonedLevel.GetComponent<EndlessDiverLevel>() : null;
        if (marker == null) return;
        ConfigureDiverLength(rig.Diver, marker.Slot);
        GameObject fallbackRoot = marker.SpawnRoot;
        marker.SpawnRoot = rig.SpawnRoot;
        marker.SummonTimer = rig.SummonTimer;
        marker.Diver = rig.Diver;
        marker.UsesEntranceRig = true;
        EndlessDiverInstance instance = rig.Diver.GetComponent<EndlessDiverInstance>();
        if (instance == null) instance = rig.Diver.gameObject.AddComponent<EndlessDiverInstance>();
        instance.Level = marker;
        if (fallbackRoot != null && fallbackRoot != rig.SpawnRoot) UnityEngine.Object.Destroy(fallbackRoot);
        rig.Configured = true;
    }

    /// <summary>
    /// Reuses the music of the habitation interlude level. It reads the clip argument of the first
    /// "PlaySongAsset" persistent call, found by reflection into UnityEvent's private
    /// persistent-call list at the same index, and plays it on that call's target controller. It
    /// returns after the first match, even when the controller or clip could not be read.
    /// </summary>
    private static void PlayDiverMusic()
    {
        M_Level habitation = GetCachedObject<M_Level>("Campaign_Interlude_Habitation_To_Abyss_01");
        if (habitation == null) return;
        foreach (UT_TriggerZone zone in habitation.GetComponentsInChildren<UT_TriggerZone>(true))
        {
            if (zone.onEnter == null) continue;
            for (int i = 0; i < zone.onEnter.GetPersistentEventCount(); i++)
            {
                if (zone.onEnter.GetPersistentMethodName(i) != "PlaySongAsset") continue;
                UT_SoundtrackController controller = zone.onEnter.GetPersistentTarget(i) as UT_SoundtrackController;
                FieldInfo callsField = AccessTools.Field(typeof(UnityEngine.Events.UnityEventBase), "m_PersistentCalls");
                object calls = callsField != null ? callsField.GetValue(zone.onEnter) : null;
                FieldInfo listField = calls != null ? AccessTools.Field(calls.GetType(), "m_Calls") : null;
                IList list = listField != null ? listField.GetValue(calls) as IList : null;
                object persistentCall = list != null && i < list.Count ? list[i] : null;
                FieldInfo argsField = persistentCall != null ? AccessTools.Field(persistentCall.GetType(), "m_Arguments") : null;
                object args = argsField != null ? argsField.GetValue(persistentCall) : null;
                FieldInfo objectArgField = args != null ? AccessTools.Field(args.GetType(), "m_ObjectArgument") : null;
                AudioClip song = objectArgField != null ? objectArgField.GetValue(args) as AudioClip : null;
                if (controller != null && song != null) controller.PlaySongAsset(song);
                return;
            }
        }
    }

    /// <summary>
    /// A transition counts when a "To_Anywhere" or "To_Diver" level either leads into a diver
    /// region or belongs to a region whose name contains "Diver", ignoring case.
    /// </summary>
    private static bool IsDiverTransition(M_Level level)
    {
        return level != null && (level.levelName == "To_Anywhere" || level.levelName == "To_Diver")
            && (IsDiverRegion(level.region != null ? level.region.nextRegion : null)
                || (level.region != null && level.region.name.IndexOf("Diver", StringComparison.OrdinalIgnoreCase) >= 0));
    }

    /// <summary>
    /// HashSet.Add returns false for a source that is already pending, so a second call during a
    /// running summon is ignored.
    /// </summary>
    private static void StartDiverSummon(M_Level source, bool direct)
    {
        WorldLoader worldLoader = WorldLoader.instance;
        WorldLoader.BranchInfo branch = worldLoader != null ? worldLoader.GetCurrentBranch() : null;
        if (source == null || branch == null || !pendingDiverSummons.Add(source)) return;
        worldLoader.StartCoroutine(EnterDiver(source, branch, direct));
    }

    /// <summary>
    /// The finally block clears the pending entry on every yield break and on normal completion.
    /// Without it, the same source could never be summoned again.
    /// </summary>
    private static IEnumerator EnterDiver(M_Level source, WorldLoader.BranchInfo branch, bool direct)
    {
        try
        {
        if (source == null || ENT_Player.playerObject == null) yield break;
        // Unless `direct` is set, generation is resumed so the diver level can appear after the
        // source. The loop then polls for that level every frame, for up to 30 real-time seconds.
        // When `direct` is set, the source itself is the diver level.
        if (!direct) source.ContinueGeneration();
        float deadline = Time.realtimeSinceStartup + 30f;
        M_Level level = direct ? source : FindFollowingLevel(branch, source, "CustomEndless_HadalDiver");
        while (level == null && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
            level = FindFollowingLevel(branch, source, "CustomEndless_HadalDiver");
        }
        if (level == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver did not generate after its entrance");
            yield break;
        }
        level.gameObject.SetActive(true);
        EndlessDiverLevel marker = level.GetComponent<EndlessDiverLevel>();
        // Repeats the hand-off from TryConfigureDiverRig. If that call already configured the rig,
        // the marker already points at it and the fallback root check skips the destroy.
        DiverSummonRig entranceRig = direct ? null : AttachDiverSummonRig(source);
        if (marker != null && entranceRig != null)
        {
            TryConfigureDiverRig(entranceRig);
            GameObject fallbackRoot = marker.SpawnRoot;
            marker.SpawnRoot = entranceRig.SpawnRoot;
            marker.SummonTimer = entranceRig.SummonTimer;
            marker.Diver = entranceRig.Diver;
            marker.UsesEntranceRig = true;
            EndlessDiverInstance entranceInstance = entranceRig.Diver.GetComponent<EndlessDiverInstance>();
            if (entranceInstance == null) entranceInstance = entranceRig.Diver.gameObject.AddComponent<EndlessDiverInstance>();
            entranceInstance.Level = marker;
            if (fallbackRoot != null && fallbackRoot != marker.SpawnRoot)
                UnityEngine.Object.Destroy(fallbackRoot);
        }
        DEN_HadalDiver diver = marker != null ? marker.Diver : null;
        if (marker == null || marker.SpawnRoot == null || marker.SummonTimer == null || diver == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver summon setup is incomplete");
            yield break;
        }
        // Waiting one frame after activation lets the newly enabled components run Start before
        // the timer is played. The timer is skipped if the spawn root is already shown.
        yield return null;
        if (!marker.SpawnRoot.activeSelf) marker.SummonTimer.Play(true);

        // Both waits share one 15-second deadline. The check after them tells a timeout apart from
        // success.
        deadline = Time.realtimeSinceStartup + 15f;
        while (!marker.SpawnRoot.activeSelf && Time.realtimeSinceStartup < deadline) yield return null;
        while ((diver.segments == null || diver.segments.Count == 0) && Time.realtimeSinceStartup < deadline) yield return null;
        if (!marker.SpawnRoot.activeSelf || diver.segments == null || diver.segments.Count == 0 || ENT_Player.playerObject == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver summon failed to initialize");
            yield break;
        }
        yield return null;
        yield return null;

        UT_SimpleAnimatorController animator = diver.GetComponent<UT_SimpleAnimatorController>();
        if (animator != null) animator.SetAnimatorBool("Idle:true");
        UT_ChamberLoader chamber = diver.GetComponent<UT_ChamberLoader>();
        if (chamber == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver has no chamber loader");
            yield break;
        }
        // After entering the chamber, the level is marked entered and made current. The finishing
        // coroutine runs on the diver, so it stops if the diver is destroyed.
        chamber.EnterChamber();
        marker.Entered = true;
        level.SetAsCurrentLevel();
        diver.StartCoroutine(FinishDiverEntrance(diver));
        }
        finally
        {
            pendingDiverSummons.Remove(source);
        }
    }

    /// <summary>
    /// Only a diver that belongs to the level (not the entrance rig) is moved to the level exit.
    /// The segments are snapped into place, and then the code waits until the end of the frame plus
    /// one more frame before the tail locator is searched.
    /// </summary>
    private static IEnumerator FinishDiverEntrance(DEN_HadalDiver diver)
    {
        EndlessDiverInstance instance = diver.GetComponent<EndlessDiverInstance>();
        if (instance != null && instance.Level != null && !instance.Level.UsesEntranceRig)
            diver.transform.position = instance.Level.GetComponent<M_Level>().levelExit.position;
        diver.SnapSegmentsToFinalPosition();
        yield return new WaitForEndOfFrame();
        yield return null;

        UT_Locator tail = null;
        foreach (UT_Locator locator in diver.GetComponentsInChildren<UT_Locator>(true))
        {
            if (locator.locatorID == "hadaldiver_entrymover") { tail = locator; break; }
        }
        // Without a tail locator or a player, the chamber is left, so the player is not stuck
        // inside it.
        if (tail == null || ENT_Player.playerObject == null)
        {
            Debug.LogWarning("Custom Endless Hadal Diver tail locator is unavailable");
            UT_ChamberLoader chamber = diver.GetComponent<UT_ChamberLoader>();
            if (chamber != null) chamber.LeaveChamber();
            yield break;
        }
        ENT_Player.playerObject.Teleport(tail.transform.position, tail.transform.rotation, false);
        diver.PullPlayerToTail();
        // Music is played inside try/catch, so a reflection failure there does not stop the dive
        // from starting.
        try { PlayDiverMusic(); }
        catch (Exception ex) { Debug.LogWarning(ex); }
        diver.BeginDive();
        if (WorldLoader.instance != null)
            WorldLoader.instance.StartCoroutine(WatchDiverExit(diver));
    }

    /// <summary>
    /// Collects, once, the force movers on the diver's segments that also carry a
    /// UT_HadalDiverController. Each frame it stops if the instance marker is gone or already
    /// exiting. As soon as any collected mover is active, it waits 1.5 seconds and then begins the
    /// custom exit.
    /// </summary>
    private static IEnumerator WatchDiverExit(DEN_HadalDiver diver)
    {
        List<UT_PlayerForceMover> pullMovers = new();
        foreach (DEN_HadalDiver_Segment segment in diver.segments)
        {
            if (segment == null) continue;
            foreach (UT_PlayerForceMover mover in segment.GetComponentsInChildren<UT_PlayerForceMover>(true))
                if (mover.GetComponent<UT_HadalDiverController>() != null) pullMovers.Add(mover);
        }
        while (diver != null)
        {
            EndlessDiverInstance marker = diver.GetComponent<EndlessDiverInstance>();
            if (marker == null || marker.Exiting) yield break;
            foreach (UT_PlayerForceMover mover in pullMovers)
            {
                if (mover == null || !mover.active) continue;
                yield return new WaitForSeconds(1.5f);
                BeginCustomDiverExit(diver, marker);
                yield break;
            }
            yield return null;
        }
    }
}
