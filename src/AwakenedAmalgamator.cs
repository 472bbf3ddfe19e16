/*
 * Builds the Awakened Amalgamator's crafting tables and the runtime pieces its custom items and
 * perks need. RegisterAllRecipes runs once and fills Recipes from shorthand strings and from
 * explicit input and output arrays, then sorts the list so recipes with more inputs come first.
 * Shorthand text flows through ParseRecipeShorthandItems and RegisterFixedRecipe, which prefixes
 * bare outputs with "item:" before RegisterRecipe stores them. The Student perk's craft reward
 * keeps a rotating blacklist of at most three recipe ids. RegisterCombinableItemType keeps one
 * combine function per hand item type and clears CraftMatches whenever the registrations change.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using System.Collections.Generic;
using TMPro;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class AwakenedAmalgamator
{
    /// <summary>
    /// Prefixes put in front of ids to tag recipe inputs and outputs; ItemInput and itemOutput hold
    /// the same text.
    /// </summary>
    private const string ItemInput = "item:";
    private const string itemOutput = "item:";
    private const string denizenOutput = "den:";
    private const string FunctionOutput = "func:";
    private const string StudentPerkId = "student_amalgamator_perk";
    private const string CraftBuffPerkId = "amalgamator_craft_buff_perk";
    /// <summary>
    /// Pickup-block tag string; its text must stay the same wherever it is set and checked, or the
    /// block stops matching.
    /// </summary>
    private const string RatKingPickupBlockTag = "AwakenedAmalgamatorNoPickup";
    private static Perk studentPerk;
    private static bool recipesRegistered;
    private static CombinationRecipe RatKingFallbackRecipe;
    private static bool assetRegistered;
    private static bool combinedBuffAssetRegistered;
    private static bool cubeItemsRegistered;
    /// <summary>
    /// ThreadStatic gives each thread its own copy, and with no initializer every thread starts at
    /// false.
    /// </summary>
    [System.ThreadStatic]
    private static bool allowAwakenedCraftingWithInventoryOpen;
    /// <summary>
    /// Built lazily by CreateCubeSprite the first time a cube-style hand item is cloned, then
    /// reused for later items.
    /// </summary>
    private static Sprite cubeHandSprite;
    private static Shader cubeShader;
    private static Texture2D cubeNoiseTexture;
    private static HandItem amalgamatorSpriteTemplate;
    private const string DemalgamatorId = "Item_Demalgamator";
    private static float nextPitonHammerTime;
    private const string propInput = "prop:";
    private const string LargeMetalCrateId = "Prop_Crate_Metal_Large_Amalgamated";
    private const string MusicRadioItemId = "Item_Radio";
    /// <summary>
    /// Prop name patterns; several prefixes can be listed with commas, as in WoodenCrateProps, and
    /// some carry a ';!' part, as BarrelProps and RadioProps do, alongside a separate entry for the
    /// matching variant.
    /// </summary>
    private const string WoodenCrateProps = "Prop_Crate_Small_,Prop_Crate_Large_";
    private const string MetalCrateProps = "Prop_Crate_Metal_Small_";
    private const string BarrelProps = "Prop_Barrel_;!Explosive";
    private const string ExplosiveBarrelProps = "Prop_Barrel_Explosive";
    private const string BookProps = "Prop_Book_";
    private const string BookcaseProps = "Prop_BookcaseMedium_";
    private const string BowlingBallProps = "Prop_Bowling_Ball";
    private const string BowlingPinProps = "Prop_Bowling_Pin";
    private const string BriefcaseProps = "Prop_Briefcase";
    private const string BunsenBurnerProps = "Prop_BunsenBurner_";
    private const string CalculatorProps = "Prop_calculator_";
    private const string CardboardBoxProps = "Prop_Cardboard_Box_";
    private const string CassettePlayerProps = "Prop_CassettePlayer";
    private const string ChairProps = "Prop_Chair_";
    private const string CoffeeBrewProps = "Prop_Coffee_brew_";
    private const string CoffeePotProps = "Prop_CoffeePot_";
    private const string ComputerProps = "Prop_Computer_Desktop_";
    private const string DeskLampProps = "Prop_DeskLamp_";
    private const string FilingCabinetProps = "Prop_FilingCabinet_";
    private const string MediumPlantProps = "Prop_MediumPlantpot_";
    private const string MicroscopeProps = "Prop_Microscope_";
    private const string MugProps = "Prop_Mug_";
    private const string OfficeChairProps = "Prop_OfficeChair_";
    private const string PlankProps = "Prop_Plank_";
    private const string RadioProps = "Prop_Radio;!Artifact";
    private const string AnomalousRadioProps = "Prop_Radio_Artifact";
    private const string ShroompodProps = "Prop_Shroompod_Explosive";
    private const string ScientificEquipmentProps = "Prop_SientificEquipment_";
    private const string SofaProps = "Prop_Sofa_";
    private const string TableProps = "Prop_Table_Wood_";
    private const string TallPlantProps = "Prop_TallPlantpot_";
    private const string TelevisionProps = "Prop_tv_";
    private const string VentCoverProps = "Prop_VentCover_";
    private const string WaterCoolerProps = "Prop_waterCooler";

    /// <summary>
    /// The char plus string concatenation gives a string, so Quote("abc") returns "abc" wrapped in
    /// double quotes, and a null argument gives just the two quote marks.
    /// </summary>
    public static string Quote(string s)
    {
        return '"' + s + '"';
    }

    /// <summary>
    /// Returns a prefab only for the nine custom ids listed: the item, combined buff item, cube
    /// base, pestle and the five reagents. Any other name gives null without a lookup.
    /// </summary>
    private static Item_Object GetRuntimeItemPrefab(string prefabName)
    {
        if (prefabName != ItemId
            && prefabName != CombinedBuffItemId
            && prefabName != "Item_Amalgamate_CubeBase"
            && prefabName != PestleItemId
            && prefabName != TimeReagent
            && prefabName != PowerReagent
            && prefabName != MagicReagent
            && prefabName != BodyReagent
            && prefabName != SoulReagent)
        {
            return null;
        }

        return CL_AssetManager.GetItemObjectPrefab(prefabName, "");
    }

    /// <summary>
    /// Re-links an item's asset, hand asset, sprite and pickup sounds to the prefab named by its
    /// prefabName, for example after the item was recreated without those references.
    /// </summary>
    private static void RestoreRuntimeItemReferences(Item item)
    {
        if (item == null)
        {
            return;
        }

        Item_Object itemAsset = GetRuntimeItemPrefab(item.prefabName);
        // Names outside the custom list still get a plain lookup, but only when the item has no
        // hand asset. Items that already have one keep itemAsset null and leave at the next check
        // unchanged.
        if (itemAsset == null && item.handItemAsset == null)
        {
            itemAsset = CL_AssetManager.GetItemObjectPrefab(item.prefabName, "");
        }

        if (itemAsset == null || itemAsset.itemData == null)
        {
            return;
        }

        // The combined buff item keeps its own hand asset, so only the shared asset, sprite and
        // sounds are refreshed.
        if (item.prefabName == CombinedBuffItemId && item.handItemAsset != null)
        {
            item.itemAsset = itemAsset;
            item.normalSprite = itemAsset.itemData.normalSprite;
            item.pickupSounds = itemAsset.itemData.pickupSounds;
            return;
        }
        // Cube base, pestle and reagent prefabs that have no hand asset get one cloned from the
        // trinket nugget's hand item. The clone is stored on the prefab's itemData, so later items
        // with the same prefab reuse it and skip this step.
        if (itemAsset.itemData.handItemAsset == null
            && (item.prefabName == "Item_Amalgamate_CubeBase" || item.prefabName == PestleItemId || IsReagent(item.prefabName)))
        {
            Item_Object nugget = CL_AssetManager.GetItemObjectPrefab("Item_Trinket_Nugget", "");
            HandItem nuggetHand = nugget != null && nugget.itemData != null ? nugget.itemData.handItemAsset : null;
            // When the nugget prefab or its hand asset can't be found, nothing is cloned and the
            // item ends up with a null hand asset.
            if (nuggetHand != null)
            {
                if (cubeHandSprite == null)
                {
                    cubeHandSprite = CreateCubeSprite();
                }
                // The pestle is drawn at twice the cube scale. GetReagentColor returns white for
                // the pestle and cube base, so only the reagents are tinted.
                float stateScale = item.prefabName == PestleItemId ? 2f : 1f;
                Color color = GetReagentColor(item.prefabName);
                itemAsset.itemData.handItemAsset = CloneCubeHandItem(nuggetHand, itemAsset.itemData, color, stateScale);
            }
        }

        item.itemAsset = itemAsset;
        item.handItemAsset = itemAsset.itemData.handItemAsset;
        item.normalSprite = itemAsset.itemData.normalSprite;
        item.pickupSounds = itemAsset.itemData.pickupSounds;
    }

    /// <summary>
    /// Fills Recipes with every Amalgamator recipe. The order of the registration calls sets
    /// RegistrationOrder, which the final sort uses to break ties.
    /// </summary>
    public static void RegisterAllRecipes()
    {
        if (recipesRegistered)
        {
            return;
        }

        // Input string for exactly one pestle. It is paired with the trinket wildcard below so
        // that any trinket plus a pestle yields a magic reagent.
        string repairActor = "item:" + PestleItemId + CountOne;

        // Setting the flag before any registration means a second call returns at once. If a
        // registration throws, the flag stays set and later calls won't retry.
        recipesRegistered = true;

        // Advanced and vanilla recipes are registered first, so on equal input counts the sort
        // places them ahead of the shorthand recipes below.
        RegisterAdvancedRecipes();
        AddVanillaRecipes();

        // Shorthand names the inputs before the '=' and the outputs after it. The bare token
        // "pestle" is turned into PestleItemId by the parser, whatever its case.
        RegisterRecipeShorthand(FoodBar + And + "pestle" + Becomes + TimeReagent + And + PowerReagent);
        RegisterRecipeShorthand(Injector + And + "pestle=" + PowerReagent + CountThree);
        RegisterRecipeShorthand(BlinkEye + CountTwo + And + "pestle" + Becomes + BodyReagent + And + MagicReagent + CountTwo);
        RegisterRecipeShorthand(RoachRuby + And + "pestle" + Becomes + BodyReagent);
        RegisterRecipeShorthand(MagicReagent + CountTwo + And + "pestle" + Becomes + PowerReagent + CountTwo + And + TimeReagent + CountTwo);
        RegisterRecipeShorthand(Grub + And + "pestle" + Becomes + BodyReagent);
        // Registered without shorthand because the wildcard input is already in full "item:" form.
        // RegisterFixedRecipe still adds the "item:" prefix to the bare MagicReagent output.
        RegisterFixedRecipe(new[] {"item:" + WildcardName + ":Trinket" + CountOne, repairActor}, new[] {MagicReagent});
        RegisterRecipeShorthand(SoulReagent + And + "pestle" + Becomes + MagicReagent + And + BodyReagent + And + PowerReagent + And + TimeReagent);
        // Seven magic reagents combine into one soul reagent, while the recipe above breaks a soul
        // reagent back into one of each of the other four with a pestle.
        RegisterRecipeShorthand(MagicReagent + CountSeven + Becomes + SoulReagent);

        // Crafting recipes
        RegisterRecipeShorthand(TimeReagent + And + BeansEmpty + Becomes + Beans);
        RegisterRecipeShorthand(TimeReagent + And + MilkEmpty + Becomes + Milk);
        RegisterRecipeShorthand(PowerReagent + CountTwo + And + TimeReagent + And + BeansEmpty + Becomes + "Item_Beans_Periphery");
        RegisterRecipeShorthand(PowerReagent + CountThree + And + Flaregun + Becomes + Handgun);
        RegisterRecipeShorthand(PowerReagent + CountTwo + And + "pestle" + Becomes + MagicReagent);
        RegisterRecipeShorthand(BlinkEye + And + "pestle" + Becomes + MagicReagent + CountTwo);
        RegisterRecipeShorthand(RhoStone + And + "pestle" + Becomes + MagicReagent);
        RegisterRecipeShorthand(Cleaver + And + "pestle" + Becomes + MagicReagent + CountFour);
        RegisterRecipeShorthand(MagicReagent + And + BodyReagent + And + PowerReagent + And + TimeReagent + And + RoachRuby + And + "pestle" + Becomes + SoulReagent);
        RegisterRecipeShorthand(Rebar + CountTwo + And + "pestle" + Becomes + PowerReagent);
        RegisterRecipeShorthand(Piton + CountThree + And + "pestle" + Becomes + PowerReagent);
        RegisterRecipeShorthand(AutoPiton + "+pestle=" + PowerReagent);
        RegisterRecipeShorthand(PillBottle + "+pestle=" + TimeReagent + CountThree);
        RegisterRecipeShorthand(AutoPiton + And + RebarRope + Becomes + GrapplePiton);
        RegisterRecipeShorthand(Piton + And + AutoPiton + Becomes + Piton + CountThree);
        RegisterRecipeShorthand(Rebar + And + Piton + Becomes + RebarRope);
        RegisterRecipeShorthand(Rebar + And + PowerCell + And + MagicReagent + CountThree + Becomes + ReturnRebar);
        RegisterRecipeShorthand(Scrap + CountThree + And + PowerReagent + Becomes + PowerCell);
        RegisterRecipeShorthand(Scrap + CountFive + And + PowerReagent + Becomes + Hammer);
        RegisterRecipeShorthand(Scrap + CountThree + And + MagicReagent + CountTwo + Becomes + Cleaver);
        RegisterRecipeShorthand(Scrap + CountThree + "+pestle=" + TimeReagent);
        RegisterRecipeShorthand(Rebar + And + Piton + And + PowerReagent + Becomes + GrapplePiton);
        RegisterRecipeShorthand(GrapplePiton + And + SoulReagent + Becomes + BarnacleHook);

        // The lowercase "roach" and "meat:3" tokens go to ExactItemInput as written. In "meat:3"
        // the text after the last ':' is read as a count of 3, leaving "meat" as the item.
        RegisterRecipeShorthand("roach" + CountTwo + "+pestle=" + Beans);
        RegisterRecipeShorthand("meat:3+pestle=" + MagicReagent);

        // Denizen outputs go straight to RegisterRecipe, so they skip the "item:" prefixing and
        // keep the form DenizenOutput gives them.
        RegisterRecipe(new[] { "item:roach" + CountEight }, new[] { DenizenOutput("Denizen_Breeder") });
        RegisterRecipe(new[] { "item:roach" + CountOne, ExactItemInput(PowerCell, CountOne) }, new[] { DenizenOutput("Denizen_Hopper_Explosive") });
        RegisterRecipe(new[] { "item:roach" + CountOne, ExactItemInput(TimeReagent, CountOne) }, new[] { DenizenOutput("Denizen_Hopper") });

        // Kept in its own field and never added to Recipes, so the sort below doesn't move it. Its
        // RegistrationOrder is the list size at this point and its InputCount is 14.
        RatKingFallbackRecipe = new CombinationRecipe { Id = "item:*:14", Inputs = new string[0], Outputs = new[] { DenizenOutput("DEN_RatKing") }, ReservedInputs = new string[0], InputCount = 14, RegistrationOrder = Recipes.Count, PreservedInputs = new string[0] };

        // Simple crafting with reagents
        RegisterRecipeShorthand(RebarRope + And + "pestle" + Becomes + PowerReagent);
        RegisterRecipeShorthand(RebarExplosive + And + "pestle" + Becomes + PowerReagent + CountThree);
        RegisterRecipeShorthand(GrapplePiton + And + "pestle" + Becomes + PowerReagent + CountThree);
        RegisterRecipeShorthand(Beans + CountTwo + And + "pestle" + Becomes + TimeReagent);
        RegisterRecipeShorthand(Milk + CountTwo + And + "pestle" + Becomes + TimeReagent);
        RegisterRecipeShorthand(Wine + And + "pestle" + Becomes + TimeReagent + CountTwo);
        RegisterRecipeShorthand(Meat + CountTwo + And + "pestle" + Becomes + BodyReagent);
        RegisterRecipeShorthand(TimeReagent + And + Meat + Becomes + FoodBar + CountTwo);
        RegisterRecipeShorthand(PowerReagent + And + Beans + Becomes + FoodBar);
        RegisterRecipeShorthand(PowerReagent + And + FlareAmmo + Becomes + PowerCell);
        RegisterRecipeShorthand(PowerReagent + CountTwo + And + Rebar + Becomes + RebarExplosive);
        RegisterRecipeShorthand(PowerReagent + And + BeansEmpty + Becomes + Piton + CountFour);
        RegisterRecipeShorthand(MagicReagent + And + Note + Becomes + FloppyOne);

        // Simple crafting with effect output(s)
        RegisterEffectRecipe(new[] { "item:" + RebarRope + Or + Wine, "item:" + GrapplePiton + CountOne }, "effect:grapple_reach");
        RegisterEffectRecipe(new[] { "many:item:" + TimeReagent, "hand:uses:1" }, "effect:time_uses");
        RegisterEffectRecipe(new[] { "many:item:" + TimeReagent, "hand:buff:1" }, "effect:time_buff_duration");
        RegisterEffectRecipe(new[] { "many:item:" + TimeReagent, "hand:foodbuff:1" }, "effect:time_buff_duration");
        RegisterEffectRecipe(new[] { "many2:item:" + TimeReagent, "hand:oneshotshoot:1" }, "effect:time_shoot_uses");
        RegisterEffectRecipe(new[] { "item:" + TimeReagent + CountOne, "hand:reloadshoot:1" }, "effect:time_shoot_reload");
        RegisterEffectRecipe(new[] { "item:" + TimeReagent + CountTwo, "hand:reloadshoot:1" }, "effect:time_shoot_double");
        RegisterEffectRecipe(new[] { "many:item:" + PowerReagent, "hand:buff:1" }, "effect:power_buff_values");
        RegisterEffectRecipe(new[] { "many:item:" + PowerReagent, "hand:foodbuff:1" }, "effect:power_buff_values");
        RegisterEffectRecipe(new[] { "many:item:" + PowerReagent, "hand:recoilshoot:1" }, "effect:power_recoil");
        RegisterEffectRecipe(new[] { "item:" + BodyReagent + CountOne, "hand:buff:1" }, "effect:body_buff_perk");
        RegisterEffectRecipe(new[] { "item:" + BodyReagent + CountOne, "hand:foodbuff:1" }, "effect:body_buff_perk");
        RegisterEffectRecipe(new[] { "many:item:" + MagicReagent, "item:" + BlinkEye + CountOne }, "effect:magic_range");
        RegisterEffectRecipe(new[] { "many:item:" + MagicReagent, "item:" + GrapplePiton + CountOne }, "effect:magic_range");
        RegisterEffectRecipe(new[] { "many:item:" + MagicReagent, "item:" + Translocator + CountOne }, "effect:magic_range");
        RegisterEffectRecipe(new[] { "many:item:" + MagicReagent, "item:" + Rapier + CountOne }, "effect:magic_dash");
        RegisterEffectRecipe(new[] { "many:item:" + MagicReagent, "item:" + ReturnRebar + CountOne }, "effect:magic_recoil");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, "item:" + ReturnRebar + CountOne }, "effect:soul_no_overheat");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, "item:" + Rapier + CountOne }, "effect:soul_dash");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, ExactItemOptions(CountOne, new[] { Handgun, Flaregun, Cryogun }) }, "effect:soul_autoreload");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, ExactItemOptions(CountOne, new[] { Translocator, Timepiece, Remote, Glove }) }, "effect:soul_recharge");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, "hand:nontrinket:1" }, "effect:soul_item_return");
        RegisterEffectRecipe(new[] { "item:" + SoulReagent + CountOne, "hand:trinket:1" }, "effect:soul_trinket_triplicate");
        RegisterEffectRecipe(new[] { "many2:hand:buff" }, "effect:combine_buff_items");
        // The recipe paper and its target are the inputs. The target string is also passed in the
        // last argument, and the returned recipe object is adjusted after registration.
        CombinationRecipe recipeNote = RegisterRecipe(new[] { "hand:recipepaper:1", "hand:recipetarget:1" }, new[] { "effect:recipe_note" },
            null, null, new[] { "hand:recipetarget:1" });
        // The sort at the end orders only by InputCount and RegistrationOrder and never reads
        // Priority.
        recipeNote.Priority = -200;

        // Gun recipes
        RegisterRecipeShorthand(AutoPiton + CountThree + And + "pestle" + Becomes + Piton + CountTen);
        RegisterRecipeShorthand(FlareAmmo + And + Scrap + CountThree + Becomes + Flaregun);
        RegisterRecipeShorthand(Rebar + CountTwo + And + Piton + And + Scrap + CountTwo + Becomes + RebarRope + CountTwo);
        RegisterRecipeShorthand(AutoPiton + CountTwo + And + Scrap + CountTwo + Becomes + GrapplePiton);
        RegisterRecipeShorthand(Piton + CountThree + And + Scrap + CountTwo + Becomes + AutoPiton + CountTwo);
        RegisterRecipeShorthand(Rebar + CountTwo + And + Scrap + CountTwo + Becomes + RebarExplosive);
        RegisterRecipeShorthand(Scrap + CountFour + And + "pestle" + Becomes + Piton + CountThree);
        RegisterRecipeShorthand(FlareAmmo + And + Scrap + CountTwo + Becomes + Ammo10mm);
        RegisterRecipeShorthand(Ammo10mm + And + Scrap + Becomes + FlareAmmo + CountTwo);
        RegisterRecipeShorthand(Flaregun + And + Ammo10mm + CountTwo + Becomes + Handgun);

        // Food and medical recipes
        RegisterRecipeShorthand(Beans + CountTwo + And + Milk + CountTwo + Becomes + FoodBar + CountThree);
        RegisterRecipeShorthand(Beans + And + Rebar + Becomes + Wine);
        RegisterRecipeShorthand(Brick + CountThree + And + Scrap + CountTwo + Becomes + Hammer);
        RegisterRecipeShorthand(Rebar + CountTwo + And + Scrap + CountThree + Becomes + Pipewrench);
        RegisterRecipeShorthand(Wine + CountTwo + And + FoodBar + Becomes + Injector);
        RegisterRecipeShorthand(Wine + And + Beans + CountTwo + Becomes + PillBottle);
        RegisterRecipeShorthand(Flashlight + And + Scrap + CountFour + Becomes + TrinketHeadlamp);
        RegisterRecipeShorthand(Hammer + And + Scrap + CountSix + Becomes + TrinketHelmet);
        RegisterRecipeShorthand(RebarRope + CountThree + And + Scrap + CountFour + Becomes + TrinketClimbingShoes);

        // Advanced crafting
        RegisterRecipeShorthand(Meat + CountThree + And + Milk + CountTwo + Becomes + BodyReagent + CountTwo);
        RegisterRecipeShorthand(FloppyTwo + And + "pestle" + Becomes + MagicReagent);
        RegisterRecipeShorthand(PowerCell + And + "pestle" + Becomes + PowerReagent + CountFour);
        RegisterRecipeShorthand(FloppyThree + And + PowerReagent + CountTwo + And + Scrap + CountFour + Becomes + Scanner);
        RegisterRecipeShorthand(AutoPiton + CountTwo + And + FlareAmmo + CountTwo + And + Scrap + CountFour + Becomes + GrapplePiton + CountTwo);

        // Holiday crafting
        RegisterRecipeShorthand(Milk + And + Piton + Becomes + "Item_Piton_Holiday");
        RegisterRecipeShorthand(Milk + And + Rebar + Becomes + "Item_Rebar_Holiday");
        RegisterRecipeShorthand(Milk + And + RebarRope + Becomes + "Item_RebarRope_Holiday");
        RegisterRecipeShorthand(Milk + And + Grub + Becomes + "Denizen_SlugGrub_Christmas");

        // Prop recipes are added last, so they are ordered after every recipe above that has the
        // same input count.
        RegisterPropRecipes();

        // List.Sort is not stable, so RegistrationOrder breaks ties and keeps the order fixed. A
        // recipe with InputCount 3 comes before one with 2, and two recipes with 2 inputs keep the
        // order they were registered in.
        Recipes.Sort((left, right) =>
        {
            int byInputCount = right.InputCount.CompareTo(left.InputCount);
            return byInputCount != 0 ? byInputCount : left.RegistrationOrder.CompareTo(right.RegistrationOrder);
        });
    }

    /// <summary>
    /// Wraps the single effect output in an array. Unlike RegisterFixedRecipe, it does not add an
    /// "item:" prefix.
    /// </summary>
    private static CombinationRecipe RegisterEffectRecipe(string[] inputs, string output)
    {
        return RegisterRecipe(inputs, new[] { output });
    }

    /// <summary>
    /// Built on first call and cached in studentPerk, so every caller shares one Perk instance. The
    /// buff lowers climb, jump and stamina regen and raises stamina and capacity by 12.
    /// </summary>
    internal static Perk GetStudentPerk()
    {
        if (studentPerk == null)
        {
            studentPerk = new WelveRelTrue.PerkBuilder(StudentPerkId, "Student")
                .WithDescription("The Student climbs and jumps less effectively, but has more stamina and inventory space. Crafting with the Awakened Amalgamator restores stamina and rotates its recipe blacklist (3 recipes).")
                .WithStacking(false)
                .WithBuff("student_amalgamator_stats",
                    WelveRelTrue.PerkBuilder.Buff("addClimb", -0.7f),
                    WelveRelTrue.PerkBuilder.Buff("addJump", -0.2f),
                    WelveRelTrue.PerkBuilder.Buff("addStaminaRegen", -1f),
                    WelveRelTrue.PerkBuilder.Buff("addStamina", 1f),
                    WelveRelTrue.PerkBuilder.Buff("addCapacity", 12f))
                .Build();
        }

        return studentPerk;
    }

    /// <summary>
    /// Unlike the Student perk, this builds a new Perk object on every call.
    /// </summary>
    private static Perk GetCraftBuffPerk()
    {
        return new WelveRelTrue.PerkBuilder(CraftBuffPerkId, "Amalgamator's Imprint")
            .WithDescription("Crafting with the Awakened Amalgamator grants the stored buff for a short time.")
            .WithStacking(false)
            .Build();
    }

    private static Perk GetSoulItemReturnPerk(Item item)
    {
        // A new Guid in "N" format, 32 hex digits without hyphens, gives each returned item its
        // own perk id, so several returns can run at once even though stacking is off.
        string perkId = "awakened_soul_return_" + System.Guid.NewGuid().ToString("N");
        WelveRelTrue.PerkBuilder builder = new WelveRelTrue.PerkBuilder(perkId, "Soul Reconstitution")
            .WithDescription("The lost item returns after two minutes. This perk expires shortly afterward.")
            .WithStacking(false)
            .AddModule(new SoulItemReturnModule
            {
                Template = item
            });
        // The removal timer of 121 seconds runs one second past the two-minute return given in the
        // description.
        return builder.AddModule(new PerkModule_RemovalTimer
        {
            removeTime = 121f,
            removalTimerDisplayType = PerkModule_RemovalTimer.RemovalTimerDisplayType.Duration
        }).Build();
    }

    /// <summary>
    /// CraftBuffPerks is cleared even when player is null. The buffs, perk and old-perk entries are
    /// removed only when a player is present.
    /// </summary>
    private static void ClearCraftBuffPerks(ENT_Player player)
    {
        CraftBuffPerks.Clear();
        if (player == null) return;
        // Each stored buff id is removed before the id list is cleared, so no applied buff loses
        // its tracking entry while still active.
        foreach (string buffId in ActiveCraftBuffIds) player.RemoveBuff(buffId);
        ActiveCraftBuffIds.Clear();
        player.RemovePerk(CraftBuffPerkId, true);
        // The null-conditional skips a missing old-perk list. Otherwise every entry with the craft
        // buff id is purged, including duplicates.
        player.GetOldPerks()?.RemoveAll(perk => perk != null && perk.id == CraftBuffPerkId);
    }

    private static bool HasStudentPerk(ENT_Player player)
    {
        return player != null && player.GetPerk(StudentPerkId) != null;
    }

    /// <summary>
    /// A recipe counts as blacklisted only if its last position lies before Count minus the
    /// obsessive_repetition stacks. With [A,B,C] and 1 stack, A and B are blocked and the newest,
    /// C, is allowed; with 0 stacks all three are blocked, and with 3 or more none are. Any
    /// studious_nature stack turns the blacklist off.
    /// </summary>
    private static bool IsStudentRecipeBlacklisted(string recipeId)
    {
        if (WelveRelTrue.StudentPerks.Stacks("student_studious_nature") > 0) return false;
        int lastIndex = StudentRecipeBlacklist.LastIndexOf(recipeId);
        return lastIndex >= 0 && lastIndex < StudentRecipeBlacklist.Count - WelveRelTrue.StudentPerks.Stacks("student_obsessive_repetition");
    }

    /// <summary>
    /// Gives no reward for recipe-note crafts, for players without the Student perk, or for
    /// blacklisted recipes; in those cases the blacklist doesn't rotate either.
    /// </summary>
    private static void ApplyStudentCraftReward(CombinationRecipe recipe, ENT_Player player)
    {
        if (recipe == null || IsRecipeNoteCraft(recipe) || !HasStudentPerk(player) || IsStudentRecipeBlacklisted(recipe.Id)) return;

        if (player.hands != null)
        {
            foreach (ENT_Player.Hand hand in player.hands)
            {
                if (hand == null)
                {
                    continue;
                }

                // Grip strength is set to float.MaxValue on each hand that isn't null, which is
                // how the stamina restore is applied.
                hand.SetGripStrength(float.MaxValue);
            }
        }

        // With studious_nature the list is never rotated, which matches the check above ignoring
        // it.
        if (WelveRelTrue.StudentPerks.Stacks("student_studious_nature") > 0) return;
        // Removing the id first keeps each id in the list at most once, and the newest craft
        // always goes to the end. From [A,B,C], crafting D gives [B,C,D]. From [A,B,C], crafting B
        // gives [A,C] and then [A,C,B], with no oldest entry dropped.
        StudentRecipeBlacklist.Remove(recipe.Id);
        if (StudentRecipeBlacklist.Count >= 3) StudentRecipeBlacklist.RemoveAt(0);
        StudentRecipeBlacklist.Add(recipe.Id);
    }

    /// <summary>
    /// Despite the name, this sets InputCount, the sort key. Only the first recipe with a matching
    /// id changes, and an unknown id is ignored. The list isn't re-sorted here.
    /// </summary>
    private static void SetRecipePriority(string id, int inputCount)
    {
        CombinationRecipe recipe = Recipes.Find(candidate => candidate.Id == id);
        if (recipe != null) recipe.InputCount = inputCount;
    }

    private static bool IsReagent(string id)
    {
        return id == TimeReagent || id == PowerReagent || id == MagicReagent || id == BodyReagent || id == SoulReagent;
    }

    /// <summary>
    /// Unknown ids get white, which covers the pestle and the cube base.
    /// </summary>
    private static Color GetReagentColor(string id)
    {
        if (id == TimeReagent) return new Color(0.55f, 1f, 0.12f);
        if (id == PowerReagent) return new Color(1f, 0.82f, 0.05f);
        if (id == MagicReagent) return new Color(0.82f, 0.05f, 0.12f);
        if (id == BodyReagent) return new Color(0.12f, 0.35f, 1f);
        return id == SoulReagent ? new Color(0.58f, 0.08f, 0.72f) : Color.white;
    }

    /// <summary>
    /// When outputs isn't null, its entries are rewritten in place in the caller's array.
    /// "Item_Milk" becomes "item:Item_Milk", any entry that already has a ':' is kept, and null or
    /// empty entries are skipped.
    /// </summary>
    private static void RegisterFixedRecipe(string[] inputs, string[] outputs, Action<Vector3> action = null)
    {
        string[] normalizedOutputs = outputs ?? new string[0];
        for (int i = 0; i < normalizedOutputs.Length; i++)
        {
            if (!string.IsNullOrEmpty(normalizedOutputs[i]) && normalizedOutputs[i].IndexOf(':') < 0)
            {
                normalizedOutputs[i] = "item:" + normalizedOutputs[i];
            }
        }

        CombinationRecipe recipe = RegisterRecipe(inputs, normalizedOutputs, null, action, null);
        // The action goes to RegisterRecipe and is also set on CreateFunction of the returned
        // recipe.
        if (action == null)
        {
            return;
        }
        recipe.CreateFunction = action;
    }

    /// <summary>
    /// Needs exactly one '=' in the shorthand. Text with none or with two or more logs a warning
    /// and registers nothing, and so does a side that parses to no items.
    /// </summary>
    private static void RegisterRecipeShorthand(string shorthand)
    {
        if (string.IsNullOrWhiteSpace(shorthand)) return;
        string[] parts = shorthand.Split('=');
        if (parts.Length != 2)
        {
            UnityEngine.Debug.LogWarning("Invalid item recipe shorthand: " + shorthand);
            return;
        }

        string[] inputs = ParseRecipeShorthandItems(parts[0], true);
        string[] outputs = ParseRecipeShorthandItems(parts[1], false);
        if (inputs.Length == 0 || outputs.Length == 0)
        {
            UnityEngine.Debug.LogWarning("Invalid item recipe shorthand: " + shorthand);
            return;
        }

        RegisterFixedRecipe(inputs, outputs);
    }

    /// <summary>
    /// Splits on '+' and reads the text after each token's last ':' as a count, so "Item_Rebar:2"
    /// gives Item_Rebar with count 2. A token without ':' counts as 1.
    /// </summary>
    private static string[] ParseRecipeShorthandItems(string expression, bool isInput)
    {
        List<string> parsed = new List<string>();

        foreach (string rawToken in expression.Split('+'))
        {
            string token = rawToken.Trim();
            if (token.Length == 0) continue;
            int delimiter = token.LastIndexOf(':');
            string item = delimiter < 0 ? token : token.Substring(0, delimiter).Trim();
            int count = 1;
            // A count that isn't an integer, or is below 1, makes the whole side return empty,
            // which rejects the recipe. A token such as "den:X" fails here because "X" isn't a
            // number.
            if (delimiter >= 0 && (!int.TryParse(token.Substring(delimiter + 1).Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) || count < 1)) return new string[0];
            item = item.Trim();
            // Quote marks are stripped only for the pestle check and for outputs, so a quoted
            // input name keeps its quotes.
            string quoted = item.Trim(new[] {'"'});
            if (quoted.Equals("pestle", StringComparison.OrdinalIgnoreCase)) item = PestleItemId;
            if (item.Length == 0) return new string[0];
            if (isInput)
            {
                // A comma-separated input such as "A,B:1" becomes an options input with one shared
                // count. A single name becomes an exact input.
                string[] options = item.Split(',');
                parsed.Add(options.Length == 1
                    ? ExactItemInput(item, ":" + count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : ExactItemOptions(":" + count.ToString(System.Globalization.CultureInfo.InvariantCulture), options));
            }
            else
            {
                item = quoted;
                // Outputs are repeated instead of counted, so "Item_Piton:3" adds three separate
                // output entries.
                for (int i = 0; i < count; i++) parsed.Add(ItemOutput(item));
            }
        }

        return parsed.ToArray();
    }

    /// <summary>
    /// Registers the combine function for one hand item type. Null for either argument is ignored
    /// without any change.
    /// </summary>
    public static void RegisterCombinableItemType(
        Type handItemType,
        Func<List<GameEntity>, Vector3, GameEntity> combineFunction)
    {
        if (handItemType == null || combineFunction == null)
        {
            return;
        }

        // An earlier registration for the same type is removed first, so the newest function
        // replaces it and only one remains per type.
        CombinableItemTypes.RemoveAll(registration => registration.HandItemType == handItemType);
        CombinableItemTypes.Add(new CombinableItemType
        {
            HandItemType = handItemType,
            CombineFunction = combineFunction
        });
        // CraftMatches is emptied after every change so that stored matches can't still use the
        // old combine functions.
        CraftMatches.Clear();
    }
}
