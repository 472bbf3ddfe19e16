/*
 * Checks how a level's entrance rotation is set when it spawns. A WorldLoader is built whose
 * branch tracker already holds its current branch, and Track registers levels in a branch's level
 * tracker. AssertYaw then reads the spawned level's entrance. Only a level named From_Anywhere
 * turns to follow the previously tracked level; other levels keep their own entrance.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace WelveRel.Tests
{
    public class LevelOrientationTests
    {
        readonly WorldLoader loader;

        public LevelOrientationTests()
        {
            // The value is discarded; the property is read only for what accessing it sets up.
            _ = Host.Plugin;
            loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
            loader.currentBranch = new WorldLoader.BranchInfo();
            // The current branch is the tracker's only entry, so branches inserted later at lower
            // indices end up before it.
            loader.branchTracker.Add(loader.currentBranch);
        }

        static M_Level Track(WorldLoader.BranchInfo branch, float yaw, float exitYaw)
        {
            M_Level level = Placeholders.Level("Room", Quaternion.Euler(0f, yaw, 0f), Quaternion.Euler(0f, exitYaw, 0f));
            branch.levelTracker.Add(new WorldLoader.LevelInfo(level));
            return level;
        }

        /// <summary>
        /// Comparing by angle under 0.01 degrees accepts any equivalent rotation, whatever Euler
        /// form Unity reports; the message shows the actual angles.
        /// </summary>
        static void AssertYaw(float expected, Transform t) =>
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, expected, 0f), t.rotation) < 0.01f, $"rotation {t.eulerAngles}");

        [Fact]
        public void FromAnywhereFacesThePreviousExit()
        {
            Track(loader.currentBranch, 90f, 30f);
            M_Level fromAnywhere = Placeholders.Level("From_Anywhere", Quaternion.Euler(0f, 45f, 0f), Quaternion.identity);

            fromAnywhere.OnSpawn(ScriptableObject.CreateInstance<M_Region>());

            // 45 from its own entrance, plus 90 for the previous level's yaw, plus 30 for that
            // level's exit yaw, gives 165.
            AssertYaw(45f + 90f + 30f, fromAnywhere.GetLevelEntrance());
        }

        [Fact]
        public void WithoutASourceInTheCurrentBranchTheNewestTrackedBranchIsUsed()
        {
            var older = new WorldLoader.BranchInfo();
            var newer = new WorldLoader.BranchInfo();
            Track(older, 10f, 0f);
            Track(newer, 20f, 0f);
            // The tracker now reads older, newer, current. The current branch holds only
            // From_Anywhere itself, so the source is newer: 0 + 20 + 0 = 20.
            loader.branchTracker.Insert(0, older);
            loader.branchTracker.Insert(1, newer);
            M_Level fromAnywhere = Placeholders.Level("From_Anywhere", Quaternion.identity, Quaternion.identity);
            loader.currentBranch.levelTracker.Add(new WorldLoader.LevelInfo(fromAnywhere));

            fromAnywhere.OnSpawn(null);

            AssertYaw(20f, fromAnywhere.GetLevelEntrance());
        }

        [Fact]
        public void OtherLevelsKeepTheirEntrance()
        {
            Track(loader.currentBranch, 90f, 30f);
            M_Level room = Placeholders.Level("From_Silos", Quaternion.Euler(0f, 45f, 0f), Quaternion.identity);

            room.OnSpawn(null);

            // Any other name keeps the 45 given at creation, even though a tracked level turned 90
            // and exited at 30.
            AssertYaw(45f, room.GetLevelEntrance());
        }
    }
}
