/*
 * Tests the Endless gamemode's EnemyWaves setting, which gives a walled level a SpawnSystem and
 * enemies when the level activates. It also tests the fun toggles that turn roaches into perk
 * items, let perk modules and buffs go past their usual limits, and set a lowest value for the
 * player's gravity. The constructor gives each fact new save data, empty toggles, new managers and
 * a player, and clears RoachPatch's private perksRegistered flag. Dispose destroys spawners,
 * levels, the player and roaches by type. Wave facts call mode.Initialize before ActivateLevel,
 * while the other facts set a toggle before the helper that builds their roaches, perk or buff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using WelveRelTrue;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Settings = Bralarel.WelveRel.EndlessConfiguration.CustomUIManager;

namespace WelveRel.Tests
{
    public class WavesAndFunTests : IDisposable
    {
        readonly M_Gamemode mode;
        readonly ENT_Player player;

        public WavesAndFunTests()
        {
            _ = Host.Plugin;
            StatManager.saveData = new StatManager.SaveData();
            Settings.SettingToggles.Clear();
            Placeholders.AddAssetManager();
            Placeholders.AddInventory();
            mode = Placeholders.AddGamemode("Endless");
            player = Placeholders.Player();
            // The flag is static, so it is reset to let this fact's roaches register the perks
            // again.
            typeof(RoachPatch).GetField("perksRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public void Dispose()
        {
            // FindObjectsOfType without includeInactive finds only active objects.
            foreach (var spawner in Object.FindObjectsOfType<InBoundsSpawner>()) Object.DestroyImmediate(spawner.gameObject);
            foreach (var level in Object.FindObjectsOfType<M_Level>()) Object.DestroyImmediate(level.gameObject);
            Object.DestroyImmediate(player.gameObject);
            foreach (var roach in Object.FindObjectsOfType<DEN_Roach>()) Object.DestroyImmediate(roach.gameObject);
        }

        /// <summary>The player climbs to this height, and the game turns on a walled level far to the side.</summary>
        M_Level ActivateLevel(float height)
        {
            // The wave denizens are added before the level activates. The player's height is set
            // before activation too, and the facts show it decides whether the wave budget buys
            // enemies.
            Placeholders.AddWaveDenizens();
            player.transform.position = new Vector3(0f, height, 0f);
            // The level sits at x = -2500, so its spawn points and enemies can be checked against
            // that line.
            M_Level level = Placeholders.WalledLevel(new Vector3(-2500f, 0f, 0f));
            level.OnLevelActivate();
            return level;
        }

        /// <summary>
        /// Passing true also counts enemies that are still inactive.
        /// </summary>
        static GameEntity[] Enemies(M_Level level) => level.GetComponentsInChildren<GameEntity>(true);

        [Fact]
        public void TheGamemodeScreenShowsARedEnemyWavesSettingThatStartsOn()
        {
            UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();

            panel.Initialize(mode);

            GamemodeSetting setting = Assert.Single(mode.gamemodeSettings, s => s.id == "EnemyWaves");
            Assert.Equal(("Enemy Waves", Color.red), (setting.title, setting.color));
            // The setting's unlock state starts on, and the panel shows its row toggled on.
            Assert.True(setting.unlock.state);
            UI_GamemodeSetting row = panel.settingRoot.GetComponentsInChildren<UI_GamemodeSetting>().Single(r => r.titleText.text == "Enemy Waves");
            Assert.True(row.toggle.isOn);
        }

        [Fact]
        public void ThePlayersChoiceOfEnemyWavesIsKeptOnLaterInitialises()
        {
            mode.Initialize();
            StatManager.saveData.SetSetting("Endless", "EnemyWaves", false);

            // A second Initialize must neither add a second EnemyWaves setting nor set the saved
            // false back to on.
            mode.Initialize();
            Placeholders.AddGamemodePanel().Initialize(mode);

            Assert.Single(mode.gamemodeSettings, s => s.id == "EnemyWaves");
            Assert.False(mode.HasActiveSetting("EnemyWaves"));
        }

        [Fact]
        public void ALevelWithEnemyWavesOnGetsSpawnPointsAndEnemiesInsideItsWalls()
        {
            mode.Initialize();

            M_Level level = ActivateLevel(900f);

            SpawnSystem spawnSystem = level.GetComponent<SpawnSystem>();
            Assert.Equal(6, spawnSystem.spawners.Count);
            // All six spawn points lie on the vertical line through x = -2500, z = 0, to within
            // 0.01 units.
            Assert.All(spawnSystem.spawners, s => Assert.True(Vector3.Distance(s.transform.position, new Vector3(-2500f, s.transform.position.y, 0f)) < 0.01f));
            GameEntity[] enemies = Enemies(level);
            Assert.NotEmpty(enemies);
            // Each enemy must lie within about 5 units of x = -2500 and between heights 0 and 30,
            // each bound with 0.01 of slack.
            Assert.All(enemies, e => Assert.True(Mathf.Abs(e.transform.position.x + 2500f) <= 5.01f && e.transform.position.y >= -0.01f && e.transform.position.y <= 30.01f));
        }

        [Fact]
        public void WithEnemyWavesOffALevelIsLeftAlone()
        {
            mode.Initialize();
            StatManager.saveData.SetSetting("Endless", "EnemyWaves", false);

            M_Level level = ActivateLevel(900f);

            // With the setting off, no SpawnSystem is added at all, not even an empty one.
            Assert.Null(level.GetComponent<SpawnSystem>());
            Assert.Empty(Enemies(level));
        }

        [Fact]
        public void BelowThreeHundredTheBudgetBuysNoWave()
        {
            mode.Initialize();

            // At 299 the spawn points are still made but no enemy is bought, whereas at 900
            // enemies appear.
            M_Level level = ActivateLevel(299f);

            Assert.NotEmpty(level.GetComponent<SpawnSystem>().spawners);
            Assert.Empty(Enemies(level));
        }

        [Fact]
        public void ALevelWithNoWallsGetsNoSpawnPointsAndNoEnemies()
        {
            mode.Initialize();
            Placeholders.AddWaveDenizens();
            player.transform.position = new Vector3(0f, 900f, 0f);
            M_Level level = Placeholders.Level("M_Open", Quaternion.identity, Quaternion.identity);
            level.transform.position = new Vector3(-500f, 5000f, -500f);
            // The level has no walls, and its exit is 30 units above its origin. It still gets a
            // SpawnSystem, but one with no spawners.
            level.levelExit.localPosition = new Vector3(0f, 30f, 0f);

            level.OnLevelActivate();

            Assert.Empty(level.GetComponent<SpawnSystem>().spawners);
            Assert.Empty(Enemies(level));
        }

        [Fact]
        public void AWavesTintedParticlesShowTheTintAsTheEngineMultipliesTheirColours()
        {
            ParticleSystem ps = new GameObject("Wave_Particles", typeof(ParticleSystem)).GetComponent<ParticleSystem>();

            EnemyWaveHandler.SetTheFuckingColorOfThisParticleSystem(ps, new Color(0.5f, 0f, 0f));

            // new Color(0.5f, 0f, 0f) has an alpha of 1, so the alphas of the three particle
            // colours must also multiply to 1.
            Assert.Equal(new Color(0.5f, 0f, 0f), ps.main.startColor.color * ps.colorOverLifetime.color.color * ps.colorBySpeed.color.color);
            Object.DestroyImmediate(ps.gameObject);
        }

        /// <summary>Twenty roaches start in the world; the ones that became other items.</summary>
        static Item_Object[] StartTrinkets()
        {
            // Seed 12 fixes which of the 20 roaches, placed at x = 0 to 19, turn into other items
            // after one step.
            Random.InitState(12);
            DEN_Roach[] roaches = Enumerable.Range(0, 20).Select(i => Placeholders.Roach(new Vector3(i, 0f, 0f))).ToArray();
            Engine.Step();
            // A roach whose Item_Object still has the prefab name Item_Roach was not converted.
            return roaches.Select(r => r.GetComponent<Item_Object>()).Where(i => i.itemData.prefabName != "Item_Roach").ToArray();
        }

        [Fact]
        public void WithBoostRoachesOnSomeRoachesBecomeBlueItemsWhosePickupGivesTheirRoachPerk()
        {
            Settings.SettingToggles["fun_boost_roaches"] = true;

            Item_Object[] trinkets = StartTrinkets();

            // Some roaches, but not all, must convert.
            Assert.InRange(trinkets.Length, 1, 19);
            Item trinket = trinkets[0].itemData;
            // The converted item's prefab name is the id of one of RoachPatch's perks.
            Assert.Contains(trinket.prefabName, RoachPatch.perkList.Select(p => p.id));
            var block = new MaterialPropertyBlock();
            trinkets[0].GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.Equal(Color.blue, block.GetColor("_Color"));
            // The prefab registered for that perk item is kept inactive.
            Assert.False(CL_AssetManager.GetItemObjectPrefab(trinket.prefabName).gameObject.activeSelf);
            Inventory.instance.AddItemToInventoryScreen(trinket);
            // Picking the item up gives the player the perk with the same id.
            Assert.NotNull(player.GetPerk(trinket.prefabName));
        }

        [Fact]
        public void WithBoostRoachesOffEveryRoachStaysARoach()
        {
            // The constructor cleared all toggles, so fun_boost_roaches is off here.
            Assert.Empty(StartTrinkets());
        }

        [Fact]
        public void TheTenRoachPerksJoinTheBaseDatabaseOnce()
        {
            Settings.SettingToggles["fun_boost_roaches"] = true;
            List<Perk> perks = CL_AssetManager.GetBaseAssetDatabase().perkAssets;

            // At least two roaches must convert, so the perks have had more than one chance to be
            // added.
            Assert.True(StartTrinkets().Length > 1);

            // Assert.Single counts equal entries, so each perk may be in the base database only
            // once.
            Assert.All(RoachPatch.perkList, p => Assert.Single(perks, p));
        }

        /// <summary>The player, 10 above the moving mass (whose update speed multiplier is given), has three stacks of a perk whose modules slow the mass to half within 20,
        /// spawn an object every 3 s and drain hunger at 0.1 a second, and lives a second.</summary>
        (float massSpeed, List<PerkModule>, int spawned) LiveASecondWithThreeStacks()
        {
            var mass = new GameObject("DeathFloor").AddComponent<DEN_DeathFloor>();
            // The mass is at the origin and the player is 10 units above it, well inside the
            // module's 20-unit range.
            player.transform.position = new Vector3(0f, 10f, 0f);
            var spawned = new GameObject("Spawned");
            spawned.SetActive(false);
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.id = "stacked";
            perk.canStack = true;
            perk.maxStacks = 10;
            // The modules are added in this order, and the facts read them back by index: 1 is the
            // spawner and 2 is hunger.
            perk.modules.Add(new PerkModule_MassProximityEffect { massProximityDistance = 20f, proximityMassSpeedMult = 0.5f });
            perk.modules.Add(new PerkModule_ObjectSpawner { spawnObject = spawned, spawnFrequency = 3f });
            perk.modules.Add(new PerkModule_HungerMeter { hungerDecayRate = 0.1f });
            player.AddPerk(perk, 3, true);
            Engine.Step(1f);
            // updateSpeedMult is private, so it is read by reflection.
            float massSpeed = (float)typeof(DEN_DeathFloor).GetField("updateSpeedMult", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mass);
            Object.DestroyImmediate(mass.gameObject);
            // Spawned copies are counted and then destroyed so that they do not carry into other
            // facts.
            Transform[] copies = Object.FindObjectsOfType<Transform>().Where(t => t.name == "Spawned(Clone)").ToArray();
            foreach (Transform copy in copies) Object.DestroyImmediate(copy.gameObject);
            return (massSpeed, player.GetPerk("stacked").modules, copies.Length);
        }

        [Fact]
        public void WithLimitlessPerksTheMassSpawnerAndHungerModulesActWithTheirStacks()
        {
            Settings.SettingToggles["fun_limitless_perks"] = true;

            var (massSpeed, modules, spawned) = LiveASecondWithThreeStacks();

            // With 3 stacks, the 0.5 multiplier becomes 0.5 × 3 = 1.5.
            Assert.Equal(1.5f, massSpeed, 4);
            // A 3-second period divided by 3 stacks gives one spawn per second, so exactly one
            // copy appears in the second lived.
            Assert.Equal(1, spawned);
            var hunger = (PerkModule_HungerMeter)modules[2];
            // Hunger starts at 1 and falls by 0.1 × 3 for one second, giving 0.7. The module's
            // stored frequency and rate stay at 3 and 0.1, so the stacks are applied as the module
            // acts and are not written back.
            Assert.Equal(0.7f, hunger.hunger, 4);
            Assert.Equal((3f, 0.1f), (((PerkModule_ObjectSpawner)modules[1]).spawnFrequency, hunger.hungerDecayRate));
        }

        [Fact]
        public void WithoutLimitlessPerksTheModulesIgnoreTheirStacks()
        {
            var (massSpeed, modules, spawned) = LiveASecondWithThreeStacks();

            // Without the toggle a single stack acts: the multiplier stays 0.5, no copy appears
            // within 3 seconds, and hunger falls from 1 to 0.9.
            Assert.Equal(0.5f, massSpeed, 4);
            Assert.Equal(0, spawned);
            Assert.Equal(0.9f, ((PerkModule_HungerMeter)modules[2]).hunger, 4);
        }

        /// <summary>The player carries a container of a jump buff at 0.2 of its 1, half worn, that wears off in 2 s.</summary>
        BuffContainer CarryHalfWornBuff()
        {
            var buff = new BuffContainer { id = "jumpy", loseOverTime = true, loseRate = 0.5f, buffTime = 0.5f };
            buff.buffs.Add(new BuffContainer.Buff { id = "addJump", amount = 0.2f, maxAmount = 1f });
            // One second passes after the buff is applied, so the facts below see it partly worn.
            player.Buff(buff);
            Engine.Step(1f);
            return buff;
        }

        [Fact]
        public void WithLimitlessBuffsABuffKeepsFullTimeAndAmountAndCannotBeRemoved()
        {
            Settings.SettingToggles["fun_limitless_buffs"] = true;
            BuffContainer buff = CarryHalfWornBuff();

            // Update returns false while the toggle is on, where without it Update returns true
            // for the same buff.
            Assert.False(buff.Update());
            // Every removal route is tried, both by id and by reference, on the player and on
            // curBuffs.
            player.RemoveBuff("jumpy");
            player.RemoveBuff(buff);
            player.curBuffs.RemoveBuffContainer("jumpy");
            player.curBuffs.RemoveBuffContainer(buff);

            // Time and amount are both held at 1, the amount being its maxAmount.
            Assert.Equal((1f, 1f), (buff.buffTime, buff.buffs[0].amount));
            Assert.Same(buff, Assert.Single(player.curBuffs.currentBuffs));
        }

        [Fact]
        public void WithoutLimitlessBuffsABuffWearsOffAndCanBeRemoved()
        {
            BuffContainer buff = CarryHalfWornBuff();

            // Without the toggle Update returns true for this buff, and removing it by reference
            // empties the list.
            Assert.True(buff.Update());
            player.RemoveBuff(buff);

            Assert.Empty(player.curBuffs.currentBuffs);
        }

        void Gravity(float addGravity)
        {
            var buff = new BuffContainer { id = "gravity" };
            // The buff carries only an addGravity amount.
            buff.buffs.Add(new BuffContainer.Buff { id = "addGravity", amount = addGravity });
            player.Buff(buff);
        }

        [Fact]
        public void GravityBelowAFifthIsRaisedToAFifthForEachMove()
        {
            // -0.9 would leave 0.1 of gravity, which is raised to 0.2. After two 1-second steps,
            // fall speed is 2 × 9.81 × 0.2 = 3.924.
            Gravity(-0.9f);

            Engine.Step(1f);
            Engine.Step(1f);

            Assert.Equal(2f * 9.81f * 0.2f, player.fallSpeed, 4);
        }

        [Fact]
        public void GravityAboveAFifthLeavesThePlayersGravity()
        {
            // -0.5 leaves a factor of 0.5, which is above the floor, so one 1-second step gives
            // 9.81 × 0.5 = 4.905.
            Gravity(-0.5f);

            Engine.Step(1f);

            Assert.Equal(9.81f * 0.5f, player.fallSpeed, 4);
        }
    }
}
