/*
 * Tests the creatures of a custom Silos run: Unseen, Cimim and Remains, which are kept near the
 * player, capped by setting counts, and removed when out of range or over count. The constructor
 * unloads content and resets the static EndlessConfiguration and the custom settings dictionaries.
 * It then builds a one-region Silos run and seeds Unity's random generator. Level creates levels
 * at offsets from a far origin and records them for Dispose, which also destroys population
 * managers and creatures, clears the settings and steps the engine once more. Tests set counts in
 * the settings dictionaries, enter a level and run the engine before asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bralarel.WelveRel;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

namespace WelveRel.Tests
{
    public class CreaturesTests : IDisposable
    {
        /// <summary>
        /// All levels and the player are placed relative to this point.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(500f, 0f, 0f);
        readonly List<M_Level> levels = new List<M_Level>();
        readonly M_Region silos;
        readonly ENT_Player player;

        /// <summary>The game starts up and builds a custom run of the Silos; the player stands at the origin of the creatures' levels.</summary>
        public CreaturesTests()
        {
            _ = Host.Plugin;
            Host.UnloadContent();
            // The private static added flag is reset to false together with the rest of the static
            // state, so no earlier test's run carries over.
            typeof(EndlessConfiguration).GetField("added", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            EndlessConfiguration.EndlessMode = null;
            EndlessConfiguration.cutOff = false;
            Settings.SettingStrings.Clear();
            Settings.SettingCounts.Clear();
            Settings.SettingFloats.Clear();
            Placeholders.AddAssetManager();
            Placeholders.AddRemains();
            // The run is built from one region entry; its first region is the Silos region that
            // every level below uses.
            Host.BuildRun(Placeholders.AddEndlessContent(), (0, "Silos", 1));
            silos = EndlessConfiguration.EndlessMode.regions[0];
            player = Placeholders.Player();
            player.transform.position = Origin + Vector3.up;
            // A fixed seed makes random placements repeat on every run of the test, which the
            // exact counts below rely on.
            UnityEngine.Random.InitState(13);
        }

        /// <summary>The creatures, their runners and the settings the test made leave, so no later test runs into them.</summary>
        public void Dispose()
        {
            foreach (M_Level level in levels) Object.DestroyImmediate(level.gameObject);
            // Creatures and their managers need not be children of the recorded levels, so they
            // are searched for, inactive ones included; the check skips any already destroyed with
            // an earlier object in this loop.
            foreach (MonoBehaviour kept in Object.FindObjectsOfType<MonoBehaviour>(true).Where(b => b is UnseenPopulationManager || b is CimimPopulationManager
                || b is RemainsPopulationManager || b is Unseen || b is Cimim || b is DEN_Remains_Active))
                if (kept) Object.DestroyImmediate(kept.gameObject);
            Settings.SettingStrings.Clear();
            Settings.SettingCounts.Clear();
            Settings.SettingFloats.Clear();
            Engine.Step();
        }

        M_Level Level(string name, M_Region region, Vector3 offset)
        {
            M_Level level = Placeholders.CreatureLevel(name, region, Origin + offset);
            levels.Add(level);
            return level;
        }

        static M_Region Region(string name)
        {
            var region = ScriptableObject.CreateInstance<M_Region>();
            region.name = name;
            return region;
        }

        /// <summary>The player reaches the level: the game makes it current and enters it.</summary>
        static void Enter(M_Level level)
        {
            level.SetAsCurrentLevel();
            level.OnEnter();
        }

        /// <summary>
        /// The tests use this to inspect a Cimim's private movement state and plan.
        /// </summary>
        static object Private(object target, string field) => target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        [Fact]
        public void UnseenOfEachKindAreKeptNearThePlayerInAnyGamemode()
        {
            Placeholders.AddGamemode("Endless");
            Settings.SettingCounts["fun_unseen_amount"] = -2;
            Settings.SettingCounts["silos_unseen"] = 3;
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);

            Enter(level);
            Engine.Run(1f);

            Unseen[] unseen = level.GetComponentsInChildren<Unseen>();
            // A negative unseen amount yields helpful ones: -2 gives two helpful Unseen next to
            // the three hostile ones from silos_unseen.
            Assert.Equal((3, 2), (unseen.Count(u => !u.IsHelpful), unseen.Count(u => u.IsHelpful)));
            // Each Unseen must stand 4 to 10 units beyond the level entrance along z.
            Assert.All(unseen, u => Assert.InRange(u.transform.position.z - level.GetLevelEntrance().position.z, 4f, 10f));
            // Moving the player 200 units away must remove every Unseen within 0.6 seconds.
            player.transform.position += Vector3.right * 200f;
            Engine.Run(0.6f);
            Assert.All(unseen, u => Assert.True(u == null));
        }

        [Fact]
        public void NoCreatureIsSpawnedOver100UnitsFromThePlayer()
        {
            Settings.SettingCounts["fun_unseen_amount"] = 1;
            Settings.SettingCounts["fun_cimim_amount"] = 1;
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);
            // The player stands 150 units above the origin, beyond the 100-unit limit, so nothing
            // spawns even with both amounts at one.
            player.transform.position = Origin + Vector3.up * 150f;

            Enter(level);
            Engine.Run(1f);

            Assert.Empty(level.GetComponentsInChildren<Unseen>());
            Assert.Empty(level.GetComponentsInChildren<Cimim>());
        }

        [Fact]
        public void ACimimKeptNearThePlayerClimbsTowardTheExitAhead()
        {
            Settings.SettingCounts["fun_cimim_amount"] = 1;
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);
            // The next level sits up and ahead, and the Cimim's target must be that level's exit.
            M_Level next = Level("M_Silos_Endless_02", silos, new Vector3(0f, 20f, 20f));

            Enter(level);
            Engine.Run(0.1f);

            Cimim cimim = level.GetComponentsInChildren<Cimim>().Single();
            // The Cimim's children must be, in order, a shadow, an eye and two leg roots; it has
            // four line renderers and joints to pickupable props.
            Assert.Equal(new[] { "CimimShadow", "CimimEye", "CimimLegRoot_0", "CimimLegRoot_1" }, cimim.transform.Cast<Transform>().Select(t => t.name));
            Assert.Equal(4, cimim.GetComponentsInChildren<LineRenderer>().Length);
            Assert.All(cimim.GetComponents<ConfigurableJoint>(), j => Assert.Contains("Pickupable", j.connectedBody.GetComponent<CL_Prop>().GetTagger().tags));
            Assert.Equal(next.GetLevelExit().position, cimim.GetPrimaryTargetPosition());
            Assert.Equal("GrabHandhold", Private(cimim, "movementState").GetType().Name);
            var plan = (Cimim.MovementPlanNode)Private(cimim, "movementPlanNode");
            // The plan's status must name a Handhold_ target whose first number is a single digit,
            // possibly negative, and end with a Grab action.
            Assert.Matches("^PrioritizeClimb:Handhold_-?[0-9]_[0-9]:Grab$", plan.GetStatus());
        }

        [Fact]
        public void AHostileCimimGivenADestinationHeadsForIt()
        {
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);
            Level("M_Silos_Endless_02", silos, new Vector3(0f, 20f, 20f));

            // The destination passed to Spawn wins over the exit ahead: the hostile Cimim aims at
            // the current level's exit, not the next one's.
            Cimim cimim = Cimim.Spawn(Origin + Vector3.up * 2f, level, false, level.GetLevelExit());

            Assert.Equal(level.GetLevelExit().position, cimim.GetPrimaryTargetPosition());
        }

        [Fact]
        public void AFriendlyCimimOnALowFloorStepsTowardThePlayer()
        {
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.down * 10f);
            player.transform.position = Origin + new Vector3(0f, -9f, 10f);
            Cimim cimim = Cimim.Spawn(Origin + new Vector3(0f, -7.8f, 0f), level, true, null);

            Engine.Step();

            // After one step the friendly Cimim is walking, with its first leg tip non-kinematic
            // and its second kinematic.
            Assert.Equal("WalkingState", Private(cimim, "movementState").GetType().Name);
            Rigidbody[] tips = cimim.GetComponents<ConfigurableJoint>().Select(j => j.connectedBody).ToArray();
            Assert.Equal(new[] { false, true }, tips.Select(t => t.isKinematic));
        }

        [Fact]
        public void CimimOverTheTargetGoWithTheirLegTips()
        {
            Settings.SettingCounts["fun_cimim_amount"] = 2;
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);
            Enter(level);
            Cimim[] cimim = level.GetComponentsInChildren<Cimim>();
            Rigidbody[] tips = cimim[0].GetComponents<ConfigurableJoint>().Select(j => j.connectedBody).ToArray();

            Settings.SettingCounts["fun_cimim_amount"] = 1;
            // Lowering the count from two to one must remove the first Cimim within 0.6 seconds,
            // together with its separate leg-tip bodies.
            Engine.Run(0.6f);

            Assert.Equal((2, true, false), (cimim.Length, cimim[0] == null, cimim[1] == null));
            Assert.All(tips, t => Assert.True(t == null));
        }

        [Fact]
        public void AnEdgeClimbWhoseSourceIsNeverReachedGivesUp()
        {
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);
            // All level handholds are disabled and two edges added, low at z 7 and high at z 9
            // with the player above the high one, so the only plan is an edge climb from Edge_Low
            // to Edge_High.
            foreach (CL_Handhold hold in level.GetComponentsInChildren<CL_Handhold>()) hold.active = false;
            foreach (var (name, y, z, height) in new[] { ("Edge_Low", 1.25f, 7f, 2.5f), ("Edge_High", 2f, 9f, 4f) })
            {
                var edge = new GameObject(name).AddComponent<CL_Handhold>();
                edge.active = true;
                edge.transform.SetParent(level.transform, false);
                edge.transform.localPosition = new Vector3(0f, y, z);
                edge.gameObject.AddComponent<BoxCollider>().size = new Vector3(2f, height, 2f);
            }
            player.transform.position = Origin + new Vector3(0f, 6f, 9f);
            Cimim cimim = Cimim.Spawn(Origin + Vector3.up * 2f, level, true, null);

            Engine.Step();
            Assert.Equal("EdgeClimb:0:Edge_Low>Edge_High", ((Cimim.MovementPlanNode)Private(cimim, "movementPlanNode")).GetStatus());
            // Up to 300 steps are allowed; the loop stops as soon as the Cimim drops its plan, and
            // the assert then requires that it did.
            for (int steps = 0; steps < 300 && Private(cimim, "movementPlanNode") != null; steps++) Engine.Step();

            Assert.Null(Private(cimim, "movementPlanNode"));
        }

        static DEN_Remains_Active[] Remains() => Object.FindObjectsOfType<DEN_Remains_Active>();

        [Fact]
        public void RemainsAreKeptAtTheLevelsTargetInACustomRun()
        {
            Settings.SettingCounts["silos_remains"] = 5;
            M_Level level = Level("M_Silos_Endless_01", silos, Vector3.zero);

            Enter(level);
            int first = Remains().Length;
            Engine.Run(1.1f);

            DEN_Remains_Active[] remains = Remains();
            // Entering spawns three remains at once, and within 1.1 seconds the count rises to the
            // setting's five, all parented to the level and inside its bounds.
            Assert.Equal((3, 5), (first, remains.Length));
            Assert.All(remains, r => Assert.True(level.GetLocalBounds().Contains(level.transform.InverseTransformPoint(r.transform.position)) && r.transform.parent == level.transform));
            DEN_Remains_Active[] nearest = remains.OrderBy(r => Vector3.Distance(r.transform.position, player.transform.position)).Take(2).ToArray();
            // Lowering the count to two must keep exactly the two remains nearest the player.
            Settings.SettingCounts["silos_remains"] = 2;
            Engine.Run(0.6f);
            Assert.Equal(nearest.ToHashSet(), Remains().ToHashSet());
        }

        [Fact]
        public void RemainsThatAppearInADuctGoWhenThePlayerLeavesIt()
        {
            Settings.SettingCounts["silos_remains"] = 1;
            M_Level before = Level("M_Silos_Endless_01", silos, Vector3.zero);
            // A duct of the rotten-duct shortcut region sits between two Silos levels.
            M_Level duct = Level("M_Duct_01", Region("Region_Shortcut_RottenDuct"), new Vector3(0f, 40f, 0f));
            M_Level after = Level("M_Silos_Endless_02", silos, new Vector3(0f, 80f, 0f));
            Enter(before);
            DEN_Remains_Active kept = Remains().Single();

            Enter(duct);
            DEN_Remains_Active inDuct = Object.Instantiate(CL_AssetManager.GetAssetGameObject("Denizen_Remains_Active", ""), duct.transform).GetComponent<DEN_Remains_Active>();
            Engine.Run(0.6f);
            Enter(after);
            Engine.Step();

            // The remains from the first level stay, while the ones placed in the duct are gone
            // once the player enters the next level.
            Assert.Equal((false, true), (kept == null, inDuct == null));
        }
    }
}
