/*
 * Finds the level that comes after the current one in the world loader's branch, and moves the
 * player there. A NextLevelTeleport captures the loader, player, branch and source level when it
 * is made. It resumes generation on the source level, then polls each frame until the following
 * level is found, giving up if that context changes or a timeout passes. ExitCustomDiver does the
 * same for a custom diver: it first disables the diver's force movers and effect zones, then
 * leaves its chamber, and on success destroys the diver.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bralarel.WelveRel
{
	public static partial class EndlessConfiguration
	{
		/// <summary>
		/// Each call builds a new request from the current loader and player.
		/// </summary>
		private static M_Level GetNextLevel() => new NextLevelTeleport(WorldLoader.instance, ENT_Player.GetPlayer()).FindFollowingLevel();

		private static IEnumerator LoadAndTeleportToNext() => new NextLevelTeleport(WorldLoader.instance, ENT_Player.GetPlayer()).TeleportWhenNextLevelLoads();

		/// <summary>
		/// One teleport request: the loader, player, branch and current level captured when it was made.
		/// </summary>
		private sealed partial class NextLevelTeleport
		{
			private readonly WorldLoader loader;
			private readonly ENT_Player player;
			private readonly WorldLoader.BranchInfo branch;
			private readonly M_Level source;

			internal NextLevelTeleport(WorldLoader loader, ENT_Player player)
			{
				this.loader = loader;
				this.player = player;
				// Branch and source are fixed here, so later checks can tell if the player has
				// moved on since.
				branch = loader.currentBranch;
				source = branch.currentLevel.GetLevel();
			}

			internal M_Level FindFollowingLevel()
			{
				// Only the first id after the source is matched below.
				List<WorldLoader.BranchInfo.LevelId> nextIds = branch.GetLevelIdsAfterLevel(source);
				if (nextIds.Count == 0)
					return null;

				// The id member is looked up by reflection under either spelling, property first,
				// then field, of any visibility.
				PropertyInfo levelIdProperty = typeof(WorldLoader.LevelInfo).GetProperty("levelID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
					typeof(WorldLoader.LevelInfo).GetProperty("LevelID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo levelIdField = typeof(WorldLoader.LevelInfo).GetField("levelID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
					typeof(WorldLoader.LevelInfo).GetField("LevelID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

				foreach (WorldLoader.LevelInfo level in branch.levelTracker)
				{
					if (level == null)
						continue;

					// If neither member exists, the id read is null.
					object levelId = levelIdProperty != null ? levelIdProperty.GetValue(level) : levelIdField != null ? levelIdField.GetValue(level) : null;
					// The first tracked level whose id equals the next id wins.
					if (Equals(levelId, nextIds[0]))
						return level.GetLevel();
				}

				return null;
			}

			internal IEnumerator TeleportWhenNextLevelLoads()
			{
				try
				{
					CommandConsole.Log("Began loading next levels.");
					source.ContinueGeneration();

					// Real time is used, so a paused game still counts; a request started at 100 s
					// gives up at 160 s.
					float fallbackTime = Time.realtimeSinceStartup + 60f;
					// The loop stops once the loader, the player, the branch or its current level
					// is no longer the one captured, so no teleport is made from a stale context.
					while (loader && loader == WorldLoader.instance &&
						player && player == ENT_Player.GetPlayer() &&
						source && loader.currentBranch == branch &&
						branch.currentLevel != null && branch.currentLevel.GetLevel() == source)
					{
						if (WorldLoader.isLoaded)
						{
							M_Level destination = FindFollowingLevel();
							if (destination)
							{
								TeleportToNext(destination);
								yield break;
							}
						}

						if (Time.realtimeSinceStartup >= fallbackTime)
						{
							Debug.LogWarning("Next-level teleport stopped because no destination finished loading.");
							break;
						}

						yield return null;
					}
				}
				finally
				{
					// Cleared only if it still names this source, so a pending teleport for
					// another level is left in place.
					if (pendingTeleportLevel == source)
						pendingTeleportLevel = null;
				}
			}
		}

		public static IEnumerator ExitCustomDiver(DEN_HadalDiver diver, EndlessDiverInstance marker)
		{
			// The source comes from the level marker's own level if it has one, otherwise from the
			// rig.
			M_Level source = marker.Level != null ? marker.Level.GetComponent<M_Level>() : marker.Rig != null ? marker.Rig.Level : null;
			WorldLoader loaderRef = WorldLoader.instance;
			WorldLoader.BranchInfo branchRef = loaderRef != null ? loaderRef.GetCurrentBranch() : null;
			if (source == null || branchRef == null)
			{
				// Resetting Exiting on failure lets the exit be tried again.
				marker.Exiting = false;
				yield break;
			}

			UT_ChamberLoader chamber = diver.GetComponent<UT_ChamberLoader>();
			// Turning off the force movers and fading the zones stops the diver acting on the
			// player during the exit.
			foreach (DEN_HadalDiver_Segment segment in diver.segments)
			{
				if (segment == null)
					continue;

				foreach (UT_PlayerForceMover forceMover in segment.GetComponentsInChildren<UT_PlayerForceMover>(true))
				{
					if (forceMover.active)
						forceMover.SetActive(false);
				}
				foreach (FX_Zone zone in segment.GetComponentsInChildren<FX_Zone>(true))
					zone.FadeTo(0f);
			}

			if (chamber != null)
				chamber.LeaveChamber();

			source.ContinueGeneration();
			// The wait is 30 s of real time, polled once per frame.
			float fallbackTime = Time.realtimeSinceStartup + 30f;
			M_Level destination = FindFollowingLevel(branchRef, source, "From_Anywhere");
			while (destination == null && Time.realtimeSinceStartup < fallbackTime)
			{
				yield return null;
				destination = FindFollowingLevel(branchRef, source, "From_Anywhere");
			}

			if (destination == null || ENT_Player.playerObject == null)
			{
				Debug.LogWarning("Custom Endless Hadal Diver exit did not generate");
				marker.Exiting = false;
				yield break;
			}
			
			// The destination is activated before its spawn transform is read and the player is
			// moved.
			destination.gameObject.SetActive(true);
			Quaternion rotation = destination.GetSpawnPositionTransform().rotation;
			ENT_Player.playerObject.Teleport(destination.GetSpawnPosition(), rotation, false);
			// Only the yaw is kept, so the player stands upright.
			ENT_Player.playerObject.SetPlayerRotation(new Vector3(0f, rotation.eulerAngles.y, 0f));
			destination.SetAsCurrentLevel();
			UnityEngine.Object.Destroy(diver.gameObject);
		}
	}
}
