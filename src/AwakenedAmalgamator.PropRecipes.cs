/*
 * Defines the prop-based crafting recipes and the helpers that make their outputs real at craft
 * time. RegisterPropRecipes fills the recipe table with input and output pattern strings, optional
 * preserved inputs, and callbacks for the vending-stock recipes. Before a prop craft runs,
 * CanResolvePropCraftOutputs checks every output. Through FindCraftedPropPrefab and
 * EnsureMusicRadioItemAsset, that check also finds and caches prefabs, builds the enlarged metal
 * crate, and registers the music radio item. The vending callbacks use GetSupplyCrateVendingStock
 * and SpawnVendingStock to turn a budget into a random set of spawned items near the craft
 * location.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public static partial class AwakenedAmalgamator
{
    /// <summary>
    /// Registers each prop recipe through RegisterRecipe, in source order, and keeps the returned
    /// CombinationRecipe only where its Priority is changed afterwards. Input strings are built by
    /// the PropInput, ExactItemInput and ItemContainsInput helpers or written out as raw patterns.
    /// Outputs are built by ItemOutput, PropOutput and DenizenOutput, or given as effect: and func:
    /// markers. Many recipes use the same inputs, differing only in the item paired with the prop.
    /// </summary>
    private static void RegisterPropRecipes()
    {
        // One pestle input string is built once and reused by every pestle recipe below, so all of
        // them match exactly the same item and count.
        string pestle = ExactItemInput(PestleItemId, CountOne);

        // The wildcard prop input matches any prop, so this recipe overlaps every prop recipe that
        // also has recipe paper in hand. preservedInputs keeps the prop it applies to.
        CombinationRecipe recipeNote = RegisterRecipe(new[] { "hand:recipepaper:1", "prop:*:1" },
            new[] { "effect:recipe_note" }, preservedInputs: new[] { "prop:*:1" });
        // Sets a negative priority on the catch-all note recipe, which may match at the same time
        // as a specific prop recipe.
        recipeNote.Priority = -200;

        // Both this recipe and the next take two bricks; this one also needs a blink eye. The two
        // differ only in that extra item.
        RegisterRecipe(new[] { ExactItemInput(BlinkEye, CountOne), PropInput(Brick, CountTwo) }, new[] { ItemOutput(RhoStone) });
        RegisterRecipe(new[] { PropInput(Brick, CountTwo) }, new[] { ItemOutput(Rebar) });
        // This raw pattern joins the prop name and count constant by plain concatenation instead
        // of calling PropInput.
        RegisterRecipe(new[] { "prop:bloodbug" + CountTwo }, new[] { DenizenOutput("Denizen_Bloodbug_Spitter") });

        // The pattern lists two names separated by a comma. It matches either a crate or a chair
        // together with the pestle and yields three pitons.
        CombinationRecipe pitonRecipe = RegisterRecipe(new[]
        {
            "prop:crate,chair" + CountOne,
            pestle
        }, new[] { ItemOutput(Piton), ItemOutput(Piton), ItemOutput(Piton) });
        // This priority of -300 is lower than the -200 given to the note recipe. It is also the
        // only other priority set in this method.
        pitonRecipe.Priority = -300;

        RegisterRecipe(new[] { "prop:bloodbug" + CountOne, pestle }, new[] { ItemOutput(BodyReagent) });

        // Each of these prop patterns is built once and then shared by several recipes that
        // follow. A change to any of them affects every recipe that uses it.
        string woodenCrate = PropInput("Prop_Crate_;!Shattered", CountOne);
        string metalCrate = PropInput("Prop_Crate_Metal_;!Shattered", CountOne);
        string ventCover = PropInput(VentCoverProps, CountOne);
        string intactRadio = PropInput(RadioProps, CountOne);
        string chair = PropInput("Prop_Chair_,Prop_OfficeChair_", CountOne);
        string officeChair = PropInput(OfficeChairProps, CountOne);
        // The escaped quotes are part of the pattern string and go to PropInput unchanged.
        string explosiveBarrel = PropInput("*:\"Barrel-Explosive\"", CountOne);

        RegisterRecipe(new[]
        {
            woodenCrate,
            pestle,
            ExactItemInput(PowerReagent, CountOne)
        }, new[] { ItemOutput(Hammer) });
        // The scrap input uses ItemContainsInput, not ExactItemInput, so it is built by a
        // different helper than the exact-item inputs around it.
        RegisterRecipe(new[] { woodenCrate, ItemContainsInput(Scrap, CountTwo) }, new[] { ItemOutput(AutoPiton), ItemOutput(AutoPiton) });
        RegisterRecipe(new[] { woodenCrate, ExactItemInput(Beans, CountTwo) }, new[] { ItemOutput(FoodBar), ItemOutput(FoodBar) });
        RegisterRecipe(new[]
        {
            metalCrate,
            ExactItemInput(PowerReagent, CountTwo)
        }, new[] { ItemOutput(Pipewrench) });
        // The vent cover has four recipes, told apart only by the item that goes with it: pestle,
        // one rebar, two pitons, or two power reagents.
        RegisterRecipe(new[] { ventCover, pestle }, new[]
        {
            ItemOutput(BeansEmpty), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty), ItemOutput(MilkEmpty)
        });
        RegisterRecipe(new[] { ventCover, ExactItemInput(Rebar, CountOne) }, new[] { ItemOutput(RebarRope), ItemOutput(RebarRope) });
        RegisterRecipe(new[] { ventCover, ExactItemInput(Piton, CountTwo) }, new[] { ItemOutput(AutoPiton), ItemOutput(AutoPiton) });
        RegisterRecipe(new[] { ventCover, ExactItemInput(PowerReagent, CountTwo) }, new[] { ItemOutput(TrinketHelmet) });

        // The radio recipes likewise differ by their second input. The scanner recipe is the only
        // one of them that needs three inputs.
        RegisterRecipe(new[] { intactRadio, pestle }, new[] { ItemOutput(FloppyOne), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { intactRadio, ExactItemInput(Note, CountTwo) }, new[] { ItemOutput(FloppyTwo) });
        RegisterRecipe(new[] { intactRadio, ExactItemInput(PowerCell, CountOne) }, new[] { ItemOutput(Flashlight) });
        RegisterRecipe(new[]
        {
            intactRadio,
            ExactItemInput(FloppyThree, CountOne),
            ExactItemInput(PowerReagent, CountTwo)
        }, new[] { ItemOutput(Scanner) });

        // Two of the chair recipes use the broader chair pattern, which names both chair and
        // office-chair prefixes. The other two use OfficeChairProps.
        RegisterRecipe(new[] { chair, pestle, ExactItemInput(Rebar, CountOne) }, new[] { ItemOutput(RebarRope), ItemOutput(RebarRope) });
        RegisterRecipe(new[] { officeChair, ItemContainsInput(Scrap, CountTwo) }, new[] { ItemOutput(Piton), ItemOutput(Piton), ItemOutput(Piton), ItemOutput(Piton) });
        RegisterRecipe(new[] { chair, ExactItemInput(RebarRope, CountTwo) }, new[] { ItemOutput(TrinketClimbingShoes) });
        RegisterRecipe(new[] { officeChair, ExactItemInput(PowerReagent, CountTwo) }, new[] { ItemOutput(TrinketMassDamper) });

        RegisterRecipe(new[] { explosiveBarrel, pestle }, new[]
        {
            ItemOutput(FlareAmmo), ItemOutput(FlareAmmo), ItemOutput(FlareAmmo), ItemOutput(FlareAmmo)
        });
        RegisterRecipe(new[] { explosiveBarrel, ExactItemInput(Rebar, CountOne) }, new[] { ItemOutput(RebarExplosive), ItemOutput(RebarExplosive) });
        RegisterRecipe(new[] { explosiveBarrel, ExactItemInput(PowerReagent, CountOne) }, new[] { ItemOutput(PowerCell), ItemOutput(PowerCell) });

        // From here on, some recipes produce props instead of items. PropOutput builds these
        // outputs, and CanResolvePropCraftOutputs must later find a prefab for each one.
        RegisterRecipe(new[]
        {
            ExactItemInput(Rebar, CountFour),
            ItemContainsInput(Scrap, CountFour)
        }, new[] { PropOutput("Prop_Crate_Metal_Small_01") });
        RegisterRecipe(new[]
        {
            ExactItemInput(Note, CountFour),
            ItemContainsInput(Scrap, CountTwo)
        }, new[] { PropOutput("Prop_calculator_01") });
        // These recipes combine two different props into a third. Two of them, the barrel with
        // flares and the wooden crate with flares, both yield ExplosiveBarrelProps.
        RegisterRecipe(new[] { PropInput(WoodenCrateProps, CountOne), PropInput(VentCoverProps, CountOne) }, new[]
        {
            PropOutput("Prop_Crate_Metal_Small_01")
        });
        RegisterRecipe(new[] { PropInput(ChairProps, CountOne), PropInput(VentCoverProps, CountOne) }, new[]
        {
            PropOutput("Prop_OfficeChair_01")
        });
        RegisterRecipe(new[] { PropInput(RadioProps, CountOne), PropInput(DeskLampProps, CountOne) }, new[]
        {
            PropOutput("Prop_Computer_Desktop_01")
        });
        RegisterRecipe(new[] { PropInput(ComputerProps, CountOne), PropInput(VentCoverProps, CountOne) }, new[]
        {
            PropOutput("Prop_tv_01")
        });
        RegisterRecipe(new[] { PropInput(BarrelProps, CountOne), ExactItemInput(FlareAmmo, CountFour) }, new[]
        {
            PropOutput(ExplosiveBarrelProps)
        });
        RegisterRecipe(new[] { PropInput(MetalCrateProps, CountOne), ExactItemInput(PowerCell, CountOne) }, new[]
        {
            PropOutput("Prop_Radio")
        });
        RegisterRecipe(new[] { PropInput(WoodenCrateProps, CountOne), PropInput(RadioProps, CountOne) }, new[]
        {
            PropOutput(CassettePlayerProps)
        });
        RegisterRecipe(new[] { PropInput(WoodenCrateProps, CountOne), ExactItemInput(FlareAmmo, CountFour) }, new[]
        {
            PropOutput(ExplosiveBarrelProps)
        });
        RegisterRecipe(new[] { PropInput(MediumPlantProps, CountOne), PropInput(BarrelProps, CountOne) }, new[]
        {
            PropOutput(WaterCoolerProps)
        });
        RegisterRecipe(new[] { PropInput(PlankProps, CountTwo), PropInput(ChairProps, CountOne) }, new[]
        {
            PropOutput("Prop_Table_Wood_Short_01")
        });
        RegisterRecipe(new[] { PropInput(RadioProps, CountOne), PropInput(CalculatorProps, CountOne) }, new[]
        {
            ItemOutput(FloppyTwo), ItemOutput(PowerReagent)
        });
        RegisterRecipe(new[] { PropInput(VentCoverProps, CountTwo), PropInput(MetalCrateProps, CountOne) }, new[]
        {
            ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Rebar)
        });
        RegisterRecipe(new[] { PropInput(CassettePlayerProps, CountOne), PropInput(TelevisionProps, CountOne) }, new[]
        {
            ItemOutput(MusicRadioItemId), ItemOutput(FloppyOne)
        });

        // Recipes with a third array pass reservedInputs naming one prop of the pair. The same prop
        // pattern appears in both the inputs and the target.
        RegisterRecipe(
            new[] { PropInput(RadioProps, CountTwo) },
            new[] { ItemOutput(MusicRadioItemId) },
            new[] { PropInput(RadioProps, CountOne) });
        RegisterRecipe(
            new[] { PropInput(ChairProps, CountTwo) },
            new[] { PropOutput("Prop_OfficeChair_01") },
            new[] { PropInput(ChairProps, CountOne) });
        RegisterRecipe(
            new[] { PropInput(OfficeChairProps, CountTwo) },
            new[] { PropOutput("Prop_Radio") },
            new[] { PropInput(OfficeChairProps, CountOne) });
        RegisterRecipe(
            new[] { PropInput(WoodenCrateProps, CountTwo) },
            new[] { PropOutput("Prop_Crate_Metal_Small_01") },
            new[] { PropInput(WoodenCrateProps, CountOne) });
        // LargeMetalCrateId is not a loaded prefab. The first time FindCraftedPropPrefab is asked
        // for it, that method builds it from the small metal crate.
        RegisterRecipe(
            new[] { PropInput(MetalCrateProps, CountTwo) },
            new[] { PropOutput(LargeMetalCrateId) },
            new[] { PropInput(MetalCrateProps, CountOne) });
        // The large crate made above can itself be paired, giving four rebar and a power cell.
        RegisterRecipe(
            new[] { PropInput(LargeMetalCrateId, CountTwo) },
            new[] { ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(PowerCell) },
            new[] { PropInput(LargeMetalCrateId, CountOne) });
        RegisterRecipe(
            new[] { PropInput(BarrelProps, CountTwo) },
            new[] { PropOutput(ExplosiveBarrelProps) },
            new[] { PropInput(BarrelProps, CountOne) });
        RegisterRecipe(
            new[] { PropInput(ExplosiveBarrelProps, CountTwo) },
            new[] { ItemOutput(PowerCell), ItemOutput(PowerCell), ItemOutput(PowerCell) },
            new[] { PropInput(ExplosiveBarrelProps, CountOne) });
        RegisterRecipe(new[] { PropInput(BookProps, CountTwo) }, new[] { ItemOutput(Note), ItemOutput(Note), ItemOutput(Note) }, new[] { PropInput(BookProps, CountOne) });
        RegisterRecipe(new[] { PropInput(BookcaseProps, CountTwo) }, new[] { PropOutput("Prop_FilingCabinet_Grey_01") }, new[] { PropInput(BookcaseProps, CountOne) });
        RegisterRecipe(new[] { PropInput(BowlingBallProps, CountTwo) }, new[] { PropOutput("Prop_Barrel_01") }, new[] { PropInput(BowlingBallProps, CountOne) });
        RegisterRecipe(new[] { PropInput(BowlingPinProps, CountTwo) }, new[] { ItemOutput(RebarBone), ItemOutput(RebarBone) }, new[] { PropInput(BowlingPinProps, CountOne) });
        RegisterRecipe(new[] { PropInput(BriefcaseProps, CountTwo) }, new[] { PropOutput("Prop_SupplyCrate_01"), PropOutput("Prop_SupplyCrate_01"), PropOutput("Prop_SupplyCrate_01"), PropOutput("Prop_SupplyCrate_01") }, new[] { PropInput(BriefcaseProps, CountOne) });
        RegisterRecipe(new[] { PropInput(CalculatorProps, CountTwo) }, new[] { ItemOutput(FloppyOne) }, new[] { PropInput(CalculatorProps, CountOne) });
        RegisterRecipe(new[] { PropInput(CardboardBoxProps, CountTwo) }, new[] { PropOutput("Prop_Crate_Small_01") }, new[] { PropInput(CardboardBoxProps, CountOne) });
        RegisterRecipe(new[] { PropInput(CassettePlayerProps, CountTwo) }, new[] { PropOutput("Prop_Radio") }, new[] { PropInput(CassettePlayerProps, CountOne) });
        RegisterRecipe(new[] { PropInput(CoffeeBrewProps, CountTwo) }, new[] { ItemOutput(Wine) }, new[] { PropInput(CoffeeBrewProps, CountOne) });
        RegisterRecipe(new[] { PropInput(CoffeePotProps, CountTwo) }, new[] { PropOutput(WaterCoolerProps) }, new[] { PropInput(CoffeePotProps, CountOne) });
        RegisterRecipe(new[] { PropInput(ComputerProps, CountTwo) }, new[] { ItemOutput(FloppyThree), ItemOutput(PowerCell) }, new[] { PropInput(ComputerProps, CountOne) });
        RegisterRecipe(new[] { PropInput(DeskLampProps, CountTwo) }, new[] { ItemOutput(Flashlight) }, new[] { PropInput(DeskLampProps, CountOne) });
        RegisterRecipe(new[] { PropInput(FilingCabinetProps, CountTwo) }, new[] { PropOutput("Prop_Crate_Metal_Small_01") }, new[] { PropInput(FilingCabinetProps, CountOne) });
        RegisterRecipe(new[] { PropInput(MediumPlantProps, CountTwo) }, new[] { PropOutput("Prop_TallPlantpot_01") }, new[] { PropInput(MediumPlantProps, CountOne) });
        RegisterRecipe(new[] { PropInput(MugProps, CountTwo) }, new[] { PropOutput("Prop_CoffeePot_1") }, new[] { PropInput(MugProps, CountOne) });
        RegisterRecipe(new[] { PropInput(PlankProps, CountTwo) }, new[] { PropOutput("Prop_Chair_01") }, new[] { PropInput(PlankProps, CountOne) });
        RegisterRecipe(new[] { PropInput(SofaProps, CountTwo) }, new[] { PropOutput("Prop_Table_Wood_Short_01") }, new[] { PropInput(SofaProps, CountOne) });
        RegisterRecipe(new[] { PropInput(TableProps, CountTwo) }, new[] { PropOutput("Prop_Sofa_06") }, new[] { PropInput(TableProps, CountOne) });
        RegisterRecipe(new[] { PropInput(TallPlantProps, CountTwo) }, new[] { ItemOutput(BodyReagent), ItemOutput(BodyReagent), ItemOutput(BodyReagent) }, new[] { PropInput(TallPlantProps, CountOne) });
        RegisterRecipe(new[] { PropInput(TelevisionProps, CountTwo) }, new[] { PropOutput("Prop_Computer_Desktop_01") }, new[] { PropInput(TelevisionProps, CountOne) });
        // Unlike its neighbours, this recipe's only input is a single vent cover, and that same
        // single vent cover is also listed as preserved.
        RegisterRecipe(new[] { PropInput(VentCoverProps, CountOne) }, new[] { PropOutput("Prop_Crate_Metal_Small_01") }, new[] { PropInput(VentCoverProps, CountOne) });
        RegisterRecipe(new[] { PropInput(WaterCoolerProps, CountTwo) }, new[] { PropOutput("Prop_Barrel_03"), ItemOutput(Milk), ItemOutput(Milk) }, new[] { PropInput(WaterCoolerProps, CountOne) });

        // This pattern is kept in a local because the recipe below uses it both as an input and as
        // its preserved input.
        string supplyCrateProp = PropInput("Prop_SupplyCrate_;!Shattered", CountOne);

        RegisterRecipe(new[]
        {
            PropInput("Prop_FlareCrate_;!Shattered", CountOne),
            pestle
        }, new[]
        {
            ItemOutput(FlareAmmo), ItemOutput(FlareAmmo), ItemOutput(FlareAmmo), ItemOutput(FlareAmmo)
        });
        RegisterRecipe(new[] { PropInput(MetalCrateProps, CountOne), pestle }, new[] { ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Rebar) });
        RegisterRecipe(new[] { PropInput(LargeMetalCrateId, CountOne), pestle }, new[] { ItemOutput(PowerCell), ItemOutput(RebarExplosive) });
        // The func: output string is only a marker. The fourth argument, a callback that receives
        // the craft location, spawns the items. The marker text must match the strings that
        // CanResolvePropCraftOutputs checks, or the stock check is skipped for it.
        RegisterRecipe(new[] { supplyCrateProp, pestle },
            new[] { "func:vending_stock_10" },
            new[] { supplyCrateProp },
            location => SpawnVendingStock(location, 10));
        RegisterRecipe(new[] { PropInput(BarrelProps, CountOne), pestle }, new[] { ItemOutput(BeansEmpty), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(BookProps, CountOne), pestle }, new[] { ItemOutput(Note), ItemOutput(Note) });
        RegisterRecipe(new[] { PropInput(BookcaseProps, CountOne), pestle }, new[] { ItemOutput(Note), ItemOutput(Note), ItemOutput(Note), ItemOutput(Note), ItemOutput(Rebar) });
        RegisterRecipe(new[] { PropInput(BowlingBallProps, CountOne), pestle }, new[] { ItemOutput(PowerReagent), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(BowlingPinProps, CountOne), pestle }, new[] { ItemOutput(RebarBone) });
        // This is the same vending mechanism as the supply crate, but with a budget of 15 instead
        // of 10. The preserved briefcase input repeats the first input pattern.
        RegisterRecipe(new[] { PropInput(BriefcaseProps, CountOne), pestle },
            new[] { "func:vending_stock_15" },
            new[] { PropInput(BriefcaseProps, CountOne) },
            location => SpawnVendingStock(location, 15));
        // From here to the end of the method, each remaining prop gets a pestle recipe.
        RegisterRecipe(new[] { PropInput(BunsenBurnerProps, CountOne), pestle }, new[] { ItemOutput(FlareAmmo), ItemOutput(FlareAmmo), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { PropInput(CalculatorProps, CountOne), pestle }, new[] { ItemOutput(FloppyOne) });
        RegisterRecipe(new[] { PropInput(CardboardBoxProps, CountOne), pestle }, new[] { ItemOutput(Note), ItemOutput(Note) });
        RegisterRecipe(new[] { PropInput(CassettePlayerProps, CountOne), pestle }, new[] { ItemOutput(FloppyOne), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(CoffeeBrewProps, CountOne), pestle }, new[] { ItemOutput(Wine) });
        RegisterRecipe(new[] { PropInput(CoffeePotProps, CountOne), pestle }, new[] { ItemOutput(TimeReagent), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(ComputerProps, CountOne), pestle }, new[] { ItemOutput(FloppyTwo), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { PropInput(DeskLampProps, CountOne), pestle }, new[] { ItemOutput(Flashlight), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(FilingCabinetProps, CountOne), pestle }, new[] { ItemOutput(Rebar), ItemOutput(Rebar), ItemOutput(Note), ItemOutput(Note) });
        RegisterRecipe(new[] { PropInput(MediumPlantProps, CountOne), pestle }, new[] { ItemOutput(BodyReagent) });
        RegisterRecipe(new[] { PropInput(MicroscopeProps, CountOne), pestle }, new[] { ItemOutput(MagicReagent), ItemOutput(MagicReagent), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(MugProps, CountOne), pestle }, new[] { ItemOutput(MilkEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(PlankProps, CountOne), pestle }, new[] { ItemOutput(Piton), ItemOutput(Piton) });
        RegisterRecipe(new[] { PropInput(AnomalousRadioProps, CountOne), pestle }, new[] { ItemOutput(MagicReagent), ItemOutput(MagicReagent), ItemOutput(MagicReagent), ItemOutput(PowerReagent), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { PropInput(ShroompodProps, CountOne), pestle }, new[] { ItemOutput(BodyReagent), ItemOutput(PowerReagent), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { PropInput(ScientificEquipmentProps, CountOne), pestle }, new[] { ItemOutput(MagicReagent), ItemOutput(MagicReagent), ItemOutput(PowerReagent), ItemOutput(PowerReagent) });
        RegisterRecipe(new[] { PropInput(SofaProps, CountOne), pestle }, new[] { ItemOutput(BodyReagent), ItemOutput(RebarRope) });
        RegisterRecipe(new[] { PropInput(TableProps, CountOne), pestle }, new[] { ItemOutput(Piton), ItemOutput(Piton), ItemOutput(Piton), ItemOutput(Rebar) });
        RegisterRecipe(new[] { PropInput(TallPlantProps, CountOne), pestle }, new[] { ItemOutput(BodyReagent), ItemOutput(BodyReagent) });
        RegisterRecipe(new[] { PropInput(TelevisionProps, CountOne), pestle }, new[] { ItemOutput(FloppyOne), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
        RegisterRecipe(new[] { PropInput(WaterCoolerProps, CountOne), pestle }, new[] { ItemOutput(Milk), ItemOutput(Milk), ItemOutput(BeansEmpty), ItemOutput(MilkEmpty) });
    }

    /// <summary>
    /// Puts the propInput prefix on a prefab name so that the output uses the same prefix
    /// CanResolvePropCraftOutputs looks for and removes by length. For example, "Prop_tv_01"
    /// becomes propInput followed by "Prop_tv_01".
    /// </summary>
    private static string PropOutput(string prefabName)
    {
        return propInput + prefabName;
    }

    /// <summary>
    /// Finds a prop prefab by exact name and caches each hit in CraftedPropPrefabs. A miss returns
    /// null and is not cached, so the next call searches again.
    /// </summary>
    private static GameObject? FindCraftedPropPrefab(string name)
    {
        // The null check uses Unity's overloaded comparison. A cached object that has since been
        // destroyed counts as missing and is looked up again.
        if (CraftedPropPrefabs.TryGetValue(name, out GameObject? cached) && cached != null)
        {
            return cached;
        }

        // The large metal crate is built, not found. It is a copy of the small metal crate, so it
        // depends on that prefab being resolvable first.
        if (name == LargeMetalCrateId)
        {
            GameObject? smallCrate = FindCraftedPropPrefab("Prop_Crate_Metal_Small_01");
            if (smallCrate == null)
            {
                return null;
            }

            // The copy's scale grows by 1.5, and its mass by 1.5 cubed (1.5 × 1.5 × 1.5 = 3.375),
            // so that mass follows the larger volume.
            GameObject large = CloneInactive(smallCrate);
            large.name = LargeMetalCrateId;
            large.transform.localScale *= 1.5f;
            Rigidbody largeBody = large.GetComponent<Rigidbody>();
            if (largeBody != null)
            {
                largeBody.mass *= 3.375f;
            }

            // The clone is kept across scene loads and cached under the large-crate id. Later
            // calls return it from the cache instead of cloning again.
            UnityEngine.Object.DontDestroyOnLoad(large);
            CraftedPropPrefabs[name] = large;
            return large;
        }

        // FindObjectsOfTypeAll also returns objects that are not placed in any scene. Skipping
        // props whose scene is valid means only unplaced objects, such as prefab assets, are
        // taken, and never a live prop in the level. The first match by exact name wins.
        foreach (CL_Prop prop in UnityEngine.Resources.FindObjectsOfTypeAll<CL_Prop>())
        {
            if (prop == null || prop.name != name || prop.gameObject.scene.IsValid())
            {
                continue;
            }

            CraftedPropPrefabs[name] = prop.gameObject;
            return prop.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Returns the music radio item prefab, adding it to the base asset database first if the asset
    /// manager does not yet know it.
    /// </summary>
    private static Item_Object? EnsureMusicRadioItemAsset()
    {
        Item_Object? musicRadioItem = CL_AssetManager.GetItemObjectPrefab(MusicRadioItemId);
        if (musicRadioItem != null)
        {
            return musicRadioItem;
        }

        // Without a base database there is nowhere to register the item, so the method gives up
        // before searching.
        WKAssetDatabase? baseDatabase = CL_AssetManager.GetBaseAssetDatabase();
        if (baseDatabase == null)
        {
            return null;
        }

        // The search matches on itemData.prefabName and again skips objects that are placed in a
        // scene, so only an unplaced prefab is taken.
        foreach (Item_Object item in UnityEngine.Resources.FindObjectsOfTypeAll<Item_Object>())
        {
            if (item == null || item.itemData == null || item.itemData.prefabName != MusicRadioItemId || item.gameObject.scene.IsValid())
            {
                continue;
            }

            // After the prefab is added and the list is refreshed, the GetItemObjectPrefab call at
            // the top of this method can find it, so later calls return early.
            baseDatabase.itemPrefabs.Add(item.gameObject);
            CL_AssetManager.RefreshDatabaseList();
            return item;
        }

        return null;
    }

    /// <summary>
    /// Returns false at the first output that cannot be produced, and true when every output passes
    /// or there are no outputs. The checks are not read-only: resolving a prop may build and cache
    /// the large crate, and checking the radio may add it to the asset database.
    /// </summary>
    private static bool CanResolvePropCraftOutputs(CombinationRecipe recipe)
    {
        foreach (string output in recipe.Outputs)
        {
            // The prefix test ignores case, and Substring removes exactly propInput.Length
            // characters, leaving the prefab name that PropOutput added.
            if (output.StartsWith(propInput, StringComparison.OrdinalIgnoreCase) && FindCraftedPropPrefab(output.Substring(propInput.Length)) == null)
            {
                return false;
            }

            if (output == ItemOutput(MusicRadioItemId) && EnsureMusicRadioItemAsset() == null)
            {
                return false;
            }

            // A vending recipe fails this check when none of the priced items resolve to a prefab,
            // because it would spawn nothing.
            if ((output == "func:vending_stock_10" || output == "func:vending_stock_15") && GetSupplyCrateVendingStock().Count == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a new list each call by pairing each priced id in SupplyCrateVendingPrices with its
    /// item prefab. Ids with no prefab or no itemData are left out, so the list may be empty.
    /// </summary>
    private static List<KeyValuePair<Item_Object, int>> GetSupplyCrateVendingStock()
    {
        List<KeyValuePair<Item_Object, int>> stock = new List<KeyValuePair<Item_Object, int>>();
        foreach (KeyValuePair<string, int> priceEntry in SupplyCrateVendingPrices)
        {
            Item_Object? item = CL_AssetManager.GetItemObjectPrefab(priceEntry.Key);
            if (item != null && item.itemData != null)
            {
                stock.Add(new KeyValuePair<Item_Object, int>(item, priceEntry.Value));
            }
        }

        return stock;
    }

    /// <summary>
    /// Spends the budget on random affordable items, then spawns them near the craft location.
    /// </summary>
    private static void SpawnVendingStock(Vector3 location, int budget)
    {
        List<KeyValuePair<Item_Object, int>> stockPool = GetSupplyCrateVendingStock();
        List<Item_Object> purchased = new List<Item_Object>();
        int remaining = budget;
        while (remaining > 0)
        {
            // Each round keeps only the entries whose price fits what is left. Picks are made with
            // replacement, so the same item can be bought more than once. For example, with prices
            // 4 and 7 and a budget of 10, picking 7 leaves 3, nothing fits, and the loop ends with
            // one item. Picking 4 twice leaves 2 and ends with two items.
            List<KeyValuePair<Item_Object, int>> affordable = stockPool.FindAll(entry => entry.Value <= remaining);
            if (affordable.Count == 0)
            {
                break;
            }

            // Random.Range with integer arguments excludes the upper bound, so the index always
            // stays within the affordable list.
            KeyValuePair<Item_Object, int> selected = affordable[UnityEngine.Random.Range(0, affordable.Count)];
            purchased.Add(selected.Key);
            remaining -= selected.Value;
        }

        ENT_Player? localPlayer = ENT_Player.GetPlayer();
        // With no local player or no camera, a null transform is passed to GetCraftOutputPosition
        // instead.
        Transform? arcCamera = localPlayer == null || localPlayer.cam == null ? null : localPlayer.cam.transform;
        for (int index = 0; index < purchased.Count; index++)
        {
            // The index and total count are passed so that GetCraftOutputPosition can give each
            // purchased item its own place. Copies are parented under the current level root.
            GameObject spawned = UnityEngine.Object.Instantiate(
                purchased[index].gameObject,
                GetCraftOutputPosition(location, arcCamera, index, purchased.Count),
                Quaternion.identity,
                WorldLoader.GetCurrentLevelParentRoot());
            spawned.SetActive(true);

            Item_Object? item = spawned.GetComponent<Item_Object>();
            // The Item_Object component is passed on even if GetComponent found none.
            ApplyPreservingSalts(item);

            GameEntity? entity = spawned.GetComponent<GameEntity>();
            // Spawned objects without a GameEntity are still placed and activated, but their
            // physics reset and craft animation are skipped.
            if (entity == null)
            {
                continue;
            }

            ResetCraftOutputPhysics(entity);
            AnimateCraftOutput(entity);
        }
    }

    /// <summary>
    /// Identifies the recipe-paper note recipe by its effect marker in Outputs. A null recipe
    /// returns false.
    /// </summary>
    private static bool IsRecipeNoteCraft(CombinationRecipe? recipe)
    {
        return recipe != null && Array.IndexOf(recipe.Outputs, "effect:recipe_note") >= 0;
    }
}
