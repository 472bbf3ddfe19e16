/*
 * Declares the endless-mode options and registers each one with a MenuSettingsManager under a
 * single tag, then opens that menu when the panel button is clicked. Awake first fills in the
 * manager and button references if the inspector left them empty. It then hooks the click and
 * registers every setting, so the manager has to be found before registration or nothing is
 * registered. Each option passes through Register as the tag, a display label, a key, a
 * SettingType, a default value written as a string, and a section heading. Item and buff options
 * come from the fixed tables below. Perk options are read from the asset database at the moment of
 * registration.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class EndlessSettings : MonoBehaviour
{
    /// <summary>
    /// Optional in the inspector; when left empty, Awake looks it up near this object. A null
    /// manager makes both RegisterAllSettings and OnPanelClicked do nothing.
    /// </summary>
    [SerializeField] private MenuSettingsManager menuSettingsManager;
    /// <summary>
    /// Falls back to a Button on this same GameObject. If neither exists, clicking never opens the
    /// menu, though OnPanelClicked can still be called directly.
    /// </summary>
    [SerializeField] private Button panelButton;

    /// <summary>
    /// Maps each starting-item setting key to its menu label. The keys are what Register receives
    /// as setting names, so renaming a key changes which setting is registered, not only its label.
    /// Every entry becomes an Integer setting defaulting to 0 in the STARTING ITEMS section.
    /// </summary>
    private readonly Dictionary<string, string> startingItemTitles = new Dictionary<string, string>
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
        { "item_cryogun", "Cryogun" },
    };

    /// <summary>
    /// One row per buff: the setting key, its menu label and a third name. Only settingName and
    /// title are read in this class, and each becomes a Float setting defaulting to 0 under BUFFS.
    /// The table is public static, so other classes can reach a row's funcName by its setting key
    /// without an instance. Keeping the three values in one tuple keeps them aligned when rows are
    /// added or reordered. Some funcNames carry a -hand-0 or -hand-1 suffix or use different
    /// wording from their key, so they cannot be derived from the key.
    /// </summary>
    public static readonly (string settingName, string title, string funcName)[] buffSettings =
    {
        ("buff_jump", "Jump Height", "addJump"),
        ("buff_stamina", "Stamina", "addStamina"),
        ("buff_stamina_regen", "Stamina Regen", "addStaminaRegen"),
        ("buff_climb_speed", "Climb Speed", "addClimb"),
        ("buff_reach", "Reach", "addReach"),
        ("buff_armor", "Damage Resist", "damageResist"),
        ("buff_vulnerability", "Damage Multiplier", "damageMult"),
        ("buff_knockback_resist", "Knockback Resist", "knockbackResist"),
        ("buff_weapon_speed", "Weapon Speed", "weaponSpeedUp"),
        ("buff_weapon_slow", "Weapon Slow", "weaponSpeedDown"),
        ("buff_weapon_recoil", "Weapon Recoil", "weaponRecoil"),
        ("buff_time_slow", "Time Slow", "slowTime"),
        ("buff_gravity", "Gravity", "addGravity"),
        ("buff_inventory_space", "Inventory Space", "addCapacity"),
        ("buff_air_control", "Air Control", "addAirControl"),
        ("buff_left_hand_climb_speed", "Left Hand Climb Speed", "addClimb-hand-0"),
        ("buff_right_hand_climb_speed", "Right Hand Climb Speed", "addClimb-hand-1"),
        ("buff_left_hand_climbing_jump", "Left Hand Climbing Jump", "addClimbingJump-hand-0"),
        ("buff_right_hand_climbing_jump", "Right Hand Climbing Jump", "addClimbingJump-hand-1"),
        ("buff_temporary_climb_speed", "Temporary Climb Speed", "addClimbSpeed"),
        ("buff_drag", "Drag", "addDrag"),
        ("buff_extra_jumps", "Extra Jumps", "addExtraJumps"),
        ("buff_field_of_view", "Field Of View", "addFOV"),
        ("buff_freeze_resistance", "Freeze Resistance", "addFreezeResist"),
        ("buff_grip_strength", "Grip Strength", "addGripStrength"),
        ("buff_grounded_jump", "Grounded Jump", "addGroundedJump"),
        ("buff_grounded_stamina_regen", "Grounded Stamina Regen", "addGroundedRegeneration"),
        ("buff_grounded_speed", "Grounded Speed", "addGroundedSpeed"),
        ("buff_hammer_damage", "Hammer Damage", "addHammer"),
        ("buff_hang_speed", "Hang Speed", "addHangSpeed"),
        ("buff_left_hand_hang_speed", "Left Hand Hang Speed", "addHangSpeed-hand-0"),
        ("buff_right_hand_hang_speed", "Right Hand Hang Speed", "addHangSpeed-hand-1"),
        ("buff_jump_boost", "Jump Boost", "addJumpBoost"),
        ("buff_limp", "Limp", "addLimp"),
        ("buff_piton_secure", "Piton Secure", "addPitonSecure"),
        ("buff_player_scale", "Player Scale", "addPlayerScale"),
        ("buff_player_width", "Player Width", "addPlayerWidth"),
        ("buff_pocket_big_item_capacity", "Pocket Big Item Capacity", "addPocketBigItemCapacity"),
        ("buff_pocket_capacity", "Pocket Capacity", "addPocketCapacity"),
        ("buff_resting_friction", "Resting Friction", "addRestingFriction"),
        ("buff_slow", "Slow", "addSlow"),
        ("buff_speed", "Movement Speed", "addSpeed"),
        ("buff_stamina_after_extra_jump", "Stamina After Extra Jump", "addStaminaAfterExtraJump"),
        ("buff_stamina_after_jump", "Stamina After Jump", "addStaminaAfterJump"),
        ("buff_stamina_after_jump_boost", "Stamina After Jump Boost", "addStaminaAfterJumpBoost"),
        ("buff_still_grip_strength", "Still Grip Strength", "addStillGripStrength"),
        ("buff_strike_damage", "Strike Damage", "addStrike"),
        ("buff_throw_strength", "Throw Strength", "addThrow"),
        ("buff_bloodied", "Bloodied", "bloodied"),
        ("buff_boosted", "Boosted", "boosted"),
        ("buff_duration_multiplier", "Buff Duration Multiplier", "buffTimeMult"),
        ("buff_cryogenic_ammo", "Cryogenic Ammo", "addCryogenic"),
        ("buff_freeze_counter", "Freeze Counter", "counter"),
        ("buff_divide_capacity", "Inventory Capacity Multiplier", "divideCapacity"),
        ("buff_divide_jump_strain", "Jump Strain Multiplier", "divideJumpStrain"),
        ("buff_divide_stamina", "Stamina Multiplier", "divideStamina"),
        ("buff_left_hand_divide_stamina", "Left Hand Stamina Multiplier", "divideStamina-hand-0"),
        ("buff_right_hand_divide_stamina", "Right Hand Stamina Multiplier", "divideStamina-hand-1"),
        ("buff_extra_jump_on_food", "Extra Jumps On Food", "extrajumponfood"),
        ("buff_flight", "Flight", "flight"),
        ("buff_force_crouch_grounded", "Force Crouch Grounded", "forceCrouchIfGrounded"),
        ("buff_gooped", "Gooped", "gooped"),
        ("buff_goop_time", "Goop Duration", "gooptime"),
        ("buff_grab_anything", "Grab Anything", "grabAnything"),
        ("buff_grip_resistance", "Grip Resistance", "gripResist"),
        ("buff_leg_break", "Leg Break", "leg break"),
        ("buff_left_arm_break", "Left Arm Break", "arm break (left)"),
        ("buff_right_arm_break", "Right Arm Break", "arm break (right)"),
        ("buff_bleed", "Bleed", "bleed"),
        ("buff_burned", "Burned", "burned"),
        ("buff_limit_grip_strength", "Grip Strength Limit", "limitGripStrength"),
        ("buff_slow_mass", "Slow Mass", "massResist"),
        ("buff_mass_slow", "Mass Slow", "massSlow"),
        ("buff_mass_speed_multiplier", "Mass Speed Multiplier", "massSpeedMult"),
        ("buff_poison_drop_hands", "Poison Drop Hands", "poisonDropHands"),
        ("buff_poisoned", "Poisoned", "poisoned"),
        ("buff_poison_stamina_damage", "Poison Stamina Damage", "poisonStaminaDamage"),
        ("buff_poison_timer", "Poison Timer", "poisonTimer"),
        ("buff_reduce_fall_damage_distance", "Fall Damage Distance", "reduceFallDamageDistance"),
        ("buff_roided", "Roided", "roided"),
        ("buff_slow_time_inventory", "Inventory Time Slow", "slowTimeInventory"),
        ("buff_unbound", "Unbound", "unbound"),
        ("buff_warming", "Warming", "warming"),
    };

    /// <summary>
    /// Read by both RegisterAllSettings and OnPanelClicked at call time. A value changed after
    /// Awake therefore makes the click load a tag these settings were not registered under. Because
    /// the field is public, an inspector value replaces this default before Awake runs.
    /// </summary>
    public string menuTag = "EndlessSettings";

    /// <summary>
    /// Recomputed on every access, so it reflects whatever perks the combined asset database holds
    /// at that moment. Null entries are dropped and the rest are sorted by title before being keyed
    /// by id. ToDictionary throws if two perks share an id or an id is null. That would abort
    /// RegisterAllSettings after the base and item settings but before any perk, buff or later
    /// setting is registered.
    /// </summary>
    private Dictionary<string, string> startingPerkTitles => 
        CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Where(p => p != null)
            .OrderBy(p => p.title).ToDictionary(p => p.id, p => p.title);

    private void Awake()
    {
        // Searches every descendant of the grandparent, so the manager can sit in a sibling branch
        // of this panel. This requires the object to be at least two levels deep, because
        // transform.parent.parent is dereferenced directly.
        if (menuSettingsManager == null)
        {
            menuSettingsManager = transform.parent.parent.GetComponentInChildren<MenuSettingsManager>();
        }

        if (panelButton == null)
        {
            // GetComponent checks only this GameObject, not its children, so the panel itself must
            // carry the Button when none is assigned.
            panelButton = GetComponent<Button>();
        }

        if (panelButton != null)
        {
            // The button may still be null here if none was assigned or found, in which case no
            // click handler exists.
            panelButton.onClick.AddListener(OnPanelClicked);
        }

        // Runs last in Awake, after the manager lookup above, so the settings exist as soon as
        // this panel is created even if it is never clicked.
        RegisterAllSettings();
    }

    /// <summary>
    /// Public, so it can be called again after Awake, but each call registers every setting anew
    /// with the same keys and defaults.
    /// </summary>
    public void RegisterAllSettings()
    {
        
        // Without a manager nothing is registered and no error is raised, so an unresolved
        // reference shows up only as missing settings.
        if (menuSettingsManager == null) return;

        // Base Settings
        menuSettingsManager.Register(menuTag, "Use Default Transitions And Breakrooms", "use_default_transitions_and_breakrooms", SettingType.Bool, "false", "");

        // Starting Items
        foreach (var entry in startingItemTitles)
        {
            // The label comes from the dictionary value and the key from the dictionary key,
            // matching the title-then-key argument order Register receives throughout.
            menuSettingsManager.Register(menuTag, entry.Value, entry.Key, SettingType.Integer, "0", "STARTING ITEMS");
        }

        // Starting Perks
        foreach (var entry in startingPerkTitles)
        {
            // Perk ids become setting keys and share one key space with the fixed keys in this
            // method. A perk whose id equals another key here would be registered twice under that
            // key.
            menuSettingsManager.Register(menuTag, entry.Value, entry.Key, SettingType.Integer, "0", "STARTING PERKS");
        }

        // Buffs
        foreach (var entry in buffSettings)
        {
            // Buffs default to 0, whereas the Mass values below default to 1.
            menuSettingsManager.Register(menuTag, entry.title, entry.settingName, SettingType.Float, "0", "BUFFS");
        }

        // Mass
        menuSettingsManager.Register(menuTag, "Mass Scaling Mult", "mass_speed_mult", SettingType.Float, "1", "MASS");
        menuSettingsManager.Register(menuTag, "Mass Starting Speed", "mass_start_speed", SettingType.Float, "1", "MASS");
        menuSettingsManager.Register(menuTag, "Mass Acceleration Mult", "mass_accel_mult", SettingType.Float, "1", "MASS");
        
        menuSettingsManager.Register(menuTag, "Rubberband Mult", "mass_rubberband_mult", SettingType.Float, "1", "MASS");
        // The rubberband on/off switch is a separate Bool defaulting to true, independent of its
        // Float multiplier on the line above.
        menuSettingsManager.Register(menuTag, "Enable Rubberband", "mass_rubberband_enabled", SettingType.Bool, "true", "MASS");



        // Breakrooms
        menuSettingsManager.Register(menuTag, "Perk Every X", "breakroom_perk_machine_every", SettingType.Integer, "1", "BREAKROOMS");
        // Breakroom settings come in Every X / After X Integer pairs, one pair per machine. Most
        // pairs default to every 1 after 0. The exceptions are the experimental machine at every
        // 0, the monolith at every 3 after 3, and the bazaar at every 3 after 5.
        menuSettingsManager.Register(menuTag, "Perk After X", "breakroom_perk_machine_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Experimental Every X", "breakroom_experimental_machine_every", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Experimental After X", "breakroom_experimental_machine_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "ATM Every X", "breakroom_atm_every", SettingType.Integer, "1", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "ATM After X", "breakroom_atm_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Vender Every X", "breakroom_vending_every", SettingType.Integer, "1", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Vender After X", "breakroom_vending_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Vender T2 Every X", "breakroom_vending_t2_every", SettingType.Integer, "1", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Vender T2 After X", "breakroom_vending_t2_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Recycler Every X", "breakroom_recycler_every", SettingType.Integer, "1", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Recycler After X", "breakroom_recycler_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Cryo Refueler Every X", "breakroom_cryo_refueler_every", SettingType.Integer, "1", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Cryo Refueler After X", "breakroom_cryo_refueler_after", SettingType.Integer, "0", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Monolith Every X", "breakroom_rho_monolith_every", SettingType.Integer, "3", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Monolith After X", "breakroom_rho_monolith_after", SettingType.Integer, "3", "BREAKROOMS");
        // The Bazaar label is registered under the breakroom_manhole_hatch keys. Label and key are
        // independent strings, so renaming one does not rename the other.
        menuSettingsManager.Register(menuTag, "Bazaar Every X", "breakroom_manhole_hatch_every", SettingType.Integer, "3", "BREAKROOMS");
        menuSettingsManager.Register(menuTag, "Bazaar After X", "breakroom_manhole_hatch_after", SettingType.Integer, "5", "BREAKROOMS");

        // Win Condition
        menuSettingsManager.Register(menuTag, "Campaign Or Challenge Win", "campaign_or_challenge_win", SettingType.Bool, "false", "WIN CONDITION");
        // Each win condition is a Bool switch followed by its amount: cycles as an Integer
        // defaulting to 1, and height as a Float defaulting to 1000.
        menuSettingsManager.Register(menuTag, "Cycles Condition", "cycles_win_enabled", SettingType.Bool, "false", "WIN CONDITION");
        menuSettingsManager.Register(menuTag, "Win After X Cycles", "cycles_win_amount", SettingType.Integer, "1", "WIN CONDITION");
        menuSettingsManager.Register(menuTag, "Height Condition", "height_win_enabled", SettingType.Bool, "false", "WIN CONDITION");
        menuSettingsManager.Register(menuTag, "Win After Climbing X", "height_win_amount", SettingType.Float, "1000", "WIN CONDITION");

        // Fun
        menuSettingsManager.Register(menuTag, "Always Snowing", "fun_always_snowing", SettingType.Bool, "false", "FUN");
        menuSettingsManager.Register(menuTag, "Consumah", "fun_consumah", SettingType.Bool, "false", "FUN");
        menuSettingsManager.Register(menuTag, "Trinket Roaches", "fun_boost_roaches", SettingType.Bool, "false", "FUN");
        menuSettingsManager.Register(menuTag, "All Perks Stack Linearly", "fun_limitless_perks", SettingType.Bool, "false", "FUN");
        menuSettingsManager.Register(menuTag, "Buffs/Debuffs Never End", "fun_limitless_buffs", SettingType.Bool, "false", "FUN");
        // These two keys keep the fun_ prefix but are filed under the ARACHNOPHOBIA section with
        // the unseen_ settings that follow. The section argument, not the key prefix, picks the
        // heading.
        menuSettingsManager.Register(menuTag, "Unseen Tuocs", "fun_unseen_amount", SettingType.Integer, "0", "ARACHNOPHOBIA");
        menuSettingsManager.Register(menuTag, "Unseen Cimim", "fun_cimim_amount", SettingType.Integer, "0", "ARACHNOPHOBIA");


            // Every Bool in this section defaults to true, whereas every Bool registered in FUN
            // and WIN CONDITION defaults to false.
            menuSettingsManager.Register(menuTag, "4d Unseen", "always_see_unseen", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Has Eye", "unseen_has_eye", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Eye Size", "unseen_eye_size", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "General Size", "unseen_general_size", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Use Buttons", "unseen_buttons", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Use Items", "unseen_use_items", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Grab Items", "unseen_grab_items", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Quirks", "unseen_quirks", SettingType.Bool, "true", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Crouch Copy", "unseen_crouch", SettingType.Bool, "true", "ARACHNOPHOBIA");

            // Several settings below form min/max pairs with ordered defaults: leg segments 1 to
            // 5, leg count 5 to 12 with a start of 8, form wait 1 to 5, quirks 1 to 3 and quirk
            // time 18 to 42. Each value is registered separately, and nothing here checks that a
            // min stays at or below its max.
            menuSettingsManager.Register(menuTag, "Leg Length", "unseen_leg_length", SettingType.Float, "14", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Min Leg Segments", "unseen_leg_seg_min", SettingType.Integer, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Max Leg Segments", "unseen_leg_seg_max", SettingType.Integer, "5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Min", "unseen_leg_min", SettingType.Integer, "5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Max", "unseen_leg_max", SettingType.Integer, "12", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Start", "unseen_leg_start", SettingType.Integer, "8", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Form Wait Min", "unseen_leg_form_min", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Form Wait Max", "unseen_leg_form_max", SettingType.Float, "5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Step Time", "unseen_step_time", SettingType.Float, "0.1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Step Gap", "unseen_step_gap", SettingType.Float, "0.28", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Step Count", "unseen_step_count", SettingType.Integer, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tap Time", "unseen_tap_time", SettingType.Float, "0.1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tap Gap", "unseen_tap_gap", SettingType.Float, "0.1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tap Dmg", "unseen_tap_dmg", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Prop Dmg", "unseen_prop_dmg", SettingType.Float, "0.3", "ARACHNOPHOBIA");

            // Speeds, forces and chances are Floats. Every chance default registered here lies
            // between 0 and 1, for example grab 0.8, hostile use 0.7, give 0.5 and button 0.35.
            menuSettingsManager.Register(menuTag, "Move Cap", "unseen_move_cap", SettingType.Float, "28", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Force Per Leg", "unseen_force_per_leg", SettingType.Float, "6", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Patrol Speed", "unseen_patrol_spd", SettingType.Float, "22", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Catch Speed", "unseen_catch_spd", SettingType.Float, "28", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Attack Spweed", "unseen_attack_spd", SettingType.Float, "12", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Grab Chance", "unseen_grab_rate", SettingType.Float, "0.8", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Throw Speed", "unseen_throw_spd", SettingType.Float, "8", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Carry Time", "unseen_carry_time", SettingType.Float, "4", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Carry Speed Mult", "unseen_carry_spd", SettingType.Float, "0.25", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Give Chnce", "unseen_give_rate", SettingType.Float, "0.5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Button Chance", "unseen_button_rate", SettingType.Float, "0.35", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Friend Use Chance", "unseen_friend_use", SettingType.Float, "0.35", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Hostile Use Chance", "unseen_hostile_use", SettingType.Float, "0.7", "ARACHNOPHOBIA");

            menuSettingsManager.Register(menuTag, "Quirk Min", "unseen_quirk_min", SettingType.Integer, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Quirk Max", "unseen_quirk_max", SettingType.Integer, "3", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Quirk Chance", "unseen_quirk_rate", SettingType.Float, "0.65", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Quirk Min Time", "unseen_quirk_min_time", SettingType.Float, "18", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Quirk Max Time", "unseen_quirk_max_time", SettingType.Float, "42", "ARACHNOPHOBIA");

            // Shadow and tendril settings mix Integer counts and sizes, such as shadow size 64, 13
            // frames and tendrils 20 to 32, with Float lengths, thickness and curving.
            menuSettingsManager.Register(menuTag, "Shadow Size", "unseen_shadow_size", SettingType.Integer, "64", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Shadow Frames", "unseen_shadow_frames", SettingType.Integer, "13", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Core Size", "unseen_core_size", SettingType.Float, "0.5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Min", "unseen_tendril_min", SettingType.Integer, "20", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Max", "unseen_tendril_max", SettingType.Integer, "32", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Min Len", "unseen_tendril_min_len", SettingType.Float, "0.48", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Max Len", "unseen_tendril_max_len", SettingType.Float, "3.05", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Thickness", "unseen_tendril_thick", SettingType.Float, "7.5", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Tendril Curving", "unseen_tendril_curve", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Smoothing Passes", "unseen_cell_passes", SettingType.Integer, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Edge Fade (px)", "unseen_edge_fade", SettingType.Float, "1", "ARACHNOPHOBIA");
            menuSettingsManager.Register(menuTag, "Leg Roll Chance", "unseen_leg_roll", SettingType.Float, "0.35", "ARACHNOPHOBIA");
    }

    /// <summary>
    /// Wired to the panel button in Awake and also callable directly. It loads the menu by the same
    /// menuTag used in RegisterAllSettings, and does nothing when no manager was found.
    /// </summary>
    public void OnPanelClicked()
    {
        if (menuSettingsManager != null)
        {
            // Load the menu using the registered tag
            menuSettingsManager.LoadMenu(menuTag, -1);
        }
    }

}
