/*
 * Adds two mutually exclusive character toggles, Climber and Student, to the gamemode settings
 * screen. A Harmony postfix on UI_GamemodeSetting.Initialize clones the first ordinary setting row
 * initialized under a parent, replaces its UI_GamemodeSetting with a CharacterSettingUI, and
 * initializes that with a new GamemodeSetting. CharacterSettingUI turns the other character
 * toggles off when one is turned on, and refuses to turn off the last active one. Before creating
 * the rows, the postfix writes save data so that Climber is active when neither character is.
 */
using UnityEngine;
using HarmonyLib;

// --- MUTUAL EXCLUSION UI ---
public class CharacterSettingUI : UI_GamemodeSetting
{
    public void Initialize(GamemodeSetting setting, UI_GamemodeScreen_Panel gp)
    {
        setting.color = Color.yellow;

        base.Initialize(setting, gp);

        if (toggle != null)
        {
            // Existing listeners are cleared so every change goes through OnToggleChanged, which
            // calls base.ToggleSetting itself.
            toggle.onValueChanged.RemoveAllListeners();
            toggle.onValueChanged.AddListener(OnToggleChanged);
        }
    }

    private void OnToggleChanged(bool isOn)
    {
        // If turning off, check if this was the last active one
        if (isOn == false)
        {
            bool anyActive = false;
            // Siblings are found through the parent; inactive rows are not included in this
            // search.
            CharacterSettingUI[] all = transform.parent.GetComponentsInChildren<CharacterSettingUI>();
            foreach (var item in all)
            {
                if (item != this && item.toggle != null && item.toggle.isOn)
                {
                    anyActive = true;
                    break;
                }
            }

            if (!anyActive)
            {
                // Reverts without raising onValueChanged, so ToggleSetting is never called with
                // false and no callback re-enters.
                toggle.SetIsOnWithoutNotify(true);
                return;
            }
        }

        base.ToggleSetting(isOn);

        if (isOn)
        {
            CharacterSettingUI[] all = transform.parent.GetComponentsInChildren<CharacterSettingUI>();
            foreach (var item in all)
            {
                if (item != this && item.toggle != null && item.toggle.isOn)
                {
                    // Setting isOn raises the sibling's OnToggleChanged with false; because this
                    // toggle is already on, the sibling finds an active one and proceeds to
                    // ToggleSetting(false).
                    item.toggle.isOn = false;
                }
            }
        }
    }
}

[HarmonyPatch(typeof(UI_GamemodeSetting), "Initialize")]
public static class UI_GamemodeSetting_Initialize_Patch
{
    public static void Postfix(UI_GamemodeSetting __instance, GamemodeSetting setting, UI_GamemodeScreen_Panel gp)
    {
        // 1. Skip our own instances to prevent infinite loops
        if (__instance is CharacterSettingUI) return;

        // 2. Skip if parent is null
        if (__instance.transform.parent == null) return;

        // 3. Check if we already processed this parent
        var existing = __instance.transform.parent.GetComponentsInChildren<CharacterSettingUI>(true);
        // Inactive rows are included, so hidden injected rows still block a second injection under
        // the same parent.
        if (existing != null && existing.Length > 0) return; // Already handled

        // 4. Inject our UI
        string gamemodeName = gp.GetGamemode().gamemodeName;
        
        // Ensure Defaults if neither is active (e.g. Fresh Install)
        bool isClimber = gp.GetGamemode().HasActiveSetting("Climber");
        bool isStudent = gp.GetGamemode().HasActiveSetting("Student");
        
        // Cleanup legacy stoner setting
        if (gp.GetGamemode().HasActiveSetting("Stoner"))
            StatManager.saveData.SetSetting(gamemodeName, "Stoner", false);

        // For example, on a save with neither setting active, Climber becomes true and Student
        // false.
        if (!isClimber && !isStudent)
        {
             StatManager.saveData.SetSetting(gamemodeName, "Climber", true);
             StatManager.saveData.SetSetting(gamemodeName, "Student", false);
        }

        CreateCharacterUI(__instance, "Climber", "Climber", "Play as the Climber.", gp);
        CreateCharacterUI(__instance, "Student", "Student", "COMBINE COMBINE COMBINE", gp);
    }

    private static void CreateCharacterUI(UI_GamemodeSetting template, string id, string title, string description, UI_GamemodeScreen_Panel gp)
    {
        // The clone lands under the template's parent, so the sibling searches find it.
        GameObject go = Object.Instantiate(template.gameObject, template.transform.parent);

        UI_GamemodeSetting origUI = go.GetComponent<UI_GamemodeSetting>();
        CharacterSettingUI ui = go.AddComponent<CharacterSettingUI>();

        // Copy references
        ui.toggle = origUI.toggle;
        ui.lockObject = origUI.lockObject;
        ui.titleText = origUI.titleText;
        ui.descriptionText = origUI.descriptionText;
        ui.unlockHint = origUI.unlockHint;
        ui.outline = origUI.outline;
        ui.unselectedHeight = origUI.unselectedHeight;
        ui.selectedHeight = origUI.selectedHeight;
        ui.onActivated = origUI.onActivated;
        ui.onDeactivated = origUI.onDeactivated;

        // Removed at once so the only component left on the clone is the CharacterSettingUI.
        Object.DestroyImmediate(origUI);

        GamemodeSetting characterSetting = new GamemodeSetting();
        characterSetting.id = id;
        characterSetting.title = title;
        characterSetting.description = description;
        characterSetting.color = Color.yellow;

        if (template.gamemodeSetting != null)
        {
            // Unlock rules and exclusive settings are borrowed from the template row.
            characterSetting.unlock = template.gamemodeSetting.unlock;
            characterSetting.exclusiveSettings = template.gamemodeSetting.exclusiveSettings;
        }

        // This calls base.Initialize, so the postfix runs again but returns at the
        // CharacterSettingUI check.
        ui.Initialize(characterSetting, gp);
    }
}
