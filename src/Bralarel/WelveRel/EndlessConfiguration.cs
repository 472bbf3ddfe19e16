/*
 * Endless-mode helpers that read settings from CustomUIManager and act on the running level.
 * Configured buffs become perks on the player. Levels are mapped to a logical region name and a
 * slot number, and those key the per-region population counts. Async loops poll the player's
 * position to unload earlier levels or to teleport once they fall past an exit. Duct levels have
 * their button rebuilt into a grabbable handhold, and pressing it unloads earlier levels. Static
 * state such as pendingTeleportLevel, ductStates and objectCache is shared across calls and
 * carries over between them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using MortarLib;
using WelveRelTrue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bralarel.WelveRel;

public static partial class EndlessConfiguration
{
    #region vars
    public static M_Gamemode EndlessMode;
    private static bool added = false;
    public static bool BEGONE_FOUL_SPIRIT = false;
    public static bool giveStartingItems = false;
    public static CH_RoachCollector collector;

    private static CancellationTokenSource teleportCTS;
    /// <summary>
    /// Holds the level a load-and-teleport coroutine was started from; TeleportPlayerToNextLevel
    /// refuses to start another while the current level is still this one.
    /// </summary>
    private static M_Level pendingTeleportLevel;
    /// <summary>
    /// True only while PressDuct is inside loader.UnloadPreviousLevels; the finally block resets it
    /// even if the unload throws.
    /// </summary>
    private static bool ductUnloadInProgress = false;
    private static int universalBreakroomVisit = 0;
    private static int universalBreakroomIndex = 0;

    /// <summary>
    /// True when either the canWin field or the "campaign_or_challenge_win" toggle is set.
    /// </summary>
    public static bool CanWin => canWin || CustomUIManager.GetToggleState("campaign_or_challenge_win");
    private static M_Region transition_intro;
    private static WKAssetDatabase registeredRegionDatabase;
    #endregion
    /// <summary>
    /// Returns at once when there is no player. Otherwise each buffSettings entry becomes a
    /// one-stack perk whose buff value is the entry's float state. For example, buffId "x" with
    /// value 1.5 gives perk "endless_x" carrying buff "endless_x_buff" of that entry's type at 1.5.
    /// </summary>
    public static void ApplyConfiguredBuffs()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null) return;

        foreach ((string buffId, string title, string type) in EndlessSettings.buffSettings)
        {
            float value = CustomUIManager.GetFloatState(buffId);
            // A value at or near zero means the buff is off, so no perk is added for it.
            if (Mathf.Approximately(value, 0f))
            {
                continue;
            }

            Perk perk = new PerkBuilder($"endless_{buffId}", title)
                .WithBuff($"endless_{buffId}_buff", type, value)
                .Build();
            player.AddPerk(perk, 1, true);
        }

        // The two toggle buffs carry no amount, so each is added with a fixed value of 1 when its
        // toggle is on.
        if (CustomUIManager.GetToggleState("buff_inf_charge")) {
            player.AddPerk(new PerkBuilder("endless_infcharge", "Infinite Charge").WithBuff("endless_infcharge_buff", "infiniteCharge", 1f).Build(), 1, true);
        }
        if (CustomUIManager.GetToggleState("buff_hang_grounded")) {
            player.AddPerk(new PerkBuilder("endless_grounded", "Grounded While Hanging").WithBuff("endless_grounded_buff", "hangingGrounded", 1f).Build(), 1, true);
        }
    }
    /// <summary>
    /// Leaves the death floor instance in place but deactivates it and parks it at height -1000.
    /// </summary>
    private static void DestroyMassInstance()
    {
        if (DEN_DeathFloor.instance != null)
        {
            DEN_DeathFloor.instance.SetActive(false);
            DEN_DeathFloor.instance.SetHeight(-1000);
        }
    }

    private static void RemoveColdDebuff()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null || player.curBuffs == null) return;

        // The container is removed only when present, so calling this without the freezing debuff
        // does nothing.
        if (player.curBuffs.HasBuffContainer("freezing"))
        {
            player.curBuffs.RemoveBuffContainer("freezing");
        }
    }

    #region helper_methods
    public static string CleanRegionName(string regionName)
    {
        string newName = regionName;

        // The runtime-copy marker is dropped anywhere in the name before slot stripping. For
        // example, "Area_slot_3_RuntimeCopy" ends up as "Area".
        newName = newName.Replace("_RuntimeCopy", "");

        // Strips "_slot_50" through "_slot_0" in descending order, so "Area_slot_12" loses
        // "_slot_12" before "_slot_1" could leave a stray digit behind, then the "_slot_-1"
        // of a shared region copy.
        for (int i = 50; i >= -1; i--)
        {
            newName = newName.Replace("_slot_" + i.ToString(), "");
        }

        return newName;
    }

    /// <summary>
    /// Returns the RegionDefinitions key for a level, or null. The cleaned region name is tried for
    /// an exact case-insensitive match against RegionAsset, BreakroomAsset, then the key itself.
    /// Failing that, a CustomTransition name maps to its destination. As a last resort, levelName
    /// is searched for a RegionAsset or key as a substring. When several entries could match,
    /// dictionary iteration order picks the winner.
    /// </summary>
    public static string GetLogicalRegionName(M_Level level)
    {
        if (level == null) return null;

        string regionName = level.region != null ? level.region.name : string.Empty;
        string levelName = level.levelName ?? string.Empty;

        regionName = CleanRegionName(regionName);

        foreach (KeyValuePair<string, RegionDefinition> entry in RegionDefinitions)
        {
            string logical = entry.Key;
            RegionDefinition definition = entry.Value;

            if (!string.IsNullOrEmpty(definition.RegionAsset) &&
                regionName.Equals(definition.RegionAsset, StringComparison.OrdinalIgnoreCase))
            {
                return logical;
            }

            if (!string.IsNullOrEmpty(definition.BreakroomAsset) &&
                regionName.Equals(definition.BreakroomAsset, StringComparison.OrdinalIgnoreCase))
            {
                return logical;
            }

            if (regionName.Equals(logical, StringComparison.OrdinalIgnoreCase))
            {
                return logical;
            }
        }

        if (regionName.StartsWith("CustomTransition_", StringComparison.OrdinalIgnoreCase))
        {
            // The last "_To_" is used, and separator + 4 skips its four characters. For example,
            // "CustomTransition_A_To_X" yields "X", which must equal a key.
            int separator = regionName.LastIndexOf("_To_", StringComparison.OrdinalIgnoreCase);
            if (separator >= 0)
            {
                string destination = regionName.Substring(separator + 4);
                foreach (KeyValuePair<string, RegionDefinition> entry in RegionDefinitions)
                {
                    if (destination.Equals(entry.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.Key;
                    }
                }
            }
        }

        foreach (KeyValuePair<string, RegionDefinition> entry in RegionDefinitions)
        {
            string logical = entry.Key;
            RegionDefinition definition = entry.Value;

            if (!string.IsNullOrEmpty(definition.RegionAsset) &&
                levelName.IndexOf(definition.RegionAsset, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return logical;
            }

            if (levelName.IndexOf(logical, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return logical;
            }
        }

        return null;
    }
    /// <summary>
    /// Adds the global "fun_unseen_amount" to the per-region, per-slot count. Positive values count
    /// as hostile and negative ones as helpful. For example, a global 3 and a region -2 give
    /// hostile 3 and helpful 2.
    /// </summary>
    public static void GetUnseenPopulationForLevel(M_Level level, out int hostile, out int helpful)
    {
        hostile = 0;
        helpful = 0;

        AddUnseenAmount(CustomUIManager.GetCountState("fun_unseen_amount", 0), ref hostile, ref helpful);

        if (level == null)
        {
            return;
        }

        string logicalRegion = GetLogicalRegionName(level);
        if (string.IsNullOrEmpty(logicalRegion))
        {
            return;
        }

        int slot = GetSlotNumber(level);
        int perRegionAmount = GetCountStateForSlot(logicalRegion.ToLowerInvariant() + "_unseen", logicalRegion.ToLowerInvariant(), slot);
        AddUnseenAmount(perRegionAmount, ref hostile, ref helpful);
    }

    private static void AddUnseenAmount(int value, ref int hostile, ref int helpful)
    {
        // int.MinValue marks an unset count and contributes nothing.
        if (value == int.MinValue)
        {
            return;
        }

        if (value < 0)
        {
            helpful += Mathf.Abs(value);
        }
        else
        {
            hostile += value;
        }
    }

    /// <summary>
    /// Starts from the global "fun_cimim_amount" and adds the region's slot count unless that count
    /// is int.MinValue. For example, a global 2 and a region 3 return 5.
    /// </summary>
    public static int GetCimimPopulationForLevel(M_Level level)
    {
        int amount = CustomUIManager.GetCountState("fun_cimim_amount", 0);
        if (level == null)
        {
            return amount;
        }

        string logicalRegion = GetLogicalRegionName(level);
        if (string.IsNullOrEmpty(logicalRegion))
        {
            return amount;
        }

        int slot = GetSlotNumber(level);
        int perRegion = GetCountStateForSlot(logicalRegion.ToLowerInvariant() + "_cimim", logicalRegion.ToLowerInvariant(), slot);
        if (perRegion != int.MinValue)
        {
            amount += perRegion;
        }

        return amount;
    }

    /// <summary>
    /// Duct levels, unmapped levels and null return 0. Max(0, ...) turns negative values and the
    /// int.MinValue "unset" marker into 0.
    /// </summary>
    public static int GetRemainsPopulationForLevel(M_Level level)
    {
        if (level == null)
        {
            return 0;
        }

        string logicalRegion = GetLogicalRegionName(level);
        if (string.IsNullOrEmpty(logicalRegion) || logicalRegion == "Duct")
        {
            return 0;
        }

        int slot = GetSlotNumber(level);
        string key = logicalRegion.ToLowerInvariant();
        return Mathf.Max(0, GetCountStateForSlot(key + "_remains", key, slot));
    }

    private static int GetSlotNumber(M_Level level)
    {
        if (level == null || level.region == null)
        {
            return -1;
        }

        int slot = -1;
        string regionName = level.region.name ?? string.Empty;
        // Every slot number from 0 to 50 after "_slot_" in the region name is tested in ascending
        // order and the last match wins, so "Foo_slot_12" gives 12 ("_slot_1" also matches, but 12
        // comes later). A name of no slot, such as a shared "_slot_-1_" copy, yields -1, which
        // callers pass on as the slot.
        for (int i = 0; i <= 50; i++)
        {
            if (regionName.Contains("_slot_" + i.ToString()))
                slot = i;
        }

        return slot;
    }

    /// <summary>
    /// The per-slot key "slot_N_faces" overrides the region's "_faces" count. It is first read with
    /// default -1 to test whether it is set, so a stored -1 also counts as unset. A level with no
    /// slot reads "slot_-1_faces".
    /// </summary>
    private static int GetFaceCountForLevel(M_Level level)
    {
        if (level == null || level.region == null)
        {
            return 0;
        }

        int slot = GetSlotNumber(level);

        string logicalRegion = GetLogicalRegionName(level);

        if (CustomUIManager.GetCountState("slot_" + slot.ToString() + "_faces", -1) != -1)
            return CustomUIManager.GetCountState("slot_" + slot.ToString() + "_faces", 0);
        if (string.IsNullOrEmpty(logicalRegion))
            return 0;

        return CustomUIManager.GetCountState(logicalRegion.ToLowerInvariant() + "_faces", 0);
    }

    /// <summary>
    /// Clones a loaded object found by exact name, including inactive objects and prefabs, at the
    /// level entrance with no rotation. It then parents the clone to the level, keeping its world
    /// position. Returns null if any input is missing or no object has that name.
    /// </summary>
    public static GameObject SpawnEntity(string name, M_Level level)
    {
        if (level == null || level.levelEntrance == null || string.IsNullOrEmpty(name)) return null;

        Transform entityTransform = GetCachedObject<Transform>(name);
        if (entityTransform != null)
        {
            GameObject obj = UnityEngine.Object.Instantiate(entityTransform.gameObject, level.levelEntrance.position, Quaternion.identity);
            obj.transform.SetParent(level.transform);
            return obj;
        }

        return null;
    }


    #endregion

    #region teleportation_along_levels_with_no_new_movement

    /// <summary>
    /// Polls once a second while the loader, the player, lastEnteredLevel and the Endless gamemode
    /// all stay the same, and ends quietly if any of them changes. Unloading happens once, when the
    /// player is at least 5 units above the entrance and on its forward side. For example, with the
    /// entrance at y=10, a player at y=15 in front of it triggers the unload.
    /// </summary>
    private static async Task UnloadPreviousLevels(M_Level currentLevel)
    {
        var loader = WorldLoader.instance;
        var player = ENT_Player.GetPlayer();

        while (loader != null && loader == WorldLoader.instance &&
               player != null && player == ENT_Player.GetPlayer() &&
               currentLevel != null && currentLevel == lastEnteredLevel &&
               currentLevel.levelEntrance != null &&
               CL_GameManager.GetCurrentGamemode() == EndlessMode)
        {
            var entrance = currentLevel.levelEntrance;
            if (player.transform.position.y >= entrance.position.y + 5f &&
                Vector3.Dot(player.transform.position - entrance.position, entrance.forward) > 0f)
            {

                loader.UnloadPreviousLevels(0);
                // With the "fun_consumah" toggle on and the death floor active and moving, the
                // floor is pulled up to the entrance so it keeps pace with the unload.
                if (currentLevel != null && entrance != null && CustomUIManager.GetToggleState("fun_consumah")
                    && DEN_DeathFloor.instance != null && DEN_DeathFloor.instance.IsActiveAndMoving())
                    DEN_DeathFloor.instance.MoveToHeightOfTransform(entrance);
                break;
            }

            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Polls every 100 ms until the player is more than 200 units below the exit, then teleports.
    /// For example, with the exit at y=0 the teleport fires once y drops under -200. Cancelling the
    /// token makes Task.Delay throw TaskCanceledException, which ends the wait without teleporting.
    /// </summary>
    private static async Task TeleportAtEndOfLevel(M_Level currentLevel, CancellationToken token)
    {
        try
        {
            while (ENT_Player.GetPlayer().transform.position.y >= currentLevel.levelExit.position.y - 200f)
                await Task.Delay(100, token);
            string[] args = { };
            TeleportPlayerToNextLevel(args);
        }
        catch (TaskCanceledException)
        {
        }
    }

    private static void TeleportToNext(M_Level level)
    {
        if (level == null || ENT_Player.playerObject == null) return;
        ENT_Player.playerObject.Teleport(level.GetSpawnPosition());
        CommandConsole.Log("Teleported to Next Level");
    }

    /// <summary>
    /// Leaves without acting when the loader, branch, current level, player, level ids or tracker
    /// is missing. If GetNextLevel returns a loaded level, the player is moved there at once.
    /// Otherwise the source level is recorded and LoadAndTeleportToNext runs as a coroutine on the
    /// loader.
    /// </summary>
    public static void TeleportPlayerToNextLevel(string[] args)
    {
        var loader = WorldLoader.instance;
        var player = ENT_Player.GetPlayer();
        if (loader == null || loader.currentBranch == null || loader.currentBranch.currentLevel == null || player == null) return;

        var branch = loader.currentBranch;
        var source = branch.currentLevel.GetLevel();
        // Comparing against pendingTeleportLevel stops a second load coroutine from starting while
        // one is already pending for this same level.
        if (source == null || source == pendingTeleportLevel || branch.GetLevelIds() == null || branch.levelTracker == null) return;

        var nextLevel = GetNextLevel();
        if (nextLevel != null)
        {
            TeleportToNext(nextLevel);
        }
        else
        {
            pendingTeleportLevel = source;
            loader.StartCoroutine(LoadAndTeleportToNext());
        }
    }
    /// <summary>
    /// A position counts as inside when it is on or in front of the entrance plane and on or behind
    /// the exit plane. For example, with both facing up, entrance y=0, exit y=100 and point y=50,
    /// both dot products pass. Otherwise it falls back to the level's local bounds, tested after
    /// converting the point into level space.
    /// </summary>
    internal static bool IsPlayerWithinLevel(M_Level level, Vector3 position)
    {
        if (level == null)
        {
            return false;
        }

        if (level.levelEntrance != null && level.levelExit != null)
        {
            bool insideFacingEntrance = Vector3.Dot(position - level.levelEntrance.position, level.levelEntrance.forward) >= 0f;
            bool beforeExit = Vector3.Dot(position - level.levelExit.position, level.levelExit.forward) <= 0f;
            if (insideFacingEntrance && beforeExit)
            {
                return true;
            }
        }

        return level.GetLocalBounds().Contains(level.transform.InverseTransformPoint(position));
    }
    #endregion

    #region insane_reconstruction_stuff
    /// <summary>
    /// Rebuilt from the combined asset database on every access, and empty if that database is
    /// null. Perks with no id are skipped. Sorting by title before grouping by id means the
    /// alphabetically first title wins for a duplicated id; for example, "Zed" and "Alpha" under
    /// one id give "Alpha".
    /// </summary>
    private static Dictionary<string, string> StartingPerkTitles =>
        (CL_AssetManager.GetFullCombinedAssetDatabase()?.perkAssets ?? new List<Perk>())
            .Where(p => p != null && !string.IsNullOrEmpty(p.id))
            .OrderBy(p => p.title)
            .GroupBy(p => p.id)
            .Select(group => group.First())
            .ToDictionary(p => p.id, p => p.title);
    /// <summary>
    /// Reads the file from the folder holding this assembly and returns null if it does not exist.
    /// LoadImage is found by reflection as the first public static overload taking a Texture2D and
    /// a byte[]. When it has a third parameter, false is passed for it. The 2x2 texture is only a
    /// placeholder that LoadImage resizes. The texture is destroyed if LoadImage is not found or
    /// fails. The sprite's pivot is its center.
    /// </summary>
    public static Sprite LoadSprite(string fileName, float pixelsPerUnit = 100f)
    {
        string folderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string path = System.IO.Path.Combine(folderPath, fileName);
        if (!System.IO.File.Exists(path))
        {
            return null;
        }

        byte[] bytes = System.IO.File.ReadAllBytes(path);
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        MethodInfo loadImage = imageConversion?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method =>
                {
                    if (method.Name != "LoadImage") return false;
                    ParameterInfo[] methodParameters = method.GetParameters();
                    return methodParameters.Length >= 2 &&
                           methodParameters[0].ParameterType == typeof(Texture2D) &&
                           methodParameters[1].ParameterType == typeof(byte[]);
                });
        if (loadImage == null)
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        ParameterInfo[] parameters = loadImage.GetParameters();
        object[] args = parameters.Length >= 3
            ? new object[] { texture, bytes, false }
            : new object[] { texture, bytes };
        if (!(bool)loadImage.Invoke(null, args))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        return Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            pixelsPerUnit);
    }
    /// <summary>
    /// Cache hits need a live object of the requested type. Unity's null comparison sends destroyed
    /// entries and wrong-type entries back to a full scan. The cache is keyed by name alone across
    /// all types. A miss is not cached, so every later miss rescans all loaded objects of type T.
    /// </summary>
    public static T GetCachedObject<T>(string name) where T : UnityEngine.Object
    {
        if (objectCache.TryGetValue(name, out var cached) && cached != null && cached is T typed)
        {
            return typed;
        }

        foreach (var found in UnityEngine.Resources.FindObjectsOfTypeAll<T>())
        {
            if (found != null && found.name == name)
            {
                objectCache[name] = found;
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the non-public static "instance" field by reflection; returns null if the field is
    /// absent or holds no Event_Cold.
    /// </summary>
    private static Event_Cold GetInstanceInternal()
    {
        FieldInfo field = typeof(Event_Cold).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic);
        return field?.GetValue(null) as Event_Cold;
    }

    /// <summary>
    /// Tries the registered instance first, then any scene object including inactive ones. As a
    /// last resort it clones the first loaded Event_Cold, such as a prefab, naming the clone
    /// "Event_Cold_Spawned". Returns null when none exists.
    /// </summary>
    private static Event_Cold GetOrSpawnEventCold()
    {
        Event_Cold cold = GetInstanceInternal();
        if (cold != null)
        {
            return cold;
        }

        Event_Cold sceneInstance = UnityEngine.Object.FindObjectOfType<Event_Cold>(true);
        if (sceneInstance != null)
        {
            return sceneInstance;
        }

        foreach (var candidate in UnityEngine.Resources.FindObjectsOfTypeAll<Event_Cold>())
        {
            if (candidate == null)
            {
                continue;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(candidate.gameObject);
            spawned.name = "Event_Cold_Spawned";
            return spawned.GetComponent<Event_Cold>();
        }

        return null;
    }

    /// <summary>
    /// Clears the event status, then stops and clears both snow systems including their children
    /// and stops the audio with volume 0. Finally it deactivates the object so nothing restarts
    /// them.
    /// </summary>
    private static void DisableEventCold(Event_Cold cold)
    {
        if (cold == null)
        {
            return;
        }

        Event_Cold.SetEventStatus(false);

        if (cold.snowEffect != null)
        {
            cold.snowEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        if (cold.blizzardSnow != null)
        {
            cold.blizzardSnow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        if (cold.blizzardAudio != null)
        {
            cold.blizzardAudio.Stop();
            cold.blizzardAudio.volume = 0f;
        }

        cold.gameObject.SetActive(false);
    }

    /// <summary>
    /// Matches To_Duct and To_Cavity levels by levelName or GameObject name, including instance
    /// names that add a "(" suffix such as "To_Duct(Clone)".
    /// </summary>
    private static bool IsDuct(this M_Level level)
    {
        return level != null &&
            (level.levelName == "To_Duct" ||
             level.name == "To_Duct" ||
             level.name.StartsWith("To_Duct(") ||
             level.levelName == "To_Cavity" ||
             level.name == "To_Cavity" ||
             level.name.StartsWith("To_Cavity("));
    }

    /// <summary>
    /// Returns null for non-duct levels. States whose level was destroyed are pruned first, then
    /// one state per level is found or created. The button is looked up by name among all children,
    /// inactive ones included, and kept once found. A duct without that child returns its state
    /// with no handhold work done.
    /// </summary>
    private static DuctState EnsureDuct(M_Level level)
    {
        if (!IsDuct(level)) return null;

        ductStates.RemoveAll(state => state.Level == null);
        DuctState state = ductStates.Find(ds => ds.Level == level);
        if (state == null)
        {
            state = new DuctState { Level = level };
            ductStates.Add(state);

            // On first sight of a level with custom bounds, its levelBounds are written through
            // cachedLevelBounds.
            if (level.customBounds && cachedLevelBounds != null)
            {
                cachedLevelBounds.SetValue(level, level.levelBounds);
            }
        }

        if (state.Button == null)
        {
            foreach (Transform t in level.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "ButtonOfDoomAndDespair")
                {
                    state.Button = t;
                    break;
                }
            }
        }

        if (state.Button == null)
            return state;

        GameObject buttonObject = state.Button.gameObject;

        var handholdManager = WorldLoader.instance != null ? WorldLoader.instance.GetComponent<HandholdManager>() : null;
        // The layer is copied from the first handhold prefab on every call, before the
        // HandholdReady check, so it is reapplied even after setup.
        if (handholdManager != null && handholdManager.handholdTypes != null && handholdManager.handholdTypes.Count > 0 && handholdManager.handholdTypes[0].prefab != null)
            buttonObject.layer = handholdManager.handholdTypes[0].prefab.layer;

        // The collider, CL_Handhold, tag and events below are set up once per state; later calls
        // return here.
        if (state.HandholdReady)
            return state;

        // Make the duct button behave exactly like an indoor handhold: collider + CL_Handhold + "Handhold" tag.
        if (buttonObject.GetComponent<Collider>() == null)
        {
            var col = buttonObject.AddComponent<BoxCollider>();
            var mesh = buttonObject.GetComponent<MeshFilter>();
            if (mesh != null && mesh.sharedMesh != null)
            {
                // Mesh bounds and BoxCollider center and size are both in local space, so the
                // collider fits the button mesh directly.
                col.center = mesh.sharedMesh.bounds.center;
                col.size = mesh.sharedMesh.bounds.size;
            }
        }

        var handhold = buttonObject.GetComponent<CL_Handhold>();
        if (handhold == null)
            handhold = buttonObject.AddComponent<CL_Handhold>();

        var tagger = buttonObject.GetComponent<ObjectTagger>();
        if (tagger == null)
            tagger = buttonObject.AddComponent<ObjectTagger>();
        tagger.AddTag("Handhold");

        // Both events are created if absent so the handhold never has a null event.
        if (handhold.activeEvent == null)
            handhold.activeEvent = new UnityEvent();
        if (handhold.stopEvent == null)
            handhold.stopEvent = new UnityEvent();

        state.HandholdReady = true;
        Debug.Log("To_Duct button handhold ready");
        return state;
    }

    /// <summary>
    /// Returns the first duct in tracker order that is not yet pressed, with its index, or null and
    /// -1. Calling EnsureDuct on each entry also prepares the ducts it passes.
    /// </summary>
    private static DuctState GetGate(WorldLoader.BranchInfo branch, out int ductIndex)
    {
        ductIndex = -1;
        if (branch == null || branch.levelTracker == null) return null;

        for (int i = 0; i < branch.levelTracker.Count; i++)
        {
            WorldLoader.LevelInfo info = branch.levelTracker[i];
            DuctState state = info != null ? EnsureDuct(info.GetLevel()) : null;
            if (state == null || state.Pressed) continue;

            ductIndex = i;
            return state;
        }

        return null;
    }

    /// <summary>
    /// Runs once per duct because Pressed is set first. Pressed and the light and OtherSide changes
    /// apply even if no branch is found afterwards.
    /// </summary>
    private static void PressDuct(DuctState duct)
    {
        if (duct == null || duct.Pressed || duct.Level == null || duct.Button == null) return;

        duct.Pressed = true;
        Debug.Log("To_Duct button grabbed");

        // Only the first point light below the button, not on the button itself, is faded to 0 and
        // disabled.
        foreach (Light light in duct.Button.GetComponentsInChildren<Light>(true))
        {
            if (light.transform != duct.Button && light.type == LightType.Point)
            {
                CL_Lamp lamp = light.GetComponent<CL_Lamp>();
                if (lamp != null)
                {
                    lamp.lampActive = false;
                    lamp.InstantFade(0f);
                }
                light.enabled = false;
                break;
            }
        }

        Transform otherSide = duct.Button.Find("OtherSide");
        if (otherSide != null)
            otherSide.gameObject.SetActive(true);

        WorldLoader loader = WorldLoader.instance;
        WorldLoader.BranchInfo branch = loader != null ? loader.GetCurrentBranch() : null;
        if (branch == null || branch.levelTracker == null) return;

        // The flag is set around the unload and cleared in finally.
        ductUnloadInProgress = true;
        try
        {
            loader.UnloadPreviousLevels(0);
        }
        finally
        {
            ductUnloadInProgress = false;
        }

        // The duct's index is looked up after the unload, in the tracker as the unload left it,
        // and the level after it is activated if one exists.
        int ductIndex = branch.levelTracker.FindIndex(info => info != null && info.GetLevel() == duct.Level);
        if (ductIndex >= 0 && ductIndex + 1 < branch.levelTracker.Count)
        {
            M_Level nextLevel = branch.levelTracker[ductIndex + 1].GetLevel();
            if (nextLevel != null)
                nextLevel.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// True when the region name contains "HadalDiver", ignoring case.
    /// </summary>
    private static bool IsDiverRegion(M_Region region)
    {
        return region != null &&
               !string.IsNullOrEmpty(region.name) &&
               region.name.IndexOf("HadalDiver", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static M_Level GetDiverSourceLevel()
    {
        return GetCachedObject<M_Level>("Campaign_Interlude_Habitation_To_Abyss_01");
    }

    /// <summary>
    /// Depth-first search that checks the root itself before its children in order and returns the
    /// first transform whose name matches exactly, at any depth.
    /// </summary>
    private static Transform FindChildByName(Transform root, string name)
    {
        if (root == null)
            return null;

        if (root.name == name)
            return root;

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildByName(root.GetChild(i), name);
            if (found != null)
                return found;
        }

        return null;
    }
    #endregion
}
