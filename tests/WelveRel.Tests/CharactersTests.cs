/*
 * Tests the two character toggles, Climber and Student, that the gamemode panel shows. They act as
 * a pair in which switching one on turns the other off, and the choice is written to the save data
 * under the Endless gamemode. ShowSettings builds a fresh panel each time and returns its
 * character rows in order, Climber first.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace WelveRel.Tests
{
    public class CharactersTests
    {
        readonly M_Gamemode mode;

        public CharactersTests()
        {
            _ = Host.Plugin;
            StatManager.saveData = new StatManager.SaveData();
            // Three gamemode names are given, yet the rows form one pair and the saved choice is
            // read under Endless.
            mode = Placeholders.AddGamemode("Endless", "Hardmode", "Daily");
        }

        CharacterSettingUI[] ShowSettings()
        {
            UI_GamemodeScreen_Panel panel = Placeholders.AddGamemodePanel();
            panel.Initialize(mode);
            return panel.settingRoot.GetComponentsInChildren<CharacterSettingUI>();
        }

        static bool Saved(string id) => StatManager.saveData.IsSettingActive("Endless", id);

        [Fact]
        public void SwitchingStudentOnTurnsClimberOff()
        {
            CharacterSettingUI[] characters = ShowSettings();

            characters[1].toggle.isOn = true;

            Assert.Equal(new[] { "Climber", "Student" }, characters.Select(c => c.gamemodeSetting.id));
            Assert.All(characters, c => Assert.Equal(Color.yellow, c.gamemodeSetting.color));
            Assert.True(Saved("Student"));
            Assert.False(Saved("Climber"));
            Assert.False(characters[0].toggle.isOn);
        }

        [Fact]
        public void EachListGetsOnePairWithClimberOnAndLegacyStonerOff()
        {
            // A saved Stoner setting must be cleared when the panel shows, while Climber is
            // switched on and Student is off.
            StatManager.saveData.SetSetting("Endless", "Stoner", true);

            CharacterSettingUI[] characters = ShowSettings();

            Assert.Equal(new[] { "Climber", "Student" }, characters.Select(c => c.titleText.text));
            Assert.Equal(new[] { true, false }, characters.Select(c => c.toggle.isOn));
            Assert.True(Saved("Climber"));
            Assert.False(Saved("Stoner"));
        }

        [Fact]
        public void SavedStudentKeepsClimberOff()
        {
            StatManager.saveData.SetSetting("Endless", "Student", true);

            CharacterSettingUI[] characters = ShowSettings();

            Assert.Equal(new[] { false, true }, characters.Select(c => c.toggle.isOn));
            Assert.False(Saved("Climber"));
        }

        [Fact]
        public void TheLastCharacterOnCannotBeTurnedOff()
        {
            CharacterSettingUI[] characters = ShowSettings();

            // Turning off the only active character is undone, so the toggle stays on and Climber
            // stays saved.
            characters[0].toggle.isOn = false;

            Assert.True(characters[0].toggle.isOn);
            Assert.True(Saved("Climber"));
        }
    }
}
