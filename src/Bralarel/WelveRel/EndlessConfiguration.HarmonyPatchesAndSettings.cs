/*
 * Holds the endless mode's shared state and the Harmony patches that change how the world loader,
 * level activation and the diver behave around it. A duct gate level in the current branch limits
 * what the loader may activate, unload or report as closest. Levels past the gate are kept
 * inactive and unloaded, and an unload range that starts at or before the gate is skipped. Other
 * patches keep a level loaded and active while the player stands inside it. Diver entry and exit
 * are routed through the EndlessDiverLevel and EndlessDiverInstance components in place of the
 * stock flow. Setting values are copied from the settings manager's private dictionaries when the
 * settings UI is disabled, then read through getters that return a default for missing keys.
 */
using BepInEx;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using static WorldLoader;
using TMPro;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Unity.VisualScripting;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using MortarLib;
using WelveRelTrue;
using Object = UnityEngine.Object;

namespace Bralarel.WelveRel
{
	public static partial class EndlessConfiguration
	{
		private static Dictionary<string, UnityEngine.Object> regionCache = new();
		public static Dictionary<string, bool> SettingToggles = new Dictionary<string, bool>();
		public static Dictionary<string, int> SettingCounts = new Dictionary<string, int>();
		public static Dictionary<string, float> SettingFloats = new Dictionary<string, float>();

		public static bool canWin = true;
		private static bool gaveFlashlight = false;
		private static bool gaveGun = false;
		public static int cycles = 0;
		private static bool checkCycle = true;
		private static M_Region? lastRegion = null;
		public static bool restoreMass = false;
		private static bool stageTwo = false;
		public static List<DEN_Face> spawnedFaces = new List<DEN_Face>();
		public static bool cutOff = false;
		public static M_Level lastEnteredLevel = null;
		private static M_Level lastEnteredLevelForCourse = null;
		public static List<int> recentActivatedLevelIds = new List<int>();
		/// <summary>
		/// Null regions are ignored, and because generatedRegions is a set, registering the same
		/// region twice keeps a single entry.
		/// </summary>
		public static void RegisterGeneratedRegion(M_Region region)
		{
			if (region != null)
				generatedRegions.Add(region);
		}

		public static void RegisterGeneratedSubregion(M_Subregion subregion)
		{
			if (subregion != null)
				generatedSubregions.Add(subregion);
		}

		/// <summary>
		/// With cleanup false, or a null instance, nothing is recorded, so the object stays out of
		/// runtimeObjects.
		/// </summary>
		public static void RegisterRuntimeObject(GameObject instance, bool cleanup = true)
		{
			if (cleanup && instance != null)
				runtimeObjects.Add(instance);
		}

		[HarmonyPatch(typeof(M_Level), nameof(M_Level.OnLevelActivate))]
		private class SubregionDefinition
		{
			public string DisplayName;
			public string ReplacementLevelAsset;

			public SubregionDefinition(string displayName, string replacementLevelAsset)
			{
				DisplayName = displayName;
				ReplacementLevelAsset = replacementLevelAsset;
			}
		}

		/// <summary>
		/// Keys are compared ordinally, so a lookup must match their case exactly. Only the four
		/// chimney entries name a replacement level asset, and the last two of those share the same
		/// asset.
		/// </summary>
		private static readonly Dictionary<string, SubregionDefinition>
			SubregionDefinitions = new(StringComparer.Ordinal)
			{
				{ "Storage", new SubregionDefinition("Crown Cargo", "") },
				{ "Ventilation", new SubregionDefinition("Trophon Terrace", "") },
				{ "Chambers", new SubregionDefinition("Tithonal Labs", "") },
				{ "Drainage", new SubregionDefinition("Nebulous Sewers", "") },
				{ "Waste", new SubregionDefinition("Toxic Foundry", "") },
				{ "Organ", new SubregionDefinition("Monolythic Sepulchers", "") },
				{ "Shaft", new SubregionDefinition("Actual Foundry", "") },
				{ "LostPier", new SubregionDefinition("|REDACTED|", "") },
				{ "Labs", new SubregionDefinition("Marrow Regeneration Complex", "") },
				{ "Scaffolds", new SubregionDefinition("Iron Reserves", "") },
				{ "Handle", new SubregionDefinition("Forsaken Dockyards", "") },
				{ "Gardens", new SubregionDefinition("Reliquary of the Forsaken", "") },
				{ "Zone", new SubregionDefinition("Tenebrous Seats", "") },
				{ "Infested", new SubregionDefinition("Blocked Colony", "") },
				{ "Trough", new SubregionDefinition("Liver", "") },
				{ "Clean", new SubregionDefinition("Sanitary Terrace", "") },
				{ "Decrepit", new SubregionDefinition("Haywired Infectory", "") },
				{ "Void", new SubregionDefinition("Void", "") },
				{ "Crystal", new SubregionDefinition("Marrow Monuments", "") },
				{ "Frigid", new SubregionDefinition("Cryocenter", "") },
				{ "Glacial", new SubregionDefinition("Sheltering Heart", "") },
				{ "Icebox", new SubregionDefinition(
					"Chimney A",
					"MX_Chimney_Transition_Icebox_To_Spire_01") },
				{ "Spire", new SubregionDefinition(
					"Chimney B",
					"MX_Chimney_Transition_Spire_To_Shelf_01") },
				{ "Shelf", new SubregionDefinition(
					"Chimney C",
					"MX_Chimney_Transition_Shelf_To_Frigid_01") },
				{ "Chimney_Transition_Interlude", new SubregionDefinition(
					"Chimney D",
					"MX_Chimney_Transition_Shelf_To_Frigid_01") },
				{ "Corrupted", new SubregionDefinition("Vile Decadence", "") },
				{ "Prototype", new SubregionDefinition("Yolk Terrace", "") },
			};

		/// <summary>
		/// Maps starting item ids to the title shown for each item.
		/// </summary>
		private static readonly Dictionary<string, string> StartingItemTitles = new Dictionary<string, string>
		{
			{ "item_timepiece", "Timepiece" },
			{ "item_translocator", "Translocator" },
			{ "item_evaglove", "EVA Glove" },
			{ "item_rapier", "Rapier" },
			{ "item_rebar_return", "Rho Spear" },
			{ "item_remote", "Remote" },
			{ "item_handgun_kit", "Handgun" },
			{ "item_flaregun_kit", "Flaregun" },
			{ "item_flashlight", "Flashlight" },
			{ "item_cryogun", "Cryogun" }
		};

		private static readonly Dictionary<string, UnityEngine.Object> objectCache = new(StringComparer.Ordinal);

		/// <summary>
		/// Per-duct bookkeeping that ties a duct level to the handhold transform acting as its
		/// button, plus its pressed and handhold-ready flags.
		/// </summary>
		private sealed class DuctState
		{
			public M_Level Level;
			public Transform Button;
			public bool Pressed;
			public bool HandholdReady;
		}

		/// <summary>
		/// Searched linearly by DuctGrabPatch to find the state whose Button was grabbed.
		/// </summary>
		private static readonly List<DuctState> ductStates = new List<DuctState>();

		/// <summary>
		/// Walks the hierarchy depth first, visiting each child's descendants before testing the
		/// child itself. Any transform whose name contains "Abyss_Structures", in any letter case,
		/// is logged and destroyed. Descendants of a matching child are matched and destroyed on
		/// their own as well.
		/// </summary>
		internal static void DestroyAbyssStructures(Transform parent)
		{
			for (int i = parent.childCount - 1; i >= 0; i--)
			{
				Transform child = parent.GetChild(i);
				DestroyAbyssStructures(child);
				if (child.name.ContainsInsensitive("Abyss_Structures"))
				{

					Debug.Log(child.name);
					UnityEngine.Object.Destroy(child.gameObject);
				}
			}
		}


		[HarmonyPatch(typeof(LevelInfo), nameof(LevelInfo.DestroyLevelObject))]
		private static class KeepOccupiedLevelsLoadedPatch
		{
			/// <summary>
			/// Returning true lets DestroyLevelObject run. While a duct unload is in progress,
			/// destruction always proceeds. Otherwise it is cancelled only when the level and the
			/// player both exist and the player's position lies inside that level.
			/// </summary>
			private static bool Prefix(LevelInfo __instance)
			{
				if (ductUnloadInProgress)
					return true;

				M_Level level = __instance != null ? __instance.GetLevel() : null;
				ENT_Player player = ENT_Player.GetPlayer();
				return level == null || player == null
					|| !IsPlayerWithinLevel(level, player.transform.position);
			}
		}

		[HarmonyPatch(typeof(GameObject), nameof(GameObject.SetActive), new Type[] { typeof(bool) })]
		private static class KeepOccupiedLevelActivePatch
		{
			// Only deactivation calls made in endless mode are considered; activations and every
			// other mode pass straight through. SetActive(false) is skipped only when the object
			// carries an M_Level, the loader tracks that level, and the player is inside it.
			private static bool Prefix(GameObject __instance, bool value)
			{
				if (value || ductUnloadInProgress
					|| CL_GameManager.GetCurrentGamemode() != EndlessMode)
					return true;

				M_Level level = __instance != null
					? __instance.GetComponent<M_Level>()
					: null;
				ENT_Player player = ENT_Player.GetPlayer();
				var loader = WorldLoader.instance;
				return level == null || player == null || loader == null
					|| !IsTrackedWorldLevel(loader, level)
					|| !IsPlayerWithinLevel(level, player.transform.position);
			}

			// Checks the current branch first, then every branch in branchTracker; a null tracker
			// means only the current branch counts.
			private static bool IsTrackedWorldLevel(
				WorldLoader loader,
				M_Level level)
			{
				if (IsTrackedInBranch(loader.currentBranch, level))
					return true;
				if (loader.branchTracker == null)
					return false;
				foreach (var branch in loader.branchTracker)
				{
					if (IsTrackedInBranch(branch, level))
						return true;
				}
				return false;
			}

			// A level counts as tracked if it is the branch's parent level or appears in its
			// levelTracker. Null entries are skipped.
			private static bool IsTrackedInBranch(BranchInfo branch, M_Level level)
			{
				if (branch == null)
					return false;
				if (branch.parentLevel != null
					&& branch.parentLevel.GetLevel() == level)
					return true;
				if (branch.levelTracker == null)
					return false;
				foreach (var info in branch.levelTracker)
				{
					if (info != null && info.GetLevel() == level)
						return true;
				}
				return false;
			}
		}

		[HarmonyPatch(typeof(M_Level), "OnSpawn")]
		private static class DuctSpawnPatch
		{
			/// <summary>
			/// Runs EnsureDuct after every level spawn, so each spawned level gets the chance to
			/// set up a duct.
			/// </summary>
			private static void Postfix(M_Level __instance)
			{
				EnsureDuct(__instance);
			}
		}

		[HarmonyPatch(typeof(HandholdManager), nameof(HandholdManager.LoadHandholds))]
		private static class DuctHandholdPatch
		{
			/// <summary>
			/// Runs EnsureDuct again once handholds are loaded for g, passing whatever M_Level it
			/// carries.
			/// </summary>
			private static void Postfix(GameObject g)
			{
				if (g != null)
					EnsureDuct(g.GetComponent<M_Level>());
			}
		}

		[HarmonyPatch(typeof(CL_Handhold), nameof(CL_Handhold.Interact))]
		private static class DuctGrabPatch
		{
			/// <summary>
			/// Presses the first duct whose Button is the grabbed handhold's transform. States
			/// whose level has been destroyed are passed over.
			/// </summary>
			private static void Postfix(CL_Handhold __instance)
			{
				foreach (DuctState state in ductStates)
				{
					if (state.Level != null && state.Button == __instance.transform)
					{
						PressDuct(state);
						break;
					}
				}
			}
		}

		[HarmonyPatch(typeof(WorldLoader), nameof(WorldLoader.GetClosestLevelToPosition))]
		private static class DuctClosestLevelPatch
		{
			/// <summary>
			/// With no gate, no gate entrance or no result, the loader's answer is left alone. A
			/// position on or in front of the gate's entrance plane (dot ≥ 0) and inside the gate's
			/// local bounds always resolves to the gate. A result at or before the gate, or one
			/// missing from the tracker (index -1), is kept. Otherwise the result is pulled back to
			/// a level at or before the gate: the first one whose bounds contain the point, or else
			/// the one with the smallest squared distance to its bounds. Example: gate index 3,
			/// loader returns 5, no level contains the point, level 2 is 4 units² away and level 3
			/// is 9, so level 2 is chosen.
			/// </summary>
			private static void Postfix(Vector3 position, ref LevelInfo __result)
			{
				WorldLoader loader = WorldLoader.instance;
				BranchInfo branch = loader != null ? loader.GetCurrentBranch() : null;
				int gateIndex;
				DuctState state = GetGate(branch, out gateIndex);
				if (state == null || state.Level.levelEntrance == null || __result == null)
					return;

				int resultIndex = branch.levelTracker.IndexOf(__result);
				if (Vector3.Dot(position - state.Level.levelEntrance.position,
						state.Level.levelEntrance.forward) >= 0f
					&& state.Level.GetLocalBounds().Contains(
						state.Level.transform.InverseTransformPoint(position)))
				{
					__result = branch.levelTracker[gateIndex];
					return;
				}
				if (resultIndex <= gateIndex)
					return;

				float closest = float.PositiveInfinity;
				for (int index = 0; index <= gateIndex; index++)
				{
					LevelInfo info = branch.levelTracker[index];
					M_Level level = info != null ? info.GetLevel() : null;
					if (level == null)
						continue;
					Vector3 localPosition = level.transform.InverseTransformPoint(position);
					Bounds bounds = level.GetLocalBounds();
					if (bounds.Contains(localPosition))
					{
						__result = info;
						return;
					}
					float distance = bounds.SqrDistance(localPosition);
					if (distance < closest)
					{
						closest = distance;
						__result = info;
					}
				}
			}
		}

		[HarmonyPatch]
		private static class DuctLevelActivationPatch
		{
			/// <summary>
			/// Picks the first non-public WorldLoader method whose name contains
			/// "g__CheckLevelLoad" and returns null if none matches.
			/// </summary>
			private static MethodBase TargetMethod()
			{
				foreach (var method in typeof(WorldLoader).GetMethods(
					BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic))
				{
					if (method.Name.Contains("g__CheckLevelLoad"))
						return method;
				}
				return null;
			}

			/// <summary>
			/// Levels after the gate are forced inactive and marked neither loaded nor adjacent,
			/// and the check reports false without running the original. With no gate state, or for
			/// an index at or before the gate (including -1 for an untracked info), the original
			/// decides.
			/// </summary>
			private static bool Prefix(LevelInfo info, ref bool __result)
			{
				BranchInfo branch = info != null ? info.branch : null;
				int gateIndex;
				DuctState state = GetGate(branch, out gateIndex);
				if (state == null || branch.levelTracker.IndexOf(info) <= gateIndex)
					return true;

				M_Level level = info.GetLevel();
				if (level != null)
					level.gameObject.SetActive(false);
				info.loaded = false;
				info.adjacent = false;
				__result = false;
				return false;
			}
		}

		[HarmonyPatch(typeof(WorldLoader), nameof(WorldLoader.UnloadLevelRange))]
		private static class DuctUnloadRangePatch
		{
			/// <summary>
			/// end is passed by ref so the range can be shortened. A non-empty range starting at or
			/// before an existing gate is skipped entirely. Otherwise the range is cut at the first
			/// level that contains the player. Example: start 2, end 6, player inside level 4 gives
			/// end 4, so only levels 2 and 3 unload.
			/// </summary>
			private static bool Prefix(WorldLoader __instance, int start, ref int end)
			{
				if (ductUnloadInProgress)
					return true;

				BranchInfo branch = __instance.GetCurrentBranch();
				if (branch == null || branch.levelTracker == null)
					return true;
				int gateIndex;
				DuctState state = GetGate(branch, out gateIndex);
				if (state != null && start <= gateIndex && end > start)
					return false;
				ENT_Player player = ENT_Player.GetPlayer();
				if (player == null)
					return true;
				Vector3 position = player.transform.position;
				for (int index = start; index < end && index < branch.levelTracker.Count; index++)
				{
					M_Level level = branch.levelTracker[index] != null
						? branch.levelTracker[index].GetLevel()
						: null;
					if (level == null)
						continue;
					if (IsPlayerWithinLevel(level, position))
					{
						end = index;
						break;
					}
				}
				return true;
			}
		}

		[HarmonyPatch(typeof(M_Level), nameof(M_Level.OnLevelActivate))]
		private static class DiverRoomActivationPatch
		{
			/// <summary>
			/// Attaches the diver summon rig on every activation. In endless mode, activating
			/// either of the two named diver levels also calls DestroyMassInstance.
			/// </summary>
			private static void Postfix(M_Level __instance)
			{
				AttachDiverSummonRig(__instance);
				if (__instance != null
					&& (__instance.levelName == "To_Diver"
						|| __instance.levelName == "CustomEndless_HadalDiver")
					&& CL_GameManager.GetCurrentGamemode() == EndlessMode)
					DestroyMassInstance();
			}
		}

		[HarmonyPatch(typeof(M_Level), nameof(M_Level.OnEnter))]
		private static class DiverEntrancePatch
		{
			/// <summary>
			/// Entering a diver transition level attaches the rig and resumes generation. Entering
			/// a level with an EndlessDiverLevel that has not yet been entered starts the summon
			/// with true.
			/// </summary>
			private static void Postfix(M_Level __instance)
			{
				if (__instance == null)
					return;

				if (IsDiverTransition(__instance))
				{
					AttachDiverSummonRig(__instance);
					__instance.ContinueGeneration();
				}
				else
				{
					var entrance = __instance.GetComponent<EndlessDiverLevel>();
					if (entrance != null && !entrance.Entered)
						StartDiverSummon(__instance, true);
				}
			}
		}

		[HarmonyPatch]
		private static class DiverTeleportTriggerPatch
		{
			/// <summary>
			/// OnTriggerEnter is looked up by name through AccessTools, which finds it whatever its
			/// access level.
			/// </summary>
			private static MethodBase TargetMethod()
			{
				return AccessTools.Method(typeof(UT_TriggerZone), "OnTriggerEnter");
			}

			/// <summary>
			/// Both diver handlers run on every trigger entry; each one does its own filtering.
			/// </summary>
			private static void Postfix(UT_TriggerZone __instance, Collider other)
			{
				StartDiverFromTrigger(__instance, other);
				StartDiverExitFromTrigger(__instance, other);
			}
		}

		[HarmonyPatch]
		private static class DiverCustomTeleportTriggerPatch
		{
			private static MethodBase TargetMethod()
			{
				return AccessTools.Method(typeof(TeleportTrigger), "OnTriggerEnter");
			}

			/// <summary>
			/// Only colliders under an ENT_Player count. The summon starts with false only when the
			/// trigger sits inside a diver transition level.
			/// </summary>
			private static void Postfix(TeleportTrigger __instance, Collider other)
			{
				if (__instance == null || other == null
					|| other.GetComponentInParent<ENT_Player>() == null)
					return;
				M_Level level = __instance.GetComponentInParent<M_Level>();
				if (IsDiverTransition(level))
					StartDiverSummon(level, false);
			}
		}

		[HarmonyPatch(typeof(WorldLoader), nameof(WorldLoader.GetClosestLevelToPosition))]
		private static class DiverClosestLevelPatch
		{
			/// <summary>
			/// While the closest level holds an EndlessDiverLevel that has not been entered, the
			/// previous level in the current branch is reported instead. At index 0, or when the
			/// result is missing from the tracker, the result stays unchanged.
			/// </summary>
			private static void Postfix(ref LevelInfo __result)
			{
				M_Level level = __result != null ? __result.GetLevel() : null;
				EndlessDiverLevel entrance = level != null
					? level.GetComponent<EndlessDiverLevel>()
					: null;
				if (entrance == null || entrance.Entered)
					return;

				WorldLoader loader = WorldLoader.instance;
				BranchInfo branch = loader != null
					? loader.GetCurrentBranch()
					: null;
				if (branch == null || branch.levelTracker == null)
					return;
				int index = branch.levelTracker.IndexOf(__result);
				if (index > 0)
					__result = branch.levelTracker[index - 1];
			}
		}

		[HarmonyPatch(typeof(DEN_HadalDiver), nameof(DEN_HadalDiver.ExitDiver))]
		private static class DiverExitPatch
		{
			/// <summary>
			/// Divers carrying EndlessDiverInstance go through BeginCustomDiverExit, and the
			/// original exit is skipped. Every other diver uses the stock exit.
			/// </summary>
			private static bool Prefix(DEN_HadalDiver __instance)
			{
				var instance = __instance != null
					? __instance.GetComponent<EndlessDiverInstance>()
					: null;
				if (instance == null)
					return true;
				BeginCustomDiverExit(__instance, instance);
				return false;
			}
		}

		[HarmonyPatch(typeof(UT_EventController), nameof(UT_EventController.PlayEvent))]
		private static class DiverBoardingEventPatch
		{
			/// <summary>
			/// Only the "noboard" and "removepulltrigger" events are blocked, and only on a diver
			/// that has an EndlessDiverInstance.
			/// </summary>
			private static bool Prefix(UT_EventController __instance, string eventName)
			{
				if (eventName != "noboard" && eventName != "removepulltrigger")
					return true;
				var diver = __instance != null
					? __instance.GetComponent<DEN_HadalDiver>()
					: null;
				return diver == null
					|| diver.GetComponent<EndlessDiverInstance>() == null;
			}
		}

		[HarmonyPatch(typeof(DEN_HadalDiver), nameof(DEN_HadalDiver.DestroyDiver))]
		private static class DiverBoardingTimeoutPatch
		{
			/// <summary>
			/// Prevents DestroyDiver from running on endless diver instances; all other divers are
			/// destroyed normally.
			/// </summary>
			private static bool Prefix(DEN_HadalDiver __instance)
			{
				return __instance == null
					|| __instance.GetComponent<EndlessDiverInstance>() == null;
			}
		}

		[HarmonyPatch(typeof(UT_PlayerForceMover), nameof(UT_PlayerForceMover.SetActive))]
		private static class DiverPullExitPatch
		{
			/// <summary>
			/// Fires only when the force mover on a diver controller is switched on. The completion
			/// coroutine starts only when the current diver is an endless instance that is not
			/// already exiting. It is hosted on WorldLoader.instance, so the loader must exist.
			/// </summary>
			private static void Postfix(UT_PlayerForceMover __instance, bool b)
			{
				if (!b || __instance == null
					|| __instance.GetComponent<UT_HadalDiverController>() == null)
					return;
				DEN_HadalDiver diver = DEN_HadalDiver.instance;
				var instance = diver != null
					? diver.GetComponent<EndlessDiverInstance>()
					: null;
				if (instance != null && !instance.Exiting
					&& WorldLoader.instance != null)
				{
					WorldLoader.instance.StartCoroutine(
						CompleteDiverExitAfterPull(diver, instance));
				}
			}
		}

		[HarmonyPatch(typeof(UT_HadalDiverController), nameof(UT_HadalDiverController.ExitDiver))]
		private static class DiverControllerExitPatch
		{
			/// <summary>
			/// Takes no instance parameter, so the diver comes from the static
			/// DEN_HadalDiver.instance. Endless instances use the custom exit in place of the
			/// controller's own.
			/// </summary>
			private static bool Prefix()
			{
				DEN_HadalDiver diver = DEN_HadalDiver.instance;
				var instance = diver != null
					? diver.GetComponent<EndlessDiverInstance>()
					: null;
				if (instance == null)
					return true;
				BeginCustomDiverExit(diver, instance);
				return false;
			}
		}

        public static class CustomUIManager
		{
			public static GameObject? CustomToggleButton = null;
			public static GameObject? CustomMenuPanel = null;

			/// <summary>
			/// Rebuilds the layout and updates canvases at rect and at each ancestor, stopping at
			/// the first parent that is not a RectTransform.
			/// </summary>
			private static void RebuildLayouts(RectTransform? rect)
			{
				while (rect != null)
				{
					LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
					Canvas.ForceUpdateCanvases();
					rect = rect.parent as RectTransform;
				}
			}

			public class UISettingsCacheSync : MonoBehaviour
			{
				/// <summary>
				/// When the settings UI is disabled, the manager's four private dictionaries are
				/// copied into the static caches. Nothing is copied while no manager instance
				/// exists.
				/// </summary>
				private void OnDisable()
				{
					UISettingsManager manager = UISettingsManager.instance;
					if (manager == null)
						return;
					Cache("boolSettings", SettingToggles, manager);
					Cache("intSettings", SettingCounts, manager);
					Cache("floatSettings", SettingFloats, manager);
					Cache("stringSettings", SettingStrings, manager);
				}

				/// <summary>
				/// If the field is missing or holds a different dictionary type, destination keeps
				/// its old contents. Otherwise it is cleared and refilled, so keys dropped from the
				/// manager also disappear here. Entries are copied, so later edits in the manager
				/// show up only after the next disable.
				/// </summary>
				private static void Cache<T>(string fieldName,
					Dictionary<string, T> destination, UISettingsManager manager)
				{
					FieldInfo field = typeof(UISettingsManager).GetField(fieldName,
						BindingFlags.NonPublic | BindingFlags.Instance);
					if (field?.GetValue(manager) is Dictionary<string, T> values)
					{
						destination.Clear();
						foreach (var entry in values)
							destination[entry.Key] = entry.Value;
					}
				}
			}

			/// <summary>
			/// Filled by UISettingsCacheSync and read through the getters below.
			/// </summary>
			public static Dictionary<string, bool> SettingToggles = new Dictionary<string, bool>();
			public static Dictionary<string, int> SettingCounts = new Dictionary<string, int>();
			public static Dictionary<string, float> SettingFloats = new Dictionary<string, float>();
			public static Dictionary<string, string> SettingStrings = new Dictionary<string, string>();
            /// <summary>
            /// Each buff setting with a value not approximately zero becomes a perk named
            /// endless_{settingId} whose buff carries that value. Example: setting "x" at 0.5 adds
            /// perk "endless_x" with buff "endless_x_buff" = 0.5. The two toggles each add a fixed
            /// perk with buff value 1. Nothing is applied without a player.
            /// </summary>
            public static void ApplyConfiguredBuffs()
            {
                ENT_Player player = ENT_Player.GetPlayer();
                if (player == null) return;
                foreach (var (settingId, title, buffName) in EndlessSettings.buffSettings)
                {
                    float value = GetFloatState(settingId);
                    if (Mathf.Approximately(value, 0f))
                    {
                        continue;
                    }
                    Perk perk = new PerkBuilder($"endless_{settingId}", title).WithBuff($"endless_{settingId}_buff", buffName, value, -1).Build();
                    player.AddPerk(perk, 1, true);
                }
                if (GetToggleState("buff_inf_charge"))
                {
                    player.AddPerk(new PerkBuilder("endless_infcharge", "Infinite Charge").WithBuff("endless_infcharge_buff", "infiniteCharge", 1f).Build(), 1, true);
                }
                if (GetToggleState("buff_hang_grounded"))
                {
                    player.AddPerk(new PerkBuilder("endless_grounded", "Grounded While Hanging").WithBuff("endless_grounded_buff", "hangingGrounded", 1f).Build(), 1, true);
                }
            }
            /// <summary>
            /// Missing keys fall back to an empty string, false, def and 0 respectively. A buff
            /// that was never set therefore reads as 0 and is skipped.
            /// </summary>
            public static string GetStringState(string id) => SettingStrings.TryGetValue(id, out var val) ? val : string.Empty;
            public static bool GetToggleState(string id) => SettingToggles.TryGetValue(id, out var val) ? val : false;
            public static int GetCountState(string id, int def = 0) => SettingCounts.TryGetValue(id, out var val) ? val : def;
            public static float GetFloatState(string id) => SettingFloats.TryGetValue(id, out var val) ? val : 0f;
        }
        #region WIN

        [HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.Win))]
        public static class WinPatch
        {
            /// <summary>
            /// When winning is disabled, the player is sent to the next endless level with empty
            /// arguments and objectives are cleared; returning false skips the original Win.
            /// </summary>
            public static bool Prefix()
            {
                if (!CanWin)
                {
                    // Go to next endless level
                    string[] args = [];
                    TeleportPlayerToNextLevel(args);

                    // Clear objecives
                    UI_ObjectiveViewer.ClearAllObjectives();
                    return false;
                }
                return true;
            }
        }

        #endregion

        #region RegionDefinitions
        private static readonly Dictionary<string, RegionDefinition>
            RegionDefinitions = new();

        /// <summary>
        /// Keyed by an ordered (From, To) pair, so A→B and B→A are separate entries.
        /// </summary>
        private static readonly Dictionary<(string From, string To), string>
            TransitionDefinitions = new();

        private static readonly List<string> RegionOrder = new();

        private static readonly HashSet<M_Region> CampaignGenerationRegions = new();
        #endregion
        #region Breakroom Entities

        /// <summary>
        /// Each entry pairs a prefab name with the settings for how often it appears and from when
        /// it appears; the vending machines and the monolith lose their spawn chance, so the run's
        /// spawn roll cannot remove them.
        /// </summary>
        private static readonly BreakroomEntityDefinition[] BreakroomEntities =
		{
			new BreakroomEntityDefinition(
				"PerkMachine",
				"Prop_UpgradeConsole_Main_Endless",
				"breakroom_perk_machine_every",
				"breakroom_perk_machine_after"),
			new BreakroomEntityDefinition(
				"ExperimentalMachine",
				"UpgradeConsole",
				"breakroom_experimental_machine_every",
				"breakroom_experimental_machine_after"),
			new BreakroomEntityDefinition(
				"ATM",
				"Prop_ATM",
				"breakroom_atm_every",
				"breakroom_atm_after"),
			new BreakroomEntityDefinition(
				"VendingMachineT2",
				"Prop_VendingMachine_T2",
				"breakroom_vending_t2_every",
				"breakroom_vending_t2_after",
				removeSpawnChance: true),
			new BreakroomEntityDefinition(
				"Recycler",
				"Prop_Recycler",
				"breakroom_recycler_every",
				"breakroom_recycler_after"),
			new BreakroomEntityDefinition(
				"CryoRefueler",
				"CryoRefueler_Endless",
				"breakroom_cryo_refueler_every",
				"breakroom_cryo_refueler_after"),
			new BreakroomEntityDefinition(
				"VendingMachine",
				"Prop_VendingMachine.01",
				"breakroom_vending_every",
				"breakroom_vending_after",
				removeSpawnChance: true),
			new BreakroomEntityDefinition(
				"RhoMonolith",
				"Rho_Monolith",
				"breakroom_rho_monolith_every",
				"breakroom_rho_monolith_after",
				removeSpawnChance: true),
			new BreakroomEntityDefinition(
				"ManholeHatch",
				"ManholeHatch",
				"breakroom_manhole_hatch_every",
				"breakroom_manhole_hatch_after")
		};

		/// <summary>
		/// Reflection handle to M_Level's non-public currentBoundsLocal field, resolved once
		/// through AccessTools.
		/// </summary>
		private static readonly FieldInfo cachedLevelBounds =
			HarmonyLib.AccessTools.Field(typeof(M_Level), "currentBoundsLocal");
		/// <summary>
		/// A set, so a level queued for a summon more than once is held only once.
		/// </summary>
		private static readonly HashSet<M_Level> pendingDiverSummons = new();
		private static readonly HashSet<M_Region> firstLoopOnlyDiverRegions = new();
		public static bool PendingPierOutro = false;
		private static readonly
			Dictionary<string, float> generatedSubregionLengthCache = new();
		private static int registeredRegionScene = -1;
		/// <summary>
		/// Region names are matched ignoring case.
		/// </summary>
		private static readonly
			Dictionary<string, M_Region> registeredCustomRegions =
			new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Filled by RegisterRuntimeObject, which skips null instances and those registered with
		/// cleanup false.
		/// </summary>
		private static readonly HashSet<GameObject> runtimeObjects = new();
		/// <summary>
		/// Filled by RegisterGeneratedRegion and RegisterGeneratedSubregion, which both ignore
		/// nulls.
		/// </summary>
		private static readonly HashSet<M_Region> generatedRegions = new();
		private static readonly HashSet<M_Subregion> generatedSubregions = new();
		#endregion
	}
}
