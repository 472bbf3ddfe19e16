/*
 * Holds the shared state and constants for a crafting system: prefab-name strings and separators
 * for recipe expressions, the recipe list, per-crafter caches and timers, lookup tables, and
 * reflected private fields of game classes. CreateRecipeNote turns a recipe paper and a target
 * item or prop into a note that lists up to five randomly chosen recipes which take or produce the
 * target. StripRecipeQuantity, DescribeRecipeForNote, DescribeRecipeExpression and
 * ReadableRecipeName turn each recipe into readable text for that note. Four nested Harmony
 * patches change runtime behaviour: item hover descriptions, stored per-buff durations and
 * multipliers on buff items, grip gain while eating, and bonuses read from custom item data
 * whenever a hand item initializes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using UnityEngine;

using HarmonyLib;
using BepInEx;


public static partial class AwakenedAmalgamator
{
    // Item prefab names used when constructing and filtering recipes.
    public static string ItemId = "Awakened_Amalgamator";
    /// <summary>
    /// The buff activation patch compares the active item's prefab name against this to decide
    /// whether to read per-buff durations from the item's data strings.
    /// </summary>
    private static string CombinedBuffItemId = "Item_AmalgamatedInjector";
    /// <summary>
    /// DescribeRecipeForNote marks an input naming this prefab as kept, unless the recipe's outputs
    /// include the demalgamator effect.
    /// </summary>
    private static string PestleItemId = "Item_Amalgamate_Pestle";
    private static string TimeReagent = "Item_Time_Reagent";
    private static string PowerReagent = "Item_Power_Reagent";
    private static string MagicReagent = "Item_Magic_Reagent";
    private static string BodyReagent = "Item_Body_Reagent";
    private static string SoulReagent = "Item_Soul_Reagent";
    // Separators used by generated recipe expressions.
    private static string Or = ",";
    private static string And = "+";
    private static string Becomes = "=";
    /// <summary>
    /// Single-character wildcard name, kept alongside the separators.
    /// </summary>
    private static string WildcardName = "*";
    private static string CountOne = ":1";
    private static string CountTwo = ":2";
    private static string CountThree = ":3";
    private static string CountFour = ":4";
    private static string CountFive = ":5";
    private static string CountSix = ":6";
    private static string CountSeven = ":7";
    private static string CountEight = ":8";
    private static string CountNine = ":9";
    private static string CountTen = ":10";
    // Item prefab names shared across many recipes.
    private static string BlinkEye = "Item_BlinkEye";
    // Container leftovers from beans and milk.
    private static string BeansEmpty = "Item_Beans_Eaten";
    private static string MilkEmpty = "Item_Milk_Empty";
    /// <summary>
    /// Some names pass through Quote and others stay bare; DescribeRecipeExpression and
    /// DescribeRecipeForNote trim double quotes from names before any lookup or comparison.
    /// </summary>
    private static string Beans = Quote("Item_Beans");
    private static string Milk = Quote("Item_Milk");
    private static string Meat = "Item_Food_Meat";
    private static string Candy = "Item_CandyCauldron";
    private static string FoodBar = "Item_Food_Bar";
    private static string Injector = "Item_Injector";
    private static string PillBottle = "Item_Pillbottle";
    private static string Wine = Quote("Item_Wine");
    private static string FlareAmmo = "Item_Flaregun_Ammo";
    private static string PowerCell = "Item_Powercell";
    private static string FloppyOne = "Item_Floppy_T1";
    private static string FloppyTwo = "Item_Floppy_T2";
    private static string FloppyThree = "Item_Floppy_T3";
    private static string Note = "Item_Note";
    // Climbing equipment.
    private static string Rebar = Quote("Item_Rebar");
    private static string RebarRope = "Item_RebarRope";
    private static string RebarBone = "Item_Rebar_Bone";
    private static string RebarExplosive = "Item_Rebar_Explosive";
    private static string ReturnRebar = "Item_Artifact_Rebar_Return";
    private static string Piton = Quote("Item_Piton");
    private static string AutoPiton = "Item_AutoPiton";
    private static string GrapplePiton = "Item_GrapplePiton";
    private static string Flaregun = Quote("Item_Flaregun");
    private static string Handgun = Quote("Item_Handgun");
    private static string Cryogun = Quote("Item_Cryogun");
    private static string RhoStone = "Item_RhoStone";
    private static string Cleaver = "Item_Cleaver";
    private static string Rapier = "Item_Artifact_Rapier";
    private static string Glove = "Item_Artifact_EVAGlove";
    private static string Translocator = "Item_Artifact_Translocator";
    private static string Timepiece = "Item_Artifact_Timepiece";
    private static string Remote = "Item_Artifact_Remote";
    private static string Scanner = "Item_EntityScanner";
    private static string Brick = "Item_Rubble";
    private static string RoachRuby = "Denizen_Roach_Flying_Ruby";
    private static string RoachGold = "Denizen_Roach_Gold";
    private static string RoachLemon = "Denizen_Roach_Lemon";
    private static string RoachPlatinum = "Denizen_Roach_Platinum";
    private static string RoachRed = "Denizen_Roach_Explosive";
    private static string Grub = "Denizen_SlugGrub";
    private static string GrubSister = "Denizen_Grub_Sister";
    // Tools and ammunition.
    private static string Hammer = "Item_Hammer";
    private static string Pipewrench = "Item_Pipewrench";
    private static string Ammo10mm = "Item_10mm_Ammo";
    private static string Flashlight = "Item_Flashlight";
    // Trinkets.
    private static string TrinketCarabiner = "Item_Trinket_Carabiner";
    private static string TrinketHeadlamp = "Item_Trinket_Headlamp";
    private static string TrinketChalk = "Item_Trinket_Chalk";
    private static string TrinketClimbingShoes = "Item_Trinket_ClimbingShoes";
    private static string TrinketCalmingBuddy = "Item_Trinket_CalmingBuddy";
    private static string TrinketEmployeeId = "Item_Trinket_EmployeeID";
    private static string TrinketHelmet = "Item_Trinket_Helmet";
    private static string TrinketMassDamper = "Item_Trinket_MassDamper";
    private static string TrinketMoonRock = "Item_Trinket_MoonRock";
    private static string TrinketNugget = "Item_Trinket_Nugget";
    private static string TrinketPhotoHome = "Item_Trinket_PhotoOfHome";
    private static string TrinketRhoAmulet = "Item_Trinket_RhoAmulet";
    private static string BarnacleHook = "Item_BarnacleHook";
    private static string PeripheryBeans = "Item_Beans_Periphery";
    /// <summary>
    /// Two prefab names joined with the Or separator, so as one expression it offers either empty
    /// container; DescribeRecipeExpression splits on commas and renders it as "empty bean can /
    /// empty milk carton".
    /// </summary>
    private static string Scrap = "Item_Beans_Eaten,Item_Milk_Empty";
    /// <summary>
    /// Bare counterpart of Rebar, which passes through Quote.
    /// </summary>
    private static string CommonRebar = "Item_Rebar";
    public static string StudentSettingId = "Student";
    /// <summary>
    /// Colour multiplication scales every component, alpha included, so this is (1.92, 0.72, 3.12,
    /// 4): values above 1 that only an HDR-capable material shows as extra brightness.
    /// </summary>
    private static readonly UnityEngine.Color PurpleTint = new UnityEngine.Color(0.48f, 0.18f, 0.78f) * 4f;
    /// <summary>
    /// Moves 75% of the way from white to PurpleTint; for red, 1 + (1.92 - 1) * 0.75 = 1.69, and
    /// likewise green 0.79 and blue 2.59.
    /// </summary>
    private static readonly UnityEngine.Color SpritePurpleTint = UnityEngine.Color.Lerp(UnityEngine.Color.white, PurpleTint, 0.75f);
    /// <summary>
    /// Every registered recipe; CreateRecipeNote scans the whole list each time a note is made.
    /// </summary>
    private static readonly List<AwakenedAmalgamator.CombinationRecipe> Recipes = new List<AwakenedAmalgamator.CombinationRecipe>();
    /// <summary>
    /// Keyed by the crafter instance, so each crafter keeps its own timer, match cache and ignored
    /// prop collisions.
    /// </summary>
    private static readonly Dictionary<HandItem_Crafter, float> CraftTimers = new Dictionary<HandItem_Crafter, float>();
    private static readonly Dictionary<HandItem_Crafter, CraftMatchCache> CraftMatches = new Dictionary<HandItem_Crafter, CraftMatchCache>();
    /// <summary>
    /// Inner map keyed by a long, with one collider pair (prop and player) per entry.
    /// </summary>
    private static readonly Dictionary<HandItem_Crafter, Dictionary<long, CollisionPair>> IgnoredPropCollisions = new Dictionary<HandItem_Crafter, Dictionary<long, CollisionPair>>();
    /// <summary>
    /// Pairs a HandItem subtype with the function that combines held entities of that type.
    /// </summary>
    private static readonly List<CombinableItemType> CombinableItemTypes = new List<CombinableItemType>();
    private static readonly List<BuffContainer> CraftBuffPerks = new List<BuffContainer>();
    /// <summary>
    /// Set semantics: adding an id that is already active does nothing.
    /// </summary>
    private static readonly HashSet<string> ActiveCraftBuffIds = new HashSet<string>();
    private static readonly List<string> StudentRecipeBlacklist = new List<string>();
    /// <summary>
    /// Note texts kept verbatim, including their CRLF line breaks and trailing indentation.
    /// </summary>
    private static readonly List<string> StudentNoteTexts = new List<string> { 
        "\r\nReagents:\r\nTime\r\nPower\r\nMagic\r\nBody\r\n\r\nSoul?\r\n        ",
        "\r\nThe Pestle can do more than \r\ndeconstruct items into Reagents\r\n        " };
    /// <summary>
    /// Resolved once during static initialization; these name private members of game types, so
    /// reads and writes go through FieldInfo rather than direct access.
    /// </summary>
    private static readonly FieldInfo PickedUpEntitiesField = AccessTools.Field(typeof(HandItem_Crafter), "pickedupEntities");
    private static readonly FieldInfo CrafterIsPickingUpField = AccessTools.Field(typeof(HandItem_Crafter), "isPickingUp");
    private static readonly FieldInfo EntityGrapplersField = AccessTools.Field(typeof(GameEntity), "grapplers");
    private static readonly FieldInfo CraftTimerField = AccessTools.Field(typeof(HandItem_Crafter), "craftTimer");
    private static readonly FieldInfo ShootAmmoField = AccessTools.Field(typeof(HandItem_Shoot), "ammo");

	/// <summary>
	/// Needs one matched entity that matches "hand:recipepaper" and one target (either matching
	/// "hand:recipetarget" or a CL_Prop without an Item_Object); otherwise returns null and nothing
	/// is created.
	/// </summary>
	private static GameEntity CreateRecipeNote(List<GameEntity> matched, Vector3 location)
    {
        Item_Object recipePaper = null;
        GameEntity recipeTarget = null;
        foreach (GameEntity entity in matched)
        {
            // A null entry yields a null item and can only become the paper or target if
            // MatchesInput accepts null.
            Item_Object item = entity == null ? null : entity.GetComponent<Item_Object>();
            // If several entities qualify, the last one in the list wins for each role.
            if (MatchesInput("hand:recipepaper", entity)) recipePaper = item;
            else if (MatchesInput("hand:recipetarget", entity) || entity != null && entity.GetComponent<CL_Prop>() != null && item == null) recipeTarget = entity;
        }
        // Without both a paper and a target there is nothing to describe, so no note is made.
        if (recipePaper == null || recipeTarget == null) return null;

        Item_Object targetItem = recipeTarget.GetComponent<Item_Object>();
        // Props are named from their GameObject name with "(Clone)" removed; for example
        // "Prop_Crate(Clone)" becomes "Prop_Crate" and then "Crate".
        string targetName = targetItem == null
            ? ReadableRecipeName(recipeTarget.name.Replace("(Clone)", "").Trim())
            : RecipeItemDisplayName(targetItem.itemData);
        // This output string lets the loop below also find recipes that produce the target, not
        // only those that consume it.
        string targetOutput = targetItem == null
            ? PropOutput(recipeTarget.name.Replace("(Clone)", "").Trim())
            : ItemOutput(targetItem.itemData.prefabName);

        List<string> descriptions = new List<string>();
        foreach (CombinationRecipe recipe in Recipes)
        {
            // Recipes whose outputs include the note effect are left out, so a note never lists
            // how notes are made.
            if (Array.IndexOf(recipe.Outputs, "effect:recipe_note") >= 0) continue;
            bool matches = false;
            foreach (string input in recipe.Inputs)
            {
                // Quantity prefixes such as "many:" are stripped so MatchesInput sees only the
                // type and expression.
                string stripped = StripRecipeQuantity(input, out _);
                if (MatchesInput(stripped, recipeTarget)) matches = true;
            }
            foreach (string output in recipe.Outputs)
            {
                // A whole-string, case-insensitive comparison against each recipe output.
                if (output.Equals(targetOutput, StringComparison.OrdinalIgnoreCase)) matches = true;
            }
            if (!matches) continue;
            string description = DescribeRecipeForNote(recipe);
            // Identical descriptions from different recipes appear only once.
            if (!descriptions.Contains(description)) descriptions.Add(description);
        }

        // Random.Range with integers excludes its upper bound, so with 3 descriptions this picks
        // 1, 2 or 3, and never more than 5.
        int listedCount = descriptions.Count == 0 ? 0 : UnityEngine.Random.Range(1, Mathf.Min(5, descriptions.Count) + 1);
        StringBuilder noteText = new StringBuilder(targetName).Append(" recipes\n\n");
        for (int i = 0; i < listedCount; i++)
        {
            // Removing each picked entry makes the picks draw without replacement, so no line
            // repeats on one note.
            int index = UnityEngine.Random.Range(0, descriptions.Count);
            noteText.Append(i + 1).Append(". ").Append(descriptions[index]).Append("\n\n");
            descriptions.RemoveAt(index);
        }
        if (listedCount == 0) noteText.Append("No recorded recipes for this object.");

        return CreateModifiedItem(recipePaper, location, output =>
        {
            // Data modules are cleared before the text is written, so the new note carries none of
            // the paper's own modules.
            output.itemData.dataModules = new List<Item_Data>();
            output.itemData.SetFirstDataStringsofType("text", noteText.ToString());
            output.itemData.itemName = targetName + " Recipe Notes";
            // Custom-data marker identifying the item as a generated recipe note.
            SetCustomData(output.itemData, "AwakenedRecipeNote", "1");
        }, false);
    }

    /// <summary>
    /// Consumes at most one prefix: "many2:" gives "2+", "many:" gives "Any number of", "pairs:"
    /// gives "An even number of". For example "many2:item:X" returns "item:X".
    /// </summary>
    private static string StripRecipeQuantity(string input, out string quantity)
    {
        quantity = null;
        string stripped = input;
        // Consume the quantity marker before reading the input type.
        if (stripped.StartsWith("many2:", StringComparison.OrdinalIgnoreCase))
        {
            // Six characters is the length of "many2:"; the other Substring calls likewise cut
            // exactly their own prefix.
            stripped = stripped.Substring(6);
            quantity = "2+";
        }
        else if (stripped.StartsWith("many:", StringComparison.OrdinalIgnoreCase))
        {
            stripped = stripped.Substring(5);
            quantity = "Any number of";
        }
        else if (stripped.StartsWith("pairs:", StringComparison.OrdinalIgnoreCase))
        {
            stripped = stripped.Substring(6);
            quantity = "An even number of";
        }
        // GetInputCount may rewrite stripped again; its count becomes the quantity text only when
        // no prefix set one.
        int count = GetInputCount(stripped, out stripped);
        if (quantity == null) quantity = count.ToString();
        return stripped;
    }

    /// <summary>
    /// Produces "quantity input + ... = output + ...", with inputs in recipe order and each input
    /// tagged " (kept)" when it is preserved.
    /// </summary>
    private static string DescribeRecipeForNote(CombinationRecipe recipe)
    {
        List<string> inputs = new List<string>();
        foreach (string input in recipe.Inputs)
        {
            string stripped = StripRecipeQuantity(input, out string quantity);
            // Text before the first colon is the type, and "item" is assumed when there is none;
            // "prop:Crate" gives type "prop" and expression "Crate".
            int split = stripped.IndexOf(':');
            string type = split < 0 ? "item" : stripped.Substring(0, split);
            string expression = split < 0 ? stripped : stripped.Substring(split + 1);
            string description = DescribeRecipeExpression(type, expression);
            // PreservedInputs is matched against the raw input, prefix included, and the pestle
            // counts as kept unless the recipe produces the demalgamator.
            bool preserved = Array.IndexOf(recipe.PreservedInputs, input) >= 0
                || expression.Trim('"') == PestleItemId && Array.IndexOf(recipe.Outputs, "effect:demalgamator") < 0;
            if (preserved) description += " (kept)";
            inputs.Add(quantity + " " + description);
        }

        Dictionary<string, int> outputCounts = new Dictionary<string, int>();
        foreach (string item in recipe.Outputs)
        {
            int split = item.IndexOf(':');
            string type = split < 0 ? "item" : item.Substring(0, split);
            string expression = split < 0 ? item : item.Substring(split + 1);
            string description = DescribeRecipeExpression(type, expression);
            // Outputs with equal descriptions collapse into one count, so two identical item
            // outputs render once with a leading "2 ".
            outputCounts[description] = outputCounts.TryGetValue(description, out int count) ? count + 1 : 1;
        }
        List<string> outputs = new List<string>();
        foreach (KeyValuePair<string, int> item in outputCounts)
        {
            outputs.Add((item.Value > 1 ? item.Value.ToString() + " " : "") + item.Key);
        }

        return string.Join(" + ", inputs) + " = " + string.Join(" + ", outputs);
    }

    /// <summary>
    /// "hand" and "effect"/"func" keywords map to fixed phrases; anything else, including an
    /// unknown hand keyword, falls through to a comma-separated list of choices joined with " / ".
    /// </summary>
    private static string DescribeRecipeExpression(string type, string expression)
    {
        if (type == "hand")
        {
            switch (expression)
            {
                case "buff": return "buff item";
                case "foodbuff": return "food with a buff";
                case "uses": return "item with limited uses";
                case "oneshotshoot": return "single-use projectile item";
                case "reloadshoot": return "reloadable weapon";
                case "recoilshoot": return "weapon with recoil";
                case "trinket": return "trinket";
                case "nontrinket": return "non-trinket item";
            }
        }
        if (type == "effect" || type == "func")
        {
            switch (expression)
            {
                case "time_uses": return "item with more uses";
                case "time_shoot_uses": return "projectile item with increased capacity";
                case "time_shoot_reload": return "reloaded weapon";
                case "time_shoot_double": return "weapon with doubled ammunition capacity";
                case "time_buff_duration": return "item with longer buffs";
                case "power_buff_values": return "item with stronger buffs";
                case "power_recoil": return "weapon with increased recoil";
                case "grapple_reach": return "grapple piton with more reach";
                case "magic_range": return "item with increased range";
                case "magic_dash": return "rapier with increased dash force";
                case "magic_recoil": return "return rebar with increased recoil";
                case "soul_no_overheat": return "return rebar without overheating";
                case "soul_dash": return "rapier without repeated dash cooldown";
                case "soul_autoreload": return "weapon that reloads automatically";
                case "soul_recharge": return "artifact with faster recharge";
                case "soul_item_return": return "item that returns after destruction";
                case "soul_trinket_triplicate": return "three copies of the trinket";
                case "body_buff_perk": return "crafting buff perk";
                case "combine_buff_items": return "syringe containing the combined buffs";
                case "yellow_pitons": return "twice as many jump-boost pitons";
                case "reach_pills": return "reach pills";
                case "rabbit_injectors":
                case "rabbit_ammo_injectors": return "rabbit injectors";
                case "green_blink_eye": return "green blink eye with ten times the uses and one tenth the range";
                case "demalgamator": return "Demalgamator";
                case "variant_anchor": return "Anchor Bar";
                case "variant_grip": return "Grip Bar";
                case "variant_moon": return "Moon Pills";
                case "variant_air": return "Air Injector";
                case "variant_shell": return "Shell Bar";
                case "variant_runner": return "Runner Pills";
                case "variant_rest": return "Rest Pills";
                case "random_trinket": return "random trinket";
                case "vending_stock_10": return "random vending stock worth 10 roaches";
                case "vending_stock_15": return "random vending stock worth 15 roaches";
                default:
                    // Unlisted variant effects drop the eight-character "variant_" prefix, so
                    // "variant_foo_bar" is shown as "foo bar".
                    if (expression.StartsWith("variant_", StringComparison.Ordinal)) expression = expression.Substring(8);
                    return ReadableRecipeName(expression);
            }
        }
        List<string> choices = new List<string>();
        foreach (string choice in SplitExpression(expression, ','))
        {
            string name = choice.Trim().Trim('"');
            // Only the "item" type looks up a prefab for its display name; other types, or names
            // with no prefab, use the cleaned prefab name.
            if (type == "item")
            {
                Item_Object item = CL_AssetManager.GetItemObjectPrefab(name, "");
                if (item != null && item.itemData != null)
                {
                    choices.Add(RecipeItemDisplayName(item.itemData));
                    continue;
                }
            }
            choices.Add(ReadableRecipeName(name));
        }
        return string.Join(" / ", choices);
    }

    /// <summary>
    /// Replace removes these fragments anywhere in the name, not only at its start:
    /// "Item_Artifact_Rapier" becomes "Rapier", and "Denizen_Roach_Gold" becomes "Roach Gold".
    /// </summary>
    private static string ReadableRecipeName(string name)
    {
        return name.Replace("Item_", "").Replace("Prop_", "").Replace("Denizen_", "").Replace("DEN_", "").Replace("Artifact_", "").Replace("_", " ");
    }

    /// <summary>
    /// Empty containers get fixed descriptive names; every other item uses its own itemName.
    /// </summary>
    private static string RecipeItemDisplayName(Item item)
    {
        if (item.prefabName == BeansEmpty) return "empty bean can";
        if (item.prefabName == MilkEmpty) return "empty milk carton";
        return item.itemName;
    }

    private static readonly string[] HolidayItemIds =
    {
        "Item_Piton_Holiday",
        "Item_Rebar_Holiday",
        "Item_RebarRope_Holiday",
        "Denizen_SlugGrub_Christmas",
    };

    /// <summary>
    /// A static 128-slot collider buffer and a static handhold set, shared by all code that uses
    /// them.
    /// </summary>
    private static readonly Collider[] nearbyPitonColliders = new Collider[128];
    private static readonly HashSet<CL_Handhold> nearbyPitons = new HashSet<CL_Handhold>();

    /// <summary>
    /// Keys are custom item-data keys, several of which the initialize patch below reads, paired
    /// with the label shown for each.
    /// </summary>
    private static readonly Dictionary<string, string> ModificationLabels = new Dictionary<string, string>
    {
        { "AwakenedUsesBonus", "Extra uses" },
        { "AwakenedReachBonus", "Extra grapple reach (meters)" },
        { "AwakenedAmmoCapacity", "Added ammunition capacity" },
        { "AwakenedRangeMultiplier", "Range multiplier" },
        { "AwakenedDashMultiplier", "Dash force multiplier" },
        { "AwakenedBuffValueMultiplier", "Buff strength multiplier" },
        { "AwakenedRechargeMultiplier", "Recharge speed multiplier" },
        { "AwakenedPitonJumpBoost", "Handhold jump boost" },
    };

    /// <summary>
    /// Ordinal comparison, so keys match only with exact case.
    /// </summary>
    private static readonly Dictionary<string, GameObject> CraftedPropPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

    /// <summary>
    /// Whole-number prices keyed by prefab name; the vending_stock_10 and vending_stock_15 effects
    /// are described as stock worth 10 or 15 roaches.
    /// </summary>
    private static readonly Dictionary<string, int> SupplyCrateVendingPrices = new Dictionary<string, int>
    {
        { "Item_Piton", 1 },
        { "Item_Rebar", 3 },
        { "Item_RebarRope", 5 },
        { "Item_Rubble", 1 },
        { "Item_Beans", 2 },
        { "Item_Injector", 8 },
        { "Item_Pillbottle", 5 },
        { "Item_Rebar_Explosive", 6 },
        { "Denizen_SlugGrub", 7 },
        { "Item_AutoPiton", 3 },
        { "Item_Food_Bar", 6 },
        { "Item_Flaregun_Ammo", 3 },
        { "Item_Flaregun", 8 },
        { "Item_BlinkEye", 8 },
        { "Item_Bandage", 5 },
        { "Item_10mm_Ammo", 3 },
        { "Item_GrapplePiton", 8 },
    };

    /// <summary>
    /// Inputs may carry a quantity prefix, then an optional "type:" part, then an expression;
    /// outputs use the same "type:expression" form, and a bare output counts as an item.
    /// </summary>
    public sealed class CombinationRecipe
    {
        public string Id;
        public string[] Inputs;
        public string[] Outputs;
        public string[] ReservedInputs;
        public Action<Vector3> CreateFunction;
        public int InputCount;
        public int RegistrationOrder;
        public int Priority;
        public string[] PreservedInputs;
        public Func<List<GameEntity>, Vector3, GameEntity> SpecialCreate;
    }

    /// <summary>
    /// Cached result of matching what a crafter holds against a recipe, kept per crafter in
    /// CraftMatches.
    /// </summary>
    public sealed class CraftMatchCache
    {
        public List<GameEntity> Held;
        public CombinationRecipe Recipe;
        public List<GameEntity> Matched;
        public Func<List<GameEntity>, Vector3, GameEntity> CombineFunction;
        public Func<List<GameEntity>, Vector3, GameEntity> SpecialCreate;
    }

    private sealed class CombinableItemType
    {
        public Type HandItemType;
        public Func<List<GameEntity>, Vector3, GameEntity> CombineFunction;
    }

    private sealed class CollisionPair
    {
        public Collider Prop;
        public Collider Player;
    }

    /// <summary>
    /// As a postfix it runs after the original OnHover, so its description is set last; a
    /// modification description takes priority, then the crafting description, and an empty result
    /// leaves the text alone.
    /// </summary>
    [HarmonyPatch(typeof(Item_Object), "OnHover")]
    private static class CraftingItemHoverDescriptionPatch
    {
        private static void Postfix(Item_Object __instance)
        {
            if (__instance == null || __instance.itemData == null || CL_UIManager.instance == null) return;
            string description = GetModificationDescription(__instance.itemData)
                ?? GetCraftingItemDescription(__instance.itemData.prefabName);
            if (!string.IsNullOrEmpty(description)) CL_UIManager.instance.SetDescription(description);
        }
    }

		[HarmonyPatch(typeof(HandItem_Buff), "Activate")]
		private static class AmalgamatedBuffDurationPatch
		{
			private static void Postfix(HandItem_Buff __instance)
			{
        if (__instance == null || __instance.item == null) return;
        // Only the combined injector carries stored per-buff durations; every other buff item
        // skips straight to ApplyInfusedBuffDuration.
        if (__instance.item.prefabName == CombinedBuffItemId && __instance.item.data != null)
        {
            List<BuffContainer> combinedBuffs = new List<BuffContainer>();
            if (__instance.buff != null) combinedBuffs.Add(__instance.buff);
            if (__instance.secondaryBuffs != null) combinedBuffs.AddRange(__instance.secondaryBuffs);
            foreach (string data in __instance.item.data)
            {
                // Entries look like "AwakenedBuffDuration=speed=30": the second '=' is searched
                // for after the prefix, giving id "speed" and duration 30.
                if (data == null || !data.StartsWith("AwakenedBuffDuration=", StringComparison.Ordinal)) continue;
                int split = data.IndexOf('=', "AwakenedBuffDuration=".Length);
                // Invariant culture, so "12.5" parses the same whatever the player's locale.
                if (split < 0 || !float.TryParse(data.Substring(split + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float duration)) continue;
                string buffId = data.Substring("AwakenedBuffDuration=".Length, split - "AwakenedBuffDuration=".Length);
                foreach (BuffContainer buff in combinedBuffs)
                {
                    if (buff != null && buff.id == buffId)
                    {
                        SetAppliedBuffTime(buff, duration);
                        // Only the first buff with a matching id gets the duration.
                        break;
                    }
                }
            }
        }
        // Runs for every buff item, whether or not it is the combined injector.
        ApplyInfusedBuffDuration(__instance, __instance.buff, __instance.secondaryBuffs);
			}
		}

    [HarmonyPatch(typeof(HandItem_Food), "Eat")]
    private static class InfusedFoodBuffDurationPatch
    {
        /// <summary>
        /// NaN marks "not touched" because any real grip amount could be valid; only when
        /// HasStudentPerk accepts the player is grip gain saved and set to zero for the duration of
        /// Eat.
        /// </summary>
        private static void Prefix(HandItem_Food __instance, ref float __state)
        {
            __state = float.NaN;
            ENT_Player player = __instance == null || __instance.hand == null
                ? null : __instance.hand.GetPlayer();
            if (!HasStudentPerk(player)) return;

            __state = __instance.gripAmountAdded;
            __instance.gripAmountAdded = 0f;
        }

        private static void Postfix(HandItem_Food __instance, float __state)
        {
            if (__instance != null && !float.IsNaN(__state))
            {
                // Restores the saved grip amount so the zeroing applies to this one Eat call only.
                __instance.gripAmountAdded = __state;
            }
            ApplyInfusedFoodDuration(__instance);
        }

        /// <summary>
        /// Runs even when Eat throws, where Postfix would not, so the grip amount is always
        /// restored; returning __exception rethrows the original error unchanged.
        /// </summary>
        private static Exception Finalizer(HandItem_Food __instance, float __state, Exception __exception)
        {
            if (__instance != null && !float.IsNaN(__state))
            {
                __instance.gripAmountAdded = __state;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(HandItem), "Initialize")]
	private static class InfusedHandItemPatch
	{
		/// <summary>
		/// Reads bonuses from the item's custom data and applies them to the new hand item; values
		/// at or below their thresholds leave the item unchanged.
		/// </summary>
		private static void Postfix(HandItem __instance, Item i, ENT_Player.Hand h)
		{
			if (__instance == null || i == null || i.data == null) return;
			float buffMultiplier = 1f;
			// TryParse sets its out value to 0 on failure, so missing or unreadable data gives 0
			// here rather than the 1 assigned above, and fails the check below.
			float.TryParse(GetCustomData(i, "AwakenedBuffValueMultiplier"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out buffMultiplier);
			// The applied flag is written into the item's data, so later Initialize calls for the
			// same Item do not scale its buffs again.
			if (buffMultiplier > 1f && GetCustomData(i, "AwakenedBuffValueApplied") != "1")
			{
				HandItem_Buff buffHandItem = __instance as HandItem_Buff;
				if (buffHandItem != null)
				{
					ScaleBuffValues(buffHandItem.buff, buffMultiplier);
					if (buffHandItem.useSecondaryBuffs && buffHandItem.secondaryBuffs != null)
                    {
                        foreach (BuffContainer buff in buffHandItem.secondaryBuffs) ScaleBuffValues(buff, buffMultiplier);
                    }
				}
                else
                {
                    HandItem_Food foodHandItem = __instance as HandItem_Food;
					if (foodHandItem != null && foodHandItem.useBuff)

						ScaleBuffValues(foodHandItem.buff, buffMultiplier);
                }
				// The flag is set even when the hand item is neither a buff nor a food item.
				SetCustomData(i, "AwakenedBuffValueApplied", "1");
			}
			// The reach bonus goes to a grapple shooter first, or else to a grappling hook, and
			// has no applied flag.
			int reachBonus = ParseDataInt(i, "AwakenedReachBonus");
			if (reachBonus > 0 && __instance is HandItem_Shoot_Grapple grapple)
				grapple.maxProjectileRange += reachBonus;
			else if (reachBonus > 0 && __instance is HandItem_GrapplingHook hook)
				hook.grappleDistance += reachBonus;

			float rangeMultiplier = ParseCustomFloat(i, "AwakenedRangeMultiplier");
			if (rangeMultiplier > 1f)
			{
				// A grapple's range is raised by the reach bonus first and then multiplied, so 20
				// with +5 and 1.5 gives 37.5.
				if (__instance is HandItem_Shoot_Grapple rangedGrapple) rangedGrapple.maxProjectileRange *= rangeMultiplier;
				else if (__instance is HandItem_BlinkEye blink) blink.blinkDistance *= rangeMultiplier;
			}
			float dashMultiplier = ParseCustomFloat(i, "AwakenedDashMultiplier");
			if (dashMultiplier > 1f && __instance is HandItem_Melee_Rapier rapier) rapier.dashForce *= dashMultiplier;
			// With the dash-cooldown flag, charging the rapier costs no strain.
			if (__instance is HandItem_Melee_Rapier rapierStrain && SoulPatchData.HasFlag(i, "AwakenedDashCooldown")) rapierStrain.strainOnCharge = 0f;
			float recoilMultiplier = ParseCustomFloat(i, "AwakenedRecoilMultiplier");
			// Normal and power recoil use separate keys and flags, so both can apply; 1.5 and 2
			// together multiply recoil by 3.
			if (recoilMultiplier > 1f && __instance is HandItem_Shoot shootWithRecoil && GetCustomData(i, "AwakenedRecoilApplied") != "1")
			{
				shootWithRecoil.recoil *= recoilMultiplier;
				SetCustomData(i, "AwakenedRecoilApplied", "1");
			}
			float powerRecoilMultiplier = ParseCustomFloat(i, "AwakenedPowerRecoilMultiplier");
			if (powerRecoilMultiplier > 1f && __instance is HandItem_Shoot powerShoot && GetCustomData(i, "AwakenedPowerRecoilApplied") != "1")
			{
				powerShoot.recoil *= powerRecoilMultiplier;
				SetCustomData(i, "AwakenedPowerRecoilApplied", "1");
			}
			float autoReload = ParseCustomFloat(i, "AwakenedAutoReload");
			if (autoReload > 0f && __instance is HandItem_Shoot shootReload)
			{
				if (shootReload.item.prefabName == "Item_Handgun" || shootReload.item.prefabName == "Item_Cryogun")
				{
					// The handgun and cryogun lose half their capacity when they auto-reload, with
					// a floor of 1: 8 becomes 4, and 1 stays 1.
					shootReload.maxAmmo = Mathf.Max(1, shootReload.maxAmmo / 2);
					if (shootReload.fillAmountPerAmmo > 0) shootReload.fillAmountPerAmmo = Mathf.Max(1, shootReload.fillAmountPerAmmo / 2);
				}
				// An existing AutoReloadHandItem is reused rather than duplicated; its target and
				// interval are refreshed on each initialize.
				AutoReloadHandItem auto = __instance.GetComponent<AutoReloadHandItem>();
				if (auto == null) auto = __instance.gameObject.AddComponent<AutoReloadHandItem>();
				auto.Shoot = shootReload;
                auto.Interval = autoReload;
			}
		}
	}
}
