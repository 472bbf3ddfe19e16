/*
 * Adds a custom Endless gamemode to the game through Harmony patches and handles its Hadal Diver
 * exits and its universal breakrooms. InitializerAwake builds one M_Gamemode, copying most
 * settings from the base Silos Endless mode, and adds it to the asset database. PlayPaneStart then
 * clones an existing endless menu tab so that mode can be picked. Breakroom levels are cloned from
 * a template, tagged with UniversalBreakroomSettings and set up once, with machines copied from
 * Silos saferoom levels on a per-visit schedule. The region helpers append to EndlessMode.regions,
 * so InitializerAwake must have created that list first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Unity.VisualScripting.StringUtility;
using Object = UnityEngine.Object;

namespace Bralarel.WelveRel
{
    [HarmonyPatch]
    public static partial class EndlessConfiguration
    {
        static void StartDiverFromTrigger(UT_TriggerZone trigger, Collider other)
        {
            // Only a collider belonging to a player starts the summon.
            if (trigger == null || other == null || other.GetComponentInParent<ENT_Player>() == null) return;
            M_Level level = trigger.GetComponentInParent<M_Level>();
            // Comparing squared distance with 144 means the trigger must lie within 12 units of
            // the level exit without taking a square root; a trigger 10 units away gives 100 and
            // passes, while one 13 units away gives 169 and is ignored.
            if (!IsDiverTransition(level) || level.levelExit == null || Vector3.SqrMagnitude(trigger.transform.position - level.levelExit.position) > 144f) return;

            StartDiverSummon(level, false);
        }

        static void StartDiverExitFromTrigger(UT_TriggerZone trigger, Collider other)
        {
            // Only triggers that also carry a UT_PlayerForceMover count, which ties this path to
            // the diver's pulling triggers.
            if (trigger == null || other == null || other.GetComponentInParent<ENT_Player>() == null ||
                trigger.GetComponent<UT_PlayerForceMover>() == null) return;

            DEN_HadalDiver_Segment segment = trigger.GetComponentInParent<DEN_HadalDiver_Segment>();
            DEN_HadalDiver diver = DEN_HadalDiver.instance;
            EndlessDiverInstance marker = diver != null ? diver.GetComponent<EndlessDiverInstance>() : null;
            // The segment must belong to the current diver instance, and a marker that is already
            // exiting stops a second exit from being queued.
            if (segment == null || diver == null || marker == null || marker.Level == null ||
                diver.segments == null || !diver.segments.Contains(segment) || marker.Exiting) return;

            // The coroutine runs on the diver, so it lives only as long as that diver's GameObject
            // stays active.
            diver.StartCoroutine(CompleteDiverExitAfterPull(diver, marker));
        }

        //Let the vanilla trigger perform the same pull before replacing its traveller data.
        static IEnumerator CompleteDiverExitAfterPull(DEN_HadalDiver diver, EndlessDiverInstance marker)
        {
            // The 1.5 second wait lets the vanilla pull finish first, and BeginCustomDiverExit
            // checks the state again because it may change during the wait.
            yield return new WaitForSeconds(1.5f);
            BeginCustomDiverExit(diver, marker);
        }

        static void BeginCustomDiverExit(DEN_HadalDiver diver, EndlessDiverInstance marker)
        {
            if (diver == null || marker == null || marker.Exiting || WorldLoader.instance == null) return;

            // When the marker has no level, configuring its rig is the one remaining way to obtain
            // one, and the exit goes on only if the marker or the rig now has a level.
            if (marker.Level == null && marker.Rig != null) TryConfigureDiverRig(marker.Rig);
            if (marker.Level == null && (marker.Rig == null || marker.Rig.Level == null))
            {
                Debug.LogWarning("Custom Endless Hadal Diver exit has no entrance level");
                return;
            }

            // Exiting is set before the coroutine starts, so any later trigger during the exit is
            // turned away by both guards.
            marker.Exiting = true;
            diver.StartCoroutine(ExitCustomDiver(diver, marker));
        }

        [HarmonyPatch(typeof(CL_Initializer), "Awake")]
        [HarmonyPrefix]
        public static void InitializerAwake(ref CL_Initializer __instance)
        {
            // The static added flag allows the gamemode to be created and registered only once,
            // even though the prefix runs before every CL_Initializer.Awake. Each early return
            // leaves it false, so a later Awake tries again.
            if (!added)
            {
                if (__instance.baseDatabase == null || __instance.baseDatabase.gamemodeAssets == null) return;

                // Every copied setting below comes from this base mode, so nothing is created if
                // no asset has that exact name.
                M_Gamemode baseEndless = __instance.baseDatabase.gamemodeAssets.FirstOrDefault(x => x != null && x.name == "GM_Endless_Silos");
                if (baseEndless == null)
                {
                    Debug.LogWarning("Custom Endless could not find its base gamemode.");
                    return;
                }

                // Fills regionCache across all gamemodes. The first region seen for a name wins,
                // and later regions with the same name are skipped.
                foreach (M_Gamemode gm in __instance.baseDatabase.gamemodeAssets)
                {
                    if (gm != null && gm.regions != null)
                    {
                        foreach (M_Region r in gm.regions)
                        {
                            if (r != null && !regionCache.ContainsKey(r.name))
                            {
                                regionCache[r.name] = r;
                            }
                        }
                    }
                }

                EndlessMode = ScriptableObject.CreateInstance<M_Gamemode>();
                EndlessMode.gamemodeName = "Custom Endless";
                EndlessMode.name = "GM_Custom_Endless";
                EndlessMode.introText = "ASCEND";
                EndlessMode.newGameText = "Start";
                EndlessMode.modeDescription = "Customize your Endless";
                EndlessMode.allowAchievements = false;
                EndlessMode.allowCheatedScores = false;
                EndlessMode.allowCheats = true;
                EndlessMode.allowLeaderboardScoring = false;
                EndlessMode.steamLeaderboardName = "";
                EndlessMode.allowHeightAchievements = true;
                EndlessMode.baseGamemode = false;
                EndlessMode.useGamemodeSettings = true;
                EndlessMode.isEndless = true;
                // Reference-type settings assigned here point to the base mode's objects rather
                // than copies.
                EndlessMode.hasPerks = baseEndless.hasPerks;
                EndlessMode.hasRevives = baseEndless.hasRevives;
                EndlessMode.modeType = baseEndless.modeType;
                EndlessMode.gamemodeScene = baseEndless.gamemodeScene;
                EndlessMode.capsuleName = "Custom Endless";
                EndlessMode.capsuleArt = LoadSprite("customEndlessCapsule.png", 100);
                EndlessMode.screenArt = baseEndless.screenArt;
                EndlessMode.roachEndSprite = baseEndless.roachEndSprite;
                EndlessMode.gamemodePanel = baseEndless.gamemodePanel;
                EndlessMode.roachBankID = baseEndless.roachBankID;
                EndlessMode.loseScreen = baseEndless.loseScreen;
                EndlessMode.winScreen = baseEndless.winScreen;
                EndlessMode.gamemodeColor = baseEndless.gamemodeColor;
                EndlessMode.modeTags = baseEndless.modeTags;
                EndlessMode.unlockAchievement = baseEndless.unlockAchievement;
                EndlessMode.gamemodeModule = baseEndless.gamemodeModule;
                EndlessMode.levelsToGenerate = baseEndless.levelsToGenerate;
                EndlessMode.availableTrinkets = baseEndless.availableTrinkets;
                // The playlists start as new empty lists, so they are not shared with the base
                // mode.
                EndlessMode.playlistLevelAssets = new List<M_Level.LevelAssetHolder>();
                EndlessMode.playlistLevels = new List<M_Level>();
                EndlessMode.gamemodeObjects = baseEndless.gamemodeObjects;
                EndlessMode.unlockHint = baseEndless.unlockHint;
                EndlessMode.startItems = baseEndless.startItems;

                // Regions start empty and are filled later by AddRegionIfValid and
                // AppendCampaignRegions.
                EndlessMode.regions = new List<M_Region>();
                EndlessMode.regions.Clear();
                EndlessMode.gamemodeSettings = baseEndless.gamemodeSettings;
                EndlessMode.winScreen.tipText.text = "YOU BEAT YOUR ARBITRARY SELF-IMPOSED GOAL";

                // Adding the mode to gamemodeAssets is what lets database lookups and the play
                // pane find it.
                __instance.baseDatabase.gamemodeAssets.Add(EndlessMode);
                added = true;
            }
        }

        [HarmonyPatch(typeof(UI_PlayPane), "Start")]
        [HarmonyPrefix]
        public static void PlayPaneStart(ref UI_PlayPane __instance)
        {
            if (EndlessMode == null) return;

            // Searches inactive objects too, and matches only an endless button whose
            // great-grandparent is the endless variant scroll tab.
            GameObject endlessOption = Object.FindObjectsOfType<GameObject>(true).FirstOrDefault(x =>
                    (x.name == "Mode Selection Button - Endless Superstructure" ||
                     x.name == "Other Endless 01") &&
                    x.transform.parent != null &&
                    x.transform.parent.parent != null &&
                    x.transform.parent.parent.parent != null &&
                    x.transform.parent.parent.parent.name == "Play Pane - Scroll View Tab - Endless Variant");
            if (endlessOption != null)
            {
                // A second Start on the play pane finds the tab already there and adds nothing.
                if (endlessOption.transform.parent.Find("Custom Endless Tab") != null)
                    return;

                GameObject customTab = Object.Instantiate(endlessOption);
                customTab.name = "Custom Endless Tab";
                customTab.transform.SetParent(endlessOption.transform.parent, false);
                // Sibling index 1 places the new tab just after the first entry in the list.
                customTab.transform.SetSiblingIndex(1);

                // GetComponentInChildren also matches components on the clone itself, and the
                // button is captured before its siblings are destroyed.
                Transform configureButton = customTab.transform.GetComponentInChildren<UI_Gamemode_Button>().gameObject.transform;
                // Object.Destroy is deferred until the end of the frame, so childCount and the
                // child indices stay stable while this loop runs. Only the child holding the first
                // TMP_Text is kept.
                for (int i = 0; i < customTab.transform.childCount; i++)
                {
                    if (customTab.transform.GetChild(i) != customTab.transform.GetComponentInChildren<TMP_Text>().transform)
                    {
                        Object.Destroy(customTab.transform.GetChild(i).gameObject);
                    }
                }
                GameObject customEndless = configureButton.gameObject;
                customEndless.name = "Mode Selection Button - Custom Endless";
                // Runtime listeners from the cloned button are cleared before it is rebound to the
                // custom mode through Initialize.
                customEndless.GetComponent<Button>().onClick.RemoveAllListeners();
                customEndless.GetComponent<UI_CapsuleButton>().unlockAchievement = EndlessMode.unlockAchievement;
                customEndless.GetComponent<UI_Gamemode_Button>().gamemode = EndlessMode;
                customEndless.GetComponent<UI_Gamemode_Button>().Initialize();
                customTab.transform.localScale = Vector3.one;

                ContentSizeFitter contentSizeFitter = customTab.transform.parent.GetComponent<ContentSizeFitter>();
                // Walks five parents up from the tab to find the sibling named Tabs, so this
                // depends on the menu hierarchy keeping that depth.
                UI_TabGroup endlessTabs = customTab.transform.parent.parent.parent.parent.parent.Find("Tabs").GetComponent<UI_TabGroup>();

                endlessTabs.EventOnChangeTab.AddListener(() =>
                {
                    // The layout call is delayed by 0.05 seconds after each tab change so the size
                    // fitter runs after the switched tab is shown.
                    contentSizeFitter.Invoke("SetLayoutHorizontal", 0.05f);
                });
            }
        }

        public static void UpdateRegions()
        {
            // The regions are registered before the ordered list is rebuilt from them.
            RegisterRegions();
            UpdateOrderedRegions();
        }

        static M_Level CreateUniversalBreakroomLevel(string regionKey, int slotIndex)
        {
            // Returns null when the template transition level cannot be found, and the caller must
            // handle that.
            M_Level baseLevel = GetTransitionLevel("Universal_Breakroom");
            if (baseLevel == null) return null;

            M_Level level = Object.Instantiate(baseLevel);
            // The post-increment keeps names unique: with the index at 3 and region key K, this
            // clone is Universal_Breakroom_K_3 and the next one gets 4.
            level.name = $"Universal_Breakroom_{regionKey}_{universalBreakroomIndex++}";
            level.gameObject.name = level.name;
            level.loadAdjacent = true;
            RegisterRuntimeObject(level.gameObject, false);
            // The clone is kept inactive after registration until it is actually used.
            level.gameObject.SetActive(false);

            UniversalBreakroomSettings settings = level.GetComponent<UniversalBreakroomSettings>();
            if (settings == null) settings = level.gameObject.AddComponent<UniversalBreakroomSettings>();
            settings.regionKey = regionKey;
            settings.slotIndex = slotIndex;
            // The pre-increment gives each new breakroom the next visit number in creation order,
            // and ShouldSpawnBreakroomEntity reads that number.
            settings.breakroomNumber = ++universalBreakroomVisit;
            // Reset so the clone is configured even if the template carried settings already
            // marked as configured.
            settings.configured = false;

            return level;
        }

        static void ConfigureUniversalBreakroom(M_Level level)
        {
            if (level == null) return;
            UniversalBreakroomSettings settings = level.GetComponent<UniversalBreakroomSettings>();
            if (settings == null) return;

            //Each breakroom instance is configured only once.
            if (settings.configured) return;
            settings.configured = true;

            // Clears any machine clones that were copied along from the template before new ones
            // are added.
            RemoveUniversalBreakroomMachines(level.transform);

            int breakroomNumber = settings.breakroomNumber;
            for (int i = 0; i < BreakroomEntities.Length; i++)
            {
                BreakroomEntityDefinition entity = BreakroomEntities[i];
                // Negative counts clamp to 0, and an every value of 0 turns the entity off.
                int every = Mathf.Max(0, GetCountStateForSlot(entity.EveryKey, settings.regionKey, settings.slotIndex));
                int after = Mathf.Max(0, GetCountStateForSlot(entity.AfterKey, settings.regionKey, settings.slotIndex));
                if (!ShouldSpawnBreakroomEntity(breakroomNumber, every, after)) continue;

                // The entity's array index picks its placement slot, so reordering
                // BreakroomEntities moves machines around.
                AddUniversalBreakroomEntity(level, GetBreakroomEntitySource(entity), entity, i);
            }
        }

        static bool ShouldSpawnBreakroomEntity(int breakroomNumber, int every, int after)
        {
            // Example with every 3 and after 2: spawns on visits 2, 5, 8. An after value of 0
            // counts as 1, so every 2 gives visits 1, 3, 5.
            if (every <= 0) return false;
            int firstVisit = after > 0 ? after : 1;
            return breakroomNumber >= firstVisit && (breakroomNumber - firstVisit) % every == 0;
        }

        static void AddUniversalBreakroomEntity(M_Level level, GameObject source, BreakroomEntityDefinition entity, int entityIndex)
        {
            if (source == null) return;

            GameObject clone = Object.Instantiate(source, level.transform);
            Vector3 breakroomForward = level.levelEntrance.forward;
            // The right vector is derived from world up and the entrance's forward direction, so
            // the slot layout follows the room's facing.
            Vector3 breakroomRight = Vector3.Cross(Vector3.up, breakroomForward).normalized;
            // The slots are measured from a point 5 units into the room from the entrance.
            Vector3 centre = level.levelEntrance.position + breakroomForward * 5f;
            Vector3[] positions =
            {
                breakroomRight * -9.5f + breakroomForward * -4f,
                breakroomRight * 9.5f + breakroomForward * -4f,
                breakroomRight * -9.5f + breakroomForward * -2f,
                breakroomRight * 9.5f + breakroomForward * -2f,
                breakroomRight * -9.5f,
                breakroomRight * 9.5f,
                breakroomRight * -9.5f + breakroomForward * 2f,
                breakroomRight * 9.5f + breakroomForward * 2f,
                breakroomRight * -9.5f + breakroomForward * 4f
            };

            // Nine slots alternate left and right at 9.5 units from the centre line. The index
            // wraps by modulo, so entity index 9 reuses slot 0.
            Vector3 targetOffset = positions[entityIndex % positions.Length];
            // Names containing ATM, Hatch or Rho sit 8 units below the slot, while all others sit
            // 10 units below.
            float dropHeight = entity.SearchName.ContainsInsensitive("ATM") || entity.SearchName.ContainsInsensitive("Hatch") || entity.SearchName.ContainsInsensitive("Rho") ? 8f : 10f;
            Vector3 targetPosition = centre + targetOffset + Vector3.down * dropHeight;
            // A slot on the left, where the dot product is negative, faces -right and a slot on
            // the right faces +right, so machines face the side walls. Vend and Hatch models are
            // then turned the other way.
            Vector3 outwardDirection = Vector3.Dot(targetOffset, breakroomRight) < 0f ? -breakroomRight : breakroomRight;
            if (entity.SearchName.ContainsInsensitive("Vend") ||
                entity.SearchName.ContainsInsensitive("Hatch")) outwardDirection = -outwardDirection;

            clone.name = "UniversalBreakroom" + entity.Name;
            clone.transform.position = targetPosition;
            // UsesForwardVector chooses whether the model's forward axis or its up axis points in
            // the outward direction.
            clone.transform.rotation = entity.UsesForwardVector
                ? Quaternion.LookRotation(outwardDirection, Vector3.up)
                : Quaternion.LookRotation(Vector3.up, outwardDirection);
            clone.SetActive(true);

            // Clears computerID on every computer in the clone, including inactive ones.
            foreach (OS_Computer_Interface computer in clone.GetComponentsInChildren<OS_Computer_Interface>(true)) computer.computerID = string.Empty;
            if (entity.RemoveSpawnChance)
            {
                // Destroys every UT_SpawnChance in the clone, including inactive ones, when the
                // definition asks for it.
                foreach (UT_SpawnChance spawnChance in clone.GetComponentsInChildren<UT_SpawnChance>(true)) Object.Destroy(spawnChance);
            }
        }

        static GameObject GetPerkMachineSource()
        {
            // The named Endless saferoom level is tried first. Otherwise every level in the Silos
            // saferoom region is searched, and the first match wins.
            M_Level perkLevel = GetCachedObject<M_Level>("M1_Silos_SafeArea_Endless_01");
            GameObject source = perkLevel != null ? FindChildContaining(perkLevel.transform, "Prop_UpgradeConsole_Main_Endless") : null;
            if (source != null) return source;

            //Fall back to searching the Silos saferoom region's levels.
            M_Region silosSaferoom = GetCachedObject<M_Region>("Region_Silos_Saferoom_Endless");
            if (silosSaferoom == null || silosSaferoom.subregionGroups == null) return null;
            foreach (M_Region.SubregionGroup group in silosSaferoom.subregionGroups)
            {
                if (group == null || group.subregions == null) continue;
                foreach (M_Subregion subregion in group.subregions)
                {
                    if (subregion == null || subregion.levelGroups == null) continue;
                    foreach (M_Subregion.LevelGroup levelGroup in subregion.levelGroups)
                    {
                        if (levelGroup == null || levelGroup.levelReferences == null) continue;
                        foreach (M_Level.LevelAssetHolder asset in levelGroup.levelReferences)
                        {
                            // Null groups, subregions and assets are skipped, so a partial region
                            // tree still gets searched.
                            M_Level level = asset != null ? asset.GetLevel() : null;
                            source = level != null ? FindChildContaining(level.transform, "Prop_UpgradeConsole_Main_Endless") : null;
                            if (source != null) return source;
                        }
                    }
                }
            }
            return null;
        }

        static GameObject GetExperimentalMachineSource()
        {
            M_Level machineLevel = GetCachedObject<M_Level>("M1_Silos_SafeArea_01");
            // Matches the first descendant, depth first, whose name contains UpgradeConsole.
            return machineLevel != null ? FindChildContaining(machineLevel.transform, "UpgradeConsole") : null;
        }

        static GameObject GetBreakroomEntitySource(BreakroomEntityDefinition entity)
        {
            // ExperimentalMachine is copied from the non-Endless saferoom, and every other entity
            // is copied from the Endless one.
            string levelName = entity.Name == "ExperimentalMachine"
                ? "M1_Silos_SafeArea_01"
                : "M1_Silos_SafeArea_Endless_01";
            M_Level level = GetCachedObject<M_Level>(levelName);
            return level != null ? FindChildContaining(level.transform, entity.SearchName) : null;
        }

        static GameObject FindChildContaining(Transform root, string value)
        {
            if (root == null) return null;
            // A case-insensitive, depth-first pre-order search. The root itself can match, and the
            // first hit is returned.
            if (root.name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0) return root.gameObject;

            foreach (Transform child in root)
            {
                GameObject found = FindChildContaining(child, value);
                if (found != null) return found;
            }
            return null;
        }

        static void RemoveUniversalBreakroomMachines(Transform parent)
        {
            // Iterating backwards keeps the remaining indices valid while children are destroyed,
            // and a matched child is not searched further.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                // An ordinal, case-sensitive prefix match that lines up with the
                // UniversalBreakroom prefix given to clones when they are spawned.
                if (child.name.StartsWith("UniversalBreakroom", StringComparison.Ordinal)) Object.Destroy(child.gameObject);
                else RemoveUniversalBreakroomMachines(child);
            }
        }

        static void RemoveComputersFromAbyssBreakroom(M_Level level)
        {
            // Runs only when the custom transitions and breakrooms are in use.
            if (UseDefaultTransitionsAndBreakrooms || level == null || level.region == null) return;

            // Joins the asset name and the display name, so a match in either one is enough.
            string regionIdentity = level.region.name + " " + level.region.regionName;
            if (!regionIdentity.ContainsInsensitive("Abyss_Breakroom")) return;

            //Keep the rest of the breakroom and only remove nodes whose names contain "Upgrade".
            RemoveChildrenContaining(level.transform, "Upgrade");
        }

        static void RemoveChildrenContaining(Transform parent, string value)
        {
            // Works like RemoveUniversalBreakroomMachines but matches a case-insensitive substring
            // anywhere in the name.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child.name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0) Object.Destroy(child.gameObject);
                else RemoveChildrenContaining(child, value);
            }
        }

        static M_Region AppendRegionToList(M_Region sourceRegion, int slot = -1)
        {
            // The order follows the checks below. A pier region gives Shaft To Pier, Pier Intro,
            // the region, Lobby, From_Habitation, To_Anywhere. A chute region gives From_Spawn,
            // To_Abyss, the region, From_Silos, To_Anywhere.
            M_Region region = GetAndFilterRegion(CleanRegionName(sourceRegion.name), slot);
            if (region != null && region.name.ContainsInsensitive("pier"))
            {
                AddRegionIfValid(BuildRegionFromLevelName("Shaft To Pier", null));
                AddRegionIfValid(BuildRegionFromLevelName("Pier Intro", null));
            }
            if (region != null && region.name.ContainsInsensitive("chute"))
            {
                AddRegionIfValid(BuildRegionFromLevelName("From_Spawn", null));
                AddRegionIfValid(BuildRegionFromLevelName("To_Abyss", null));
            }
            AddRegionIfValid(region);
            if (region != null && region.name.ContainsInsensitive("chute"))
            {
                AddRegionIfValid(BuildRegionFromLevelName("From_Silos", null));
                AddRegionIfValid(BuildRegionFromLevelName("To_Anywhere", null));
            }
            if (region != null && region.name.ContainsInsensitive("interlude"))
            {
                AddRegionIfValid(GetAndFilterRegion("Habitation Intro", -1));
            }
            if (region != null && region.name.ContainsInsensitive("sink"))
            {
                AddRegionIfValid(BuildRegionFromLevelName("Campaign_Interlude_Sink_To_Pipeworks_01", null));
            }

            if (region != null && region.name.ContainsInsensitive("pier"))
            {
                AddRegionIfValid(GetAndFilterRegion("Lobby", -1));
                AddRegionIfValid(BuildRegionFromLevelName("From_Habitation", null));
                AddRegionIfValid(BuildRegionFromLevelName("To_Anywhere", null));
            }
            // The filtered region is returned even if it is null, and in that case only the null
            // check leaves the list unchanged.
            return region;
        }

        static void AddRegionIfValid(M_Region region)
        {
            // Null regions are silently skipped, so a failed lookup leaves nothing in the list.
            if (region != null) EndlessMode.regions.Add(region);
        }

        static M_Gamemode GetCampaignGamemode()
        {
            List<M_Gamemode> gamemodes = CL_AssetManager.GetBaseAssetDatabase()?.gamemodeAssets;
            if (gamemodes == null) return null;

            // Returns the first gamemode whose asset name or display name contains campaign,
            // ignoring case, or null if there is none.
            return gamemodes.FirstOrDefault(gamemode => gamemode != null &&
                ((gamemode.name != null && gamemode.name.IndexOf("campaign", StringComparison.OrdinalIgnoreCase) >= 0) ||
                 (gamemode.gamemodeName != null && gamemode.gamemodeName.IndexOf("campaign", StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        static string GetCampaignRegionAssetName()
        {
            M_Gamemode campaign = GetCampaignGamemode();
            // Returns the asset name of the first non-null campaign region, or null if there is no
            // campaign or no region.
            return campaign?.regions?.FirstOrDefault(region => region != null)?.name;
        }

        static void AppendCampaignRegions(int slot, int loops)
        {
            M_Gamemode campaign = GetCampaignGamemode();
            if (campaign?.regions == null) return;

            bool isFirstRegion = true;

            // Repeats the whole campaign sequence loops times, so loops 0 adds nothing and 2 loops
            // over 3 regions add up to 6 entries.
            for (int i = 0; i < loops; i++)
            {
                foreach (M_Region campaignRegion in campaign.regions)
                {
                    if (campaignRegion == null) continue;

                    M_Region filteredRegion = FilterCampaign(campaignRegion.name, slot);
                    if (filteredRegion == null)
                        continue;

                    if (isFirstRegion)
                    {
                        // Only the first region that passes the filter gets forceStartLevel,
                        // across all loops.
                        filteredRegion.forceStartLevel = true;
                        isFirstRegion = false;
                    }

                    EndlessMode.regions.Add(filteredRegion);
                }
            }
        }
    }
}
