/*
 * Harmony patches that apply endless-mode rules to the game's level, death floor, roach collector
 * and region code, sharing the static state of the partial class. The M_Level.OnEnter prefix does
 * most of the work on each newly entered level: it counts loops, checks win conditions, hands out
 * items, keeps the face denizens at a target count, and switches death floor freezing, level
 * unloading and the cold event. DeathFloorHeightPatch freezes the death floor's height while
 * HaltHeightUpdates is true, queuing requested heights and applying the latest one once the flag
 * turns false. The OnLevelActivate postfix resets the run's counters when giveStartingItems is set
 * and replaces vending machines in checkpoint regions with upgrade consoles. The GetLevels prefix
 * lets each first-loop-only diver region produce levels once until a call with no previous region
 * clears the record.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bralarel.WelveRel
{
	public static partial class EndlessConfiguration
	{
		/// <summary>
		/// Runs before the game's OnEnter, and only when the level, the endless gamemode with at
		/// least one region, the game manager and the player all exist.
		/// </summary>
		[HarmonyPatch(typeof(M_Level), "OnEnter")]
		public static class M_Level_OnEnter_InPlay_Patch
		{
			[HarmonyPrefix]
			public static void Prefix(M_Level __instance)
			{
				if (!(__instance == null) && !(EndlessMode == null) && EndlessMode.regions != null && EndlessMode.regions.Count != 0 && !(CL_GameManager.gMan == null) && !(ENT_Player.GetPlayer() == null))
				{
					// OnEnter can fire more than once for the same level, and the repeat is
					// ignored. lastEnteredLevel is updated before the gamemode check, so it also
					// tracks levels entered outside endless mode.
					if (!(lastEnteredLevel == null) && __instance.GetInstanceID() == lastEnteredLevel.GetInstanceID())
					{
						return;
					}
					lastEnteredLevel = __instance;
					if (CL_GameManager.GetCurrentGamemode() != EndlessMode)
					{
						return;
					}
					
					RemainsPopulationManager.GetOrCreate().SetCurrentLevel(__instance);


					// Diver levels lose the mass instance here; they also match the death floor
					// release block further down, which destroys it again.
					if (__instance.levelName == "To_Diver" || __instance.levelName == "CustomEndless_HadalDiver")
					{
						DestroyMassInstance();
					}

					BalancedMode.OnLevelEnter(__instance);

					// canWin is cleared on every fresh entry, so it stays true only when one of
					// the win checks below fires during this entry.
					if (canWin)
					{
						canWin = false;
					}

					Debug.Log(string.Format("CYCLES:::::::::::::{0}", cycles));

					// Entering a level whose region leads back to regions[0] counts one loop, and
					// checkCycle lets that happen once per loop. Example with regions A, B, C
					// where C leads to A: the first C level raises cycles from 0 to 1, later C
					// levels add nothing, and entering an A level (leading to B) rearms
					// checkCycle.
					if (__instance?.region?.nextRegion == EndlessMode.regions[0])
					{
						Debug.Log("NEXT CYCLE IS NEW CYCLE");
						if (checkCycle)
						{
							WorldLoader.SkyboxManager.UnloadSkyboxes();
							cycles++;
							checkCycle = false;
						}
					}
					else
					{
						checkCycle = true;
					}

					// The height win is checked only when a new level is entered, not every frame.
					if (CustomUIManager.GetToggleState("height_win_enabled") &&
						CustomUIManager.GetFloatState("height_win_amount") <= CL_GameManager.gMan.GetPlayerCorrectedHeight())
					{
						canWin = true;
						CL_GameManager.gMan.Win();
					}

					// The cycle win also requires being in the first region. With
					// cycles_win_amount 2 it fires on the first regions[0] level entered after
					// cycles reaches 2. If both win checks pass, Win is called twice.
					if (CustomUIManager.GetToggleState("cycles_win_enabled") &&
						CustomUIManager.GetCountState("cycles_win_amount") <= cycles &&
						__instance.region == EndlessMode.regions[0])
					{
						canWin = true;
						CL_GameManager.gMan.Win();
					}

					if (lastRegion == null)
					{
						lastRegion = __instance.region;
					}

					string logicalRegion = GetLogicalRegionName(__instance);

					// Each kit is given once per run; gaveFlashlight and gaveGun are reset only by
					// the starting-items block in the OnLevelActivate postfix.
					if (gaveFlashlight == false &&
						(
						__instance.levelName.ContainsInsensitive("Habitation")
						|| __instance.levelName.ContainsInsensitive("Abyss")
						|| __instance.levelName.ContainsInsensitive("Ladder")
						|| logicalRegion == "Body Cavity"
						|| logicalRegion == "Duct")
						&& !__instance.levelName.ContainsInsensitive("interlude"))
					{
						gaveFlashlight = true;
						GiveItem("Item_Flashlight");
						GiveItem("Item_Flaregun");
						GiveItem("Item_Flaregun_Ammo", 3);
					}
					if (__instance.levelName.ContainsInsensitive("Nest") && gaveGun == false)
					{
						gaveGun = true;
						GiveItem("Item_Handgun");
						GiveItem("Item_10mm_Ammo", 3);
					}

					// If the face template is not cached, the method returns here and skips every
					// later step, including death floor, unloading and cold handling.
					DEN_Face face = GetCachedObject<DEN_Face>("Denizen_Face");

					if (face == null)
						return;

					var faces = GetFaceCountForLevel(__instance);
					// Negative counts clamp to zero, which removes every tracked face.
					faces = Mathf.Max(0, faces);
					// Dropping destroyed entries first keeps them from counting toward the target.
					// Example: three live faces and a target of 1 removes and destroys the last
					// two in the list.
					spawnedFaces.RemoveAll(fc => fc == null);
					while (spawnedFaces.Count > faces)
					{
						int idx = spawnedFaces.Count - 1;
						var fc = spawnedFaces[idx];
						spawnedFaces.RemoveAt(idx);
						DEN_Face.RemoveFaceInstance(fc);
						if (fc != null) UnityEngine.Object.Destroy(fc.gameObject);
					}

					while (spawnedFaces.Count < faces)
					{
						// New faces are placed 20 units below the player's current position.
						Vector3 pos = ENT_Player.GetPlayer().transform.position +
									  new Vector3(0, -20, 0);

						var fc = UnityEngine.Object.Instantiate(face, pos, Quaternion.identity);
						spawnedFaces.Add(fc);
						DEN_Face.AddFaceInstance(fc);
					}

					// Release the DeathFloor height for Abyss, Extraction, Comms, Boost, and Diver levels
					// ONLY when player is actually in those areas
					if (__instance.levelName.ContainsInsensitive("Abyss") ||
						__instance.levelName.ContainsInsensitive("Extraction") ||
						__instance.levelName.ContainsInsensitive("Comms") ||
						__instance.levelName.ContainsInsensitive("Boost") ||
						__instance.levelName == "To_Diver" ||
						__instance.levelName == "CustomEndless_HadalDiver"
						|| logicalRegion == "Body Cavity")
					{
						// Turning the flag off here applies any queued height through the property
						// setter; the block further down then sets the final value for this entry.
						DeathFloorHeightPatch.HaltHeightUpdates = false;
						// Only destroy mass instance, don't disable DeathFloor object
						// This allows DeathFloor to re-enable when leaving these levels
						DestroyMassInstance();
					}
					else
					{
						// Ensure DeathFloor is active when in normal areas
						if (DEN_DeathFloor.instance != null)
							DEN_DeathFloor.instance.SetActive(true);
					}

					// BEGONE_FOUL_SPIRIT is a one-shot request that is consumed here.
					if (BEGONE_FOUL_SPIRIT)
					{
						DestroyMassInstance();
						BEGONE_FOUL_SPIRIT = false;
					}

					// Entryway levels and that interlude are skipped by teleporting onward at
					// once, unless the level belongs to campaign generation.
					if ((__instance.levelName.ContainsInsensitive("Entryway") ||
						__instance.levelName.ContainsInsensitive("Campaign_Interlude_Sink_To_Pipeworks_01"))
						&& !IsCampaignGenerationLevel(__instance))
					{
						string[] args = { "" };
						TeleportPlayerToNextLevel(args);
					}

					// The interlude exclusion binds only to the name checks, so a level in an
					// abyss-mode region halts the death floor even when its name contains
					// "interlude".
					if (BalancedMode.IsAbyssMode(GetLogicalRegionName(__instance))
						|| (__instance.levelName.ContainsInsensitive("To_") ||
						__instance.levelName.ContainsInsensitive("Universal") ||
						__instance.levelName.ContainsInsensitive("To_Comms Array") ||
						__instance.levelName.ContainsInsensitive("From"))
						&& !__instance.levelName.ContainsInsensitive("interlude"))
					{
						DeathFloorHeightPatch.HaltHeightUpdates = true;
					}
					else
					{
						DeathFloorHeightPatch.HaltHeightUpdates = false;
					}

					Debug.Log(__instance.name);

					if (__instance.levelName.ContainsInsensitive("Habitation_Shaft_Intro"))
					{
						Debug.Log("HIII");
					}
					// With fun_consumah on, earlier levels are unloaded except in ducts, the death
					// floor visual is hidden, and a hunter spawns when the roll in [0.01, 1]
					// exceeds 0.9, about one entry in ten.
					if (CustomUIManager.GetToggleState("fun_consumah"))
					{
						if (__instance.IsDuct() == false)
						{
							UnloadPreviousLevels(__instance);
						}
						if (DEN_DeathFloor.instance != null)
							DEN_DeathFloor.instance.SetVisualActive(false);
						if (UnityEngine.Random.Range(0.01f, 1f) > 0.9f)
							SpawnEntity("Denizen_Hunter_BindingVariant", __instance);
					}
					bool shouldEnableCold = __instance.levelName.ContainsInsensitive("chimney")
						|| CustomUIManager.GetToggleState("fun_always_snowing");

					// The fallback search includes inactive objects, so a disabled cold event is
					// still found and can be turned back on.
					var coldInstance = GetInstanceInternal();
					if (coldInstance == null)
					{
						coldInstance = UnityEngine.Object.FindObjectOfType<Event_Cold>(true);
					}

					// cutOff links two entries: a "To_" level sets it, and the next entered level
					// that is not a transition (no To_, From_ or Universal in its object name) and
					// not a campaign generation level consumes it by unloading earlier levels.
					if (cutOff && !IsCampaignGenerationLevel(__instance) && !__instance.name.ContainsInsensitive("To_") && !__instance.name.ContainsInsensitive("From_") && !__instance.name.ContainsInsensitive("Universal"))
					{
						cutOff = false;
						UnloadPreviousLevels(__instance);
					}
					if (__instance.name.ContainsInsensitive("From_Anywhere"))
					{
						WorldLoader.instance.UnloadPreviousLevels(0);
					}
					if (__instance.name.ContainsInsensitive("To_"))
					{
						cutOff = true;
					}
					// Enabling reactivates the object before setting the status. Disabling always
					// clears the status, but disables the object and removes the cold debuff only
					// if the object was active.
					if (shouldEnableCold)
					{
						if (coldInstance == null)
						{
							coldInstance = GetOrSpawnEventCold();
						}

						if (coldInstance != null)
						{
							if (!coldInstance.gameObject.activeSelf)
							{
								coldInstance.gameObject.SetActive(true);
							}

							Event_Cold.SetEventStatus(true);
						}
					}
					else
					{
						Event_Cold.SetEventStatus(false);
						if (coldInstance != null && coldInstance.gameObject.activeSelf)
						{
							DisableEventCold(coldInstance);
							RemoveColdDebuff();
						}
					}
				}
			}
			/// <summary>
			/// Walks the subtree depth first, visiting each child's descendants before testing the
			/// child itself. Every object at any depth whose name contains "Props" is destroyed,
			/// and descendants of a match are still visited.
			/// </summary>
			internal static void DestroyPropsRecursively(Transform parent)
			{
				for (int i = parent.childCount - 1; i >= 0; i--)
				{
					Transform child = parent.GetChild(i);
					DestroyPropsRecursively(child); // recurse first so children get deleted before we delete this

					if (child.name.ContainsInsensitive("Props"))
					{
						Debug.Log(child.name);
						UnityEngine.Object.Destroy(child.gameObject);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes the endless region list before the world loader initializes, only when the
		/// endless gamemode is active.
		/// </summary>
		[HarmonyPatch(typeof(WorldLoader), "Initialize")]
		public static class WorldLoaderInitializePatch
		{
			[HarmonyPrefix]
			public static void Prefix()
			{
				if (EndlessMode != null && CL_GameManager.GetCurrentGamemode() == EndlessMode)
				{
					UpdateRegions();
				}
			}
		}


		[HarmonyPatch(typeof(DEN_DeathFloor), "Start")]
		private class DeathFloor_Start
		{
			/// <summary>
			/// The -50 height goes through SetHeightFloatPrefix, so while haltHeightUpdates is true
			/// (its initial value) it is queued instead of applied. Speed and speed multiplier are
			/// scaled from their current values, so a factor of 1 leaves them unchanged;
			/// acceleration multiplier and rubberband settings are replaced outright.
			/// </summary>
			private static void Postfix(DEN_DeathFloor __instance)
			{
				if (CL_GameManager.GetCurrentGamemode() != EndlessMode)
					return;

				// Apply Death Wave configuration
				__instance.SetHeight(-50f);
				ApplyConfiguredBuffs();
				__instance.SetSpeedMultiplier(__instance.GetCurrentSpeedMult() * CustomUIManager.GetFloatState("mass_speed_mult"));
				__instance.SetSpeed(__instance.GetCurrentSpeed() * CustomUIManager.GetFloatState("mass_start_speed"));
				__instance.SetSpeedIncreaseMultiplier(CustomUIManager.GetFloatState("mass_accel_mult"));
				__instance.rubberbandMult = CustomUIManager.GetFloatState("mass_rubberband_mult");
				__instance.SetRubberbandActive(CustomUIManager.GetToggleState("mass_rubberband_enabled"));
			}
		}

		[HarmonyPatch(typeof(CH_RoachCollector), "Start")]
		public static class CH_RoachCollector_Start_Patch
		{
			[HarmonyPrefix]
			public static void Prefix(
				CH_RoachCollector __instance,
				ref int ___currentRoaches,
				ref int ___bankTarget)
			{
				// The collector starts from the game manager's roach total instead of its own
				// count.
				___currentRoaches = CL_GameManager.GetRoaches();
				// The bank target grows by 5 per completed loop. Example: a target of 50 with
				// cycles at 2 becomes 60. The addition is made to whatever the field holds when
				// Start runs.
				___bankTarget = ___bankTarget + (cycles * 5);

				collector = __instance;
			}
		}

		/// <summary>
		/// After roaches are added, if the total reads exactly 999 and a collector was recorded at
		/// Start, the collector's private currentRoaches is reduced through reflection by the
		/// amount just added.
		/// </summary>
		[HarmonyPatch(typeof(CL_GameManager), nameof(CL_GameManager.AddRoaches))]
		static class AddRoachesPatch
		{
			[HarmonyPostfix]
			public static void Postfix(int i)
			{
				if (CL_GameManager.GetRoaches() == 999 && collector != null)
				{
					FieldInfo currentRoachesField = typeof(CH_RoachCollector)
						.GetField(
						"currentRoaches",
						BindingFlags.NonPublic | BindingFlags.Instance);

					int currentRoaches = (int)currentRoachesField.GetValue(collector);

					currentRoachesField.SetValue(
						collector,
						currentRoaches - i);
				}
			}
		}

		/// <summary>
		/// While halted, Update and LateUpdate record the floor's y before the original runs and
		/// restore it afterward, so neither method can move it vertically. SetHeight calls are
		/// queued rather than applied, and the latest queued value is applied when
		/// HaltHeightUpdates turns false.
		/// </summary>
		[HarmonyPatch(typeof(DEN_DeathFloor))]
		public static class DeathFloorHeightPatch
		{
			/// <summary>
			/// Holds only the most recent requested height; null means nothing is queued.
			/// </summary>
			private static float? pendingTargetHeight;
			/// <summary>
			/// Writing this public field directly skips the setter, so a queued height is not
			/// applied on that change.
			/// </summary>
			public static bool haltHeightUpdates = true;
			public static bool HaltHeightUpdates
			{
				get
				{
					return haltHeightUpdates;
				}
				set
				{
					// Only a real change of value does anything, so setting false while already
					// false does not apply the queue.
					if (haltHeightUpdates == value) return;
					haltHeightUpdates = value;
					// When re-enabling updates, apply any queued target height.
					if (!haltHeightUpdates) ApplyPendingTargetHeight();
				}
			}

			[HarmonyPatch("Update")]
			[HarmonyPrefix]
			private static void UpdatePrefix(DEN_DeathFloor __instance, out float __state)
			{
				__state = __instance.transform.position.y;
			}

			[HarmonyPatch("Update")]
			[HarmonyPostfix]
			private static void UpdatePostfix(DEN_DeathFloor __instance, float __state)
			{
				if (!haltHeightUpdates)
					return;

				var pos = __instance.transform.position;
				pos.y = __state;
				__instance.transform.position = pos;

				// The corruption effect height is held at the frozen y as well.
				if (__instance.setCorruptionHeight && FXManager.fxMan != null)
				{
					FXManager.fxMan.corruptionHeight = __state;
				}
			}

			[HarmonyPatch("LateUpdate")]
			[HarmonyPrefix]
			private static void LateUpdatePrefix(DEN_DeathFloor __instance, out float __state)
			{
				__state = __instance.transform.position.y;
			}

			[HarmonyPatch("LateUpdate")]
			[HarmonyPostfix]
			private static void LateUpdatePostfix(DEN_DeathFloor __instance, float __state)
			{
				if (!haltHeightUpdates)
					return;

				var pos = __instance.transform.position;
				pos.y = __state;
				__instance.transform.position = pos;
			}
			[HarmonyPatch("SetHeight", new Type[] { typeof(float) })]
			[HarmonyPrefix]
			private static bool SetHeightFloatPrefix(float h)
			{
				if (!haltHeightUpdates)
					return true;

				// Queue the target height and block immediate application.
				pendingTargetHeight = h;
				return false;
			}

			[HarmonyPatch("SetHeight", new Type[] { typeof(string[]) })]
			[HarmonyPrefix]
			private static bool SetHeightArgsPrefix(string[] args)
			{
				if (!haltHeightUpdates)
					return true;

				if (ENT_Player.playerObject != null)
				{
					float value = -10f;
					if (args != null && args.Length > 0)
					{
						if (!float.TryParse(args[0], out value) || float.IsNaN(value) || float.IsInfinity(value)) return false;
					}
					pendingTargetHeight = ENT_Player.playerObject.transform.position.y + value;
				}

				// Queue and block immediate application.
				return false;
			}

			[HarmonyPatch("SetHeightRelativeToTransform")]
			[HarmonyPrefix]
			private static bool SetHeightRelativeToTransformPrefix(float h, Transform t)
			{
				if (!haltHeightUpdates)
					return true;

				if (t != null)
					pendingTargetHeight = t.position.y + h;

				return false;
			}


			/// <summary>
			/// Applies to the static DEN_DeathFloor.instance. Without an instance the queued value
			/// is kept for a later release.
			/// </summary>
			private static void ApplyPendingTargetHeight()
			{
				if (!pendingTargetHeight.HasValue || DEN_DeathFloor.instance == null)
					return;

				var pos = DEN_DeathFloor.instance.transform.position;
				pos.y = pendingTargetHeight.Value;
				DEN_DeathFloor.instance.transform.position = pos;
				pendingTargetHeight = null;

				if (DEN_DeathFloor.instance.setCorruptionHeight && FXManager.fxMan != null)
				{
					FXManager.fxMan.corruptionHeight = pos.y;
				}
			}
		}
		/// <summary>
		/// A postfix on the same OnEnter as the prefix above. It runs regardless of gamemode and
		/// keeps its own repeat tracking in lastEnteredLevelForCourse.
		/// </summary>
		[HarmonyPatch(typeof(M_Level), "OnEnter")]
		public static class M_Level_OnLevelEnter_Patch
		{
			[HarmonyPostfix]
			public static void Postfix(M_Level __instance)
			{
				if (__instance == null)
					return;

				// The fade vignette, cutscene mode and speed multiplier are reset on every entry,
				// including repeats of the same level.
				if (CL_UIManager.instance != null)
					CL_UIManager.instance.SetVignette("fade", 0f);

				ENT_Player player = ENT_Player.GetPlayer();
				if (player != null)
				{
					player.SetCutsceneMode(false);
					player.SetSpeedMult(1f);
				}

				if (!(lastEnteredLevelForCourse == null) && __instance.GetInstanceID() == lastEnteredLevelForCourse.GetInstanceID())
				{
					return;
				}
				lastEnteredLevelForCourse = __instance;


			
				// Levels with "Prototype" in their object name are generated procedurally and get
				// a wishbone.
				if (__instance.name.ContainsInsensitive("Prototype"))
				{
					Debug.Log(__instance.name);

					ProcGen.Generate(__instance);

					// Spawn Wishbone at the level's origin, parented under the level
					// object rather than world root so region teardown removes it.
					var wishbone = WishboneStuff.SpawnWishbone(__instance.transform.position);
					if (wishbone != null)
					{
						wishbone.transform.SetParent(__instance.transform);
					}
				}
			}
		}

		[HarmonyPatch(typeof(M_Level), "OnLevelActivate")]
		public static class M_Level_OnLevelActivate_Items_Patch
		{
			[HarmonyPostfix]
			public static void Postfix(M_Level __instance)
			{
				if (__instance == null)
					return;

				// Only the last five activated level IDs are remembered. Example: a level
				// reactivated after five other levels has dropped out of the list and is processed
				// again.
				int id = __instance.GetInstanceID();

				if (recentActivatedLevelIds.Contains(id))
					return;

				recentActivatedLevelIds.Add(id);

				// keep history small
				if (recentActivatedLevelIds.Count > 5)
				{
					recentActivatedLevelIds.RemoveAt(0);
				}

				ConfigureUniversalBreakroom(__instance);
				RemoveComputersFromAbyssBreakroom(__instance);
				RemoveUpgradeConsoleComputerIds(__instance.gameObject);

				// When giveStartingItems is set, the loop counter and item flags are reset for a
				// new run before the starting items and perks are given, and the flag is cleared
				// so this happens once.
				if (giveStartingItems)
				{
					checkCycle = true;
					cycles = 0;
					gaveFlashlight = false;
					gaveGun = false;
					GiveStartingItems();
					GiveStartingPerks();
					giveStartingItems = false;
				}

				if (__instance.region != null && __instance.region.regionName != null
					&& __instance.region.regionName.ContainsInsensitive("Checkpoint"))
				{
					ReplaceUpgradeConsoles(__instance.gameObject);
				}

			}
			/// <summary>
			/// Clears computerID on every computer interface under objects named with
			/// UpgradeConsole or Prop_Upgrade, inactive ones included. Nested matches are visited
			/// more than once, which only repeats the same assignment.
			/// </summary>
			private static void RemoveUpgradeConsoleComputerIds(GameObject root)
			{
				if (root == null) return;

				foreach (var transform in root.GetComponentsInChildren<Transform>(true))
				{
					if (!transform.name.ContainsInsensitive("UpgradeConsole") && !transform.name.ContainsInsensitive("Prop_Upgrade"))
						continue;

					foreach (var computer in transform.GetComponentsInChildren<OS_Computer_Interface>(true))
						computer.computerID = string.Empty;
				}
			}

			public static void ReplaceUpgradeConsoles(GameObject root)
			{
				if (root == null)
					return;

				// The replacement prefab is taken from a level that must already be cached. If no
				// machine, source level or prefab is found, the branch stops; the experimental
				// branch below runs on its own.
				if (CustomUIManager.GetToggleState("checkpoint_save"))
					ReplaceSaveMachines();
				// A local function, so its early returns leave only this branch.
				void ReplaceSaveMachines()
				{
					// Find all GameObjects containing the substring in their name
					List<GameObject> checkpointMachines = new List<GameObject>();
					FindTargetsRecursively(root.transform, checkpointMachines, "Prop_VendingMachine.01");
					Debug.Log(checkpointMachines);
					if (checkpointMachines.Count == 0) return;

					M_Level sourceLevel = GetCachedObject<M_Level>("Campaign_Interlude_Habitation_To_Abyss_01");
					GameObject sourceRoot = sourceLevel != null ? sourceLevel.gameObject : null;
					Debug.Log(sourceRoot);
					if (sourceRoot == null) return;
					GameObject prefab = FindChildByName(sourceRoot.transform, "Prop_UpgradeConsole_ScreenAndDisk Variant");
					Debug.Log(prefab);
					if (prefab == null) return;

					foreach (var target in checkpointMachines)
					{
						Transform t = target.transform;
						Transform parent = t.parent;

						// Instantiating under the original's parent puts the copied localPosition
						// in the same space. Rotation is copied in world space, then turned -90
						// degrees about the local X axis.
						GameObject replacement = GameObject.Instantiate(prefab, parent);

						Vector3 position = t.localPosition;
						Quaternion rotation = t.rotation;
						Vector3 scale = t.localScale;
						int siblingIndex = t.GetSiblingIndex();

						rotation.y = t.rotation.y;
						replacement.name = prefab.name;

						replacement.transform.localPosition = position;
						replacement.transform.rotation = rotation;
						replacement.transform.Rotate(new Vector3(1, 0, 0), -90);
						replacement.transform.localScale = scale;
						replacement.transform.SetSiblingIndex(siblingIndex);

						// Destroy the original
						UnityEngine.Object.Destroy(target);
					}
				}
				// This branch copies world position instead of local, activates the copy
				// explicitly, and clears the ID only on the first computer interface found in it.
				// Its early returns end the whole method, which has nothing after this branch.
				if (CustomUIManager.GetToggleState("checkpoint_experimental"))
				{
					// Find all GameObjects containing the substring in their name
					List<GameObject> checkpointMachines = new List<GameObject>();
					FindTargetsRecursively(root.transform, checkpointMachines, "Prop_VendingMachine_T2");
					Debug.Log(checkpointMachines);
					if (checkpointMachines.Count == 0) return;

					M_Level sourceLevel = GetCachedObject<M_Level>("M1_Silos_SafeArea_01");
					GameObject sourceRoot = sourceLevel != null ? sourceLevel.gameObject : null;
					Debug.Log(sourceRoot);
					if (sourceRoot == null) return;
					GameObject prefab = FindChildByName(sourceRoot.transform, "UpgradeConsole");
					Debug.Log(prefab);
					if (prefab == null) return;

					foreach (var target in checkpointMachines)
					{
						Transform t = target.transform;
						Transform parent = t.parent;

						GameObject replacement = GameObject.Instantiate(prefab, parent);

						Vector3 position = t.position;
						Quaternion rotation = t.rotation;
						Vector3 scale = t.localScale;
						int siblingIndex = t.GetSiblingIndex();

						rotation.y = t.rotation.y;
						replacement.name = prefab.name;

						replacement.transform.position = position;
						replacement.transform.rotation = rotation;
						replacement.transform.Rotate(new Vector3(1, 0, 0), -90);
						replacement.transform.localScale = scale;
						replacement.transform.SetSiblingIndex(siblingIndex);
						replacement.SetActive(true);
						OS_Computer_Interface computerInterface = replacement.GetComponentInChildren<OS_Computer_Interface>();
						if (computerInterface != null)
							computerInterface.computerID = "";

						// Destroy the original
						UnityEngine.Object.Destroy(target);
					}
				}

			}

			/// <summary>
			/// Collects, depth first, every descendant whose name contains searchName with a
			/// case-sensitive match. The search continues below matches, so nested matches are
			/// collected too.
			/// </summary>
			public static void FindTargetsRecursively(
			Transform current,
			List<GameObject> targets,
			string searchName = "Prop_UpgradeConsole_Main_Endless")
			{

				foreach (Transform child in current)
				{
					if (child.name.Contains(searchName))
					{
						targets.Add(child.gameObject);
					}

					FindTargetsRecursively(child, targets, searchName);
				}
			}

			/// <summary>
			/// The search tries exact names through the whole subtree before trying substring
			/// matches. The child calls made in the first loop are strict and skip their own loose
			/// pass, so no substring match is returned before every exact name is tried.
			/// </summary>
			public static GameObject FindChildByName(Transform parent, string searchName, bool strict = true, bool loose = true)
			{
				if (strict)
				{
					if (parent.name == searchName)
					{
						return parent.gameObject;
					}
				}
				else if (parent.name.ContainsInsensitive(searchName))
				{
					return parent.gameObject;
				}
				// Example: with a child "UpgradeConsole_Old" near the top and an exact
				// "UpgradeConsole" deeper down, a search for "UpgradeConsole" returns the deeper
				// exact match.
				foreach (Transform child in parent)
				{
					GameObject result = FindChildByName(child, searchName, true, false);
					if (result != null)
					{
						return result;
					}
				}
				if (!loose) return null;

				// Priority 2: Loose check - if this object name CONTAINS the search string
				foreach (Transform child in parent)
				{
					GameObject result = FindChildByName(child, searchName, false);
					if (result != null)
					{
						return result;
					}
				}

				return null;
			}
		}

		[HarmonyPatch(typeof(M_Region), "GetLevels")]
		static class FirstLoopDiverEntrancePatch
		{

			// Track regions already generated this loop
			static readonly HashSet<M_Region> generated = new HashSet<M_Region>();
			/// <summary>
			/// A call with no previous region starts a new loop: the record is cleared, and this
			/// region is marked if it is first-loop-only. After that, each first-loop-only diver
			/// region generates on its first request, and later requests get an empty level list
			/// with the original skipped, until the record is cleared again.
			/// </summary>
			static bool Prefix(M_Region __instance, M_Region lastRegion, ref List<M_Level.LevelAssetHolder> __result)
			{
				// Reset when a new loop begins
				if (lastRegion == null)
				{
					generated.Clear();
					if (firstLoopOnlyDiverRegions.Contains(__instance))
						generated.Add(__instance);

					return true;
				}

				// Only affect first-loop-only diver regions
				if (lastRegion == null || !firstLoopOnlyDiverRegions.Contains(__instance))
					return true;

				// Already generated this region? Block
				if (!generated.Add(__instance))
				{
					__result = new List<M_Level.LevelAssetHolder>();
					return false;
				}

				// First time: allow
				return true;
			}
		}

		/// <summary>
		/// Pairs a region asset name with a breakroom asset name.
		/// </summary>
		private class RegionDefinition
		{
			public string RegionAsset;
			public string BreakroomAsset;
		}

		/// <summary>
		/// An immutable record of an entity name, a search name and two configuration keys, plus
		/// two flags that default to false.
		/// </summary>
		private sealed class BreakroomEntityDefinition
		{
			public readonly string Name;
			public readonly string SearchName;
			public readonly string EveryKey;
			public readonly string AfterKey;
			public readonly bool RemoveSpawnChance;
			public readonly bool UsesForwardVector;

			public BreakroomEntityDefinition(string name, string searchName, string everyKey, string afterKey, bool removeSpawnChance = false, bool usesForwardVector = false)
			{
				Name = name;
				SearchName = searchName;
				EveryKey = everyKey;
				AfterKey = afterKey;
				RemoveSpawnChance = removeSpawnChance;
				UsesForwardVector = usesForwardVector;
			}
		}
	}
}
