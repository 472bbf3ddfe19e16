/*
 * Turns crafted consumables into titled, tinted variants whose buffs are kept as JSON in the
 * item's custom data, and later rebuilds an inactive hand-item clone from that data.
 * ConfigureSpecialConsumable picks buffs for an effect key and passes them to SetVariantBuff,
 * which stores buff, title and color; PrepareCraftedVariant reads those keys back and clones the
 * prefab's hand item, applying buffs, blink and piton changes and a tint, and skips the rebuild
 * when the stored signature is unchanged. The Demalgamator is built as a red clone of the
 * Craftcube crafter, and FindDecraftMatch inverts item recipes for it. GetModificationDescription
 * turns the same stored keys into tooltip lines.
 */
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using UnityEngine;
using HarmonyLib;
using WelveRelTrue;
using UnityEngine.UI;
using TMPro;

public static partial class AwakenedAmalgamator
{
    /// <summary>
    /// Unknown effect keys match no branch and leave the item untouched. Potency scales each amount
    /// linearly, e.g. variant_moon at potency 2 gives addGravity -1.3. The fourth argument
    /// stretches duration: 3 for air lasts three times as long, .6 for runner is shorter. Each buff
    /// passes -1 as its third argument, which SetVariantBuff turns into a max equal to the amount.
    /// </summary>
    private static void ConfigureSpecialConsumable(Item item,string effect,float potency){
        if(effect=="variant_anchor")SetVariantBuff(item,"Anchor Bar",new Color(.85f,.45f,.15f),1,
            PerkBuilder.Buff("addPitonSecure",2f*potency,-1),PerkBuilder.Buff("addStillGripStrength",1f*potency,-1));
        else if(effect=="variant_grip")SetVariantBuff(item,"Grip Bar",Color.white,1,
            PerkBuilder.Buff("addStamina",2f*potency,-1));
        else if(effect=="variant_moon")SetVariantBuff(item,"Moon Pills",new Color(.65f,.3f,1),.75f,
            PerkBuilder.Buff("addGravity",-.65f*potency,-1));
        else if(effect=="variant_air")SetVariantBuff(item,"Air Injector",Color.cyan,3,
            PerkBuilder.Buff("addAirControl",1.5f*potency,-1),PerkBuilder.Buff("addReach",.25f*potency,-1));
        else if(effect=="variant_shell")SetVariantBuff(item,"Shell Bar",new Color(.4f,.5f,.65f),1,
            PerkBuilder.Buff("knockbackResist",2f*potency,-1),PerkBuilder.Buff("damageResist",1f*potency,-1));
        else if(effect=="variant_runner")SetVariantBuff(item,"Runner Pills",new Color(1,.6f,.1f),.6f,
            PerkBuilder.Buff("addGroundedSpeed",.5f*potency,-1),PerkBuilder.Buff("addGroundedJump",.5f*potency,-1));
        else if(effect=="variant_rest")SetVariantBuff(item,"Rest Pills",new Color(.15f,.75f,.5f),1,
            PerkBuilder.Buff("addGroundedStaminaRegen",.5f*potency,-1));
    }
    /// <summary>
    /// Any parsed value that is not above zero becomes 1, so callers can multiply without checks: 0
    /// gives 1, 2.5 stays 2.5.
    /// </summary>
    private static float GetPositiveMultiplier(Item item,string key){float value=ParseCustomFloat(item,key);return value>0?value:1;}
    private static void SetVariantBuff(Item item,string title,Color color,float durationMultiplier,
        params PerkBuilder.BuffDefinition[] buffs){
        // The prefab's buff or food container supplies the base loseRate and perk setting; with no
        // prefab or container the rate falls back to .025.
        Item_Object prefab=CL_AssetManager.GetItemObjectPrefab(item.prefabName);
        HandItem hand=prefab==null?null:prefab.itemData.handItemAsset;
        BuffContainer source=(hand as HandItem_Buff)?.buff??(hand as HandItem_Food)?.buff;
        // loseRate is divided by durationMultiplier, so a .025 source with multiplier 3 drains at
        // about .0083 and buffTime 1 lasts three times longer.
        float rate=source!=null&&source.loseRate>0?source.loseRate:.025f;
        // The GUID keeps each variant container's id distinct, and AppendBuffSummary looks up
        // saved durations by that id. With no source container, perks are allowed to affect the
        // rate.
        BuffContainer container=new BuffContainer{id="amalgamator_variant_"+Guid.NewGuid().ToString("N"),
            desc=title,buffs=new List<BuffContainer.Buff>(),loseRate=rate/durationMultiplier,
            loseRateEffectedByPerks=source==null||source.loseRateEffectedByPerks,loseOverTime=true,buffTime=1,multiplier=1};
        // A negative MaxAmount means the max equals the amount.
        foreach(PerkBuilder.BuffDefinition buff in buffs)container.buffs.Add(new BuffContainer.Buff{id=buff.Id,
            amount=buff.Amount,maxAmount=buff.MaxAmount<0?buff.Amount:buff.MaxAmount});
        // Stored as JSON in custom data, which PrepareCraftedVariant and
        // GetModificationDescription deserialize.
        SetCustomData(item,"AwakenedVariantBuff",JsonUtility.ToJson(container));
        SetCustomData(item,"AwakenedVariantTitle",title);
        // Clearing handItemAsset means PrepareCraftedVariant finds no signature marker and always
        // builds a fresh hand clone.
        item.itemName=title;SetVariantColor(item,color);item.handItemAsset=null;
    }
    /// <summary>
    /// Stored as RGBA hex without '#'; every reader prepends '#' before parsing.
    /// </summary>
    private static void SetVariantColor(Item item,Color color){
        SetCustomData(item,"AwakenedVariantColor",ColorUtility.ToHtmlStringRGBA(color));
    }
    /// <summary>
    /// Only items carrying a variant color are handled; the stored title restores the name even
    /// when the prefab has no hand item to clone.
    /// </summary>
    private static void PrepareCraftedVariant(Item item){
        if(item==null)return;
        string color=GetCustomData(item,"AwakenedVariantColor");
        if(color.Length==0)return;
        item.allowCosmetics=false;
        string title=GetCustomData(item,"AwakenedVariantTitle");
        if(title.Length>0)item.itemName=title;
        Item_Object source=CL_AssetManager.GetItemObjectPrefab(item.prefabName);
        if(source==null||source.itemData==null||source.itemData.handItemAsset==null)return;
        string name="AmalgamatorVariant_"+item.prefabName,buff=GetCustomData(item,"AwakenedVariantBuff");
        // The signature joins every input that shapes the clone, so a change in color, buff JSON,
        // piton jump boost or blink multiplier forces a rebuild, while an unchanged item keeps its
        // current hand asset.
        string signature=color+"|"+buff+"|"+GetCustomData(item,"AwakenedPitonJumpBoost")+"|"+GetCustomData(item,"AwakenedShortBlinkMultiplier");
        CraftedVariantTemplate marker=item.handItemAsset==null?null:item.handItemAsset.GetComponent<CraftedVariantTemplate>();
        if(marker!=null&&marker.Signature==signature)return;
        // Cloning the prefab's hand item rather than the item's current one keeps earlier changes
        // from being applied twice.
        HandItem hand=CloneInactive(source.itemData.handItemAsset.gameObject).GetComponent<HandItem>();
        hand.name=name;hand.item=item;
        hand.gameObject.AddComponent<CraftedVariantTemplate>().Signature=signature;
        if(buff.Length>0){
            BuffContainer container=JsonUtility.FromJson<BuffContainer>(buff);
            // Secondary buffs are cleared so only the variant container applies; food items have
            // useBuff switched on so their container is used.
            if(hand is HandItem_Buff buffItem){buffItem.buff=container;buffItem.useSecondaryBuffs=false;buffItem.secondaryBuffs=new List<BuffContainer>();}
            else if(hand is HandItem_Food food){food.useBuff=true;food.buff=container;}
            // Because the container was just replaced by the stored JSON copy, data entries
            // marking buff value and preserving salts as applied are dropped so they no longer
            // claim effects on this new container.
            item.data.RemoveAll(value=>value!=null&&(value.StartsWith("AwakenedBuffValueApplied=",StringComparison.Ordinal)
                ||value.StartsWith("AwakenedPreservingSaltsApplied=",StringComparison.Ordinal)));
        }
        // With no stored multiplier GetPositiveMultiplier yields 1 and the distance is unchanged.
        if(hand is HandItem_BlinkEye blink)blink.blinkDistance*=GetPositiveMultiplier(item,"AwakenedShortBlinkMultiplier");
        if(hand is HandItem_Piton piton&&ParseCustomFloat(item,"AwakenedPitonJumpBoost")>0){
            // The world piton is cloned so the jump-boost module and yellow tint land on a private
            // copy; the modules list is copied before Add so the source's list is not changed.
            GameObject worldObject=CloneInactive(piton.pitonWorldObject);
            CL_Handhold hold=worldObject.GetComponent<CL_Handhold>();
            if(hold!=null){
                hold.modules=hold.modules==null?new List<HandholdModule>():new List<HandholdModule>(hold.modules);
                hold.modules.Add(new HandholdModule_JumpBoost{jumpBoost=ParseCustomFloat(item,"AwakenedPitonJumpBoost"),boostInLookDir=0,fovAdjust=5});
                hold.useSharedHandholdMaterial=false;
            }
            CraftedItemColorFilter worldFilter=worldObject.AddComponent<CraftedItemColorFilter>();
            worldFilter.Color=Color.yellow;worldFilter.Apply();
            // Kept inactive as a template; InstantiatePlacedPiton activates each placed copy, and
            // VariantPitonTemplate keeps a reference to it on the hand clone.
            worldObject.SetActive(false);
            piton.pitonWorldObject=worldObject;
            piton.gameObject.AddComponent<VariantPitonTemplate>().Template=worldObject;
        }
        // The held tint is applied only when the stored hex parses; an unparsable color leaves the
        // clone untinted.
        if(ColorUtility.TryParseHtmlString("#"+color,out Color tint)){
            CraftedItemColorFilter held=hand.gameObject.AddComponent<CraftedItemColorFilter>();held.Color=tint;held.Apply();
        }
        // The clone stays inactive because it serves as the item's hand template.
        hand.gameObject.SetActive(false);item.handItemAsset=hand;
    }
    /// <summary>
    /// Reuses an existing filter so repeated calls recolor instead of stacking components; items
    /// without a parsable variant color are left alone.
    /// </summary>
    private static void ApplyVariantWorldColor(Item_Object item){
        if(item==null||item.itemData==null)return;
        if(!ColorUtility.TryParseHtmlString("#"+GetCustomData(item.itemData,"AwakenedVariantColor"),out Color color))return;
        CraftedItemColorFilter filter=item.GetComponent<CraftedItemColorFilter>();
        if(filter==null)filter=item.gameObject.AddComponent<CraftedItemColorFilter>();
        filter.Color=color;filter.Apply();
    }
    /// <summary>
    /// Returns early once the Demalgamator prefab is registered, and does nothing if the Craftcube
    /// prefab, its data, the database or a HandItem_Crafter hand is absent.
    /// </summary>
    private static void EnsureDemalgamatorAsset(){
        if(CL_AssetManager.GetItemObjectPrefab(DemalgamatorId)!=null)return;
        Item_Object source=CL_AssetManager.GetItemObjectPrefab("Item_Artifact_Craftcube");
        WKAssetDatabase database=CL_AssetManager.GetBaseAssetDatabase();
        if(source==null||source.itemData==null||database==null||!(source.itemData.handItemAsset is HandItem_Crafter))return;
        Item_Object prefab=CloneInactive(source.gameObject).GetComponent<Item_Object>();prefab.name=DemalgamatorId;
        // The item data is cloned so renaming and the new hand asset do not touch the Craftcube's
        // own data.
        prefab.itemData=source.itemData.GetClone(source.itemData,false);prefab.itemData.prefabName=DemalgamatorId;
        prefab.itemData.itemName="Demalgamator";prefab.itemData.allowCosmetics=false;prefab.itemData.itemAsset=prefab;
        HandItem_Crafter hand=CloneInactive(source.itemData.handItemAsset.gameObject).GetComponent<HandItem_Crafter>();
        // Empty craftables with limitToItems off; the pickup mask is OR-ed so the crafter's
        // existing layers stay selectable alongside the three added ones.
        hand.name=DemalgamatorId;hand.item=prefab.itemData;hand.craftables=new List<Craft_Base>();hand.craftTimer=.3f;
        hand.limitToItems=false;hand.pickupMask|=LayerMask.GetMask("Interactable","Interactable Only World Collide","Pickupable");
        hand.tagWhitelist=new List<string>();hand.tagBlacklist=new List<string>();prefab.itemData.handItemAsset=hand;
        // Both world and held templates are tinted red, the held one with a light .2 sprite tint,
        // then deactivated and marked DontDestroyOnLoad so they outlive scene loads.
        foreach(GameObject target in new[]{prefab.gameObject,hand.gameObject}){
            CraftedItemColorFilter filter=target.AddComponent<CraftedItemColorFilter>();
            filter.Color=Color.red;
            if(target==hand.gameObject)filter.SpriteTintStrength=.2f;
            filter.Apply();target.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(target);
        }
        // After the refresh, GetItemObjectPrefab can find the new prefab, which makes the early
        // check at the top succeed on later calls.
        database.itemPrefabs.Add(prefab.gameObject);CL_AssetManager.RefreshDatabaseList();
    }
    /// <summary>
    /// For each plain recipe, builds an inverse whose inputs are the original outputs and whose
    /// outputs are the original inputs, keeps every inverse that matches the held entities, and
    /// picks one at random.
    /// </summary>
    private static CraftMatchCache FindDecraftMatch(List<GameEntity> held){
        List<CraftMatchCache> matches=new List<CraftMatchCache>();
        foreach(CombinationRecipe recipe in Recipes){
            // Recipes with no outputs or with a CreateFunction cannot be inverted and are skipped.
            if(recipe.Outputs.Length==0||recipe.CreateFunction!=null)continue;
            bool itemOutputs=true;
            // Each output must carry the "item:" prefix; the same flag is then cleared by any
            // unsuitable input.
            foreach(string output in recipe.Outputs)itemOutputs&=output.StartsWith("item:",StringComparison.Ordinal);
            List<string> requiredOutputs=new List<string>();
            foreach(string input in recipe.Inputs){
                int minimumCount=GetInputCount(input,out string groupInput);
                // Inputs must be "item:" followed by a comma list of ids with no further colon;
                // anything else disqualifies the recipe.
                if(!groupInput.StartsWith("item:",StringComparison.Ordinal)||groupInput.Substring(5).Contains(":")){itemOutputs=false;break;}
                string[] rawIds=groupInput.Substring(5).Split(',');
                List<string> acceptedIds=new List<string>();
                foreach(string value in rawIds){
                    string id=value.Trim().Trim('"');
                    // Pestle ids and ids without a loaded prefab are dropped so they are never
                    // returned.
                    if(id==PestleItemId)continue;
                    if(CL_AssetManager.GetItemObjectPrefab(id)!=null)acceptedIds.Add(id);
                }
                // An input that is only the pestle is skipped entirely instead of disqualifying
                // the recipe.
                if(rawIds.Length==1&&rawIds[0].Trim().Trim('"')==PestleItemId)continue;
                if(acceptedIds.Count==0){itemOutputs=false;break;}
                // Each required copy picks a random accepted id, so a count of 2 over ids a and b
                // may return a,a, a,b, b,a or b,b.
                for(int required=0;required<minimumCount;required++)
                    requiredOutputs.Add(ItemOutput(acceptedIds[UnityEngine.Random.Range(0,acceptedIds.Count)]));
            }
            if(!itemOutputs||requiredOutputs.Count==0)continue;
            string[] inputBranches=new string[recipe.Outputs.Length];
            // Each output has its "item:" prefix stripped and the id quoted to form the inverse's
            // input.
            for(int i=0;i<inputBranches.Length;i++)inputBranches[i]="item:"+Quote(recipe.Outputs[i].Substring(5));
            CombinationRecipe inverse=new CombinationRecipe
                {Id=string.Join("+",inputBranches),Inputs=inputBranches,Outputs=requiredOutputs.ToArray(),
                 ReservedInputs=new string[0],PreservedInputs=new string[0],InputCount=inputBranches.Length};
            List<GameEntity> matched=MatchInputs(inverse,held,false);
            if(matched!=null)matches.Add(new CraftMatchCache{Held=new List<GameEntity>(held),Recipe=inverse,Matched=matched});
        }
        // With no match, the result carries only the held list and no recipe; otherwise a random
        // match is returned, so repeated calls may differ.
        return matches.Count==0?new CraftMatchCache{Held=new List<GameEntity>(held)}:matches[UnityEngine.Random.Range(0,matches.Count)];
    }
    /// <summary>
    /// Returns null when nothing is modified; otherwise a bold name header, one line per
    /// modification and a grey footer.
    /// </summary>
    private static string GetModificationDescription(Item item){
        if(item==null)return null;
        List<string> lines=new List<string>();
        foreach(KeyValuePair<string,string> entry in ModificationLabels){
            string value=GetCustomData(item,entry.Key);
            if(value.Length>0)lines.Add(entry.Value+": "+value);
        }
        int timeSteps=ParseDataInt(item,"AwakenedBuffTimeSteps");
        // Each time step multiplies by 1.5: two steps with salts 1.2 give 2.25 × 1.2 = 2.7, shown
        // as "x2.7".
        float buffTimeMultiplier=Mathf.Pow(1.5f,timeSteps)*GetPositiveMultiplier(item,"AwakenedPreservingSaltsMultiplier");
        if(buffTimeMultiplier>1)lines.Add("Buff duration: x"+buffTimeMultiplier.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture));
        // The two recoil multipliers are combined; 0.5 and an absent one give 0.5, shown because
        // it differs from 1.
        float recoilMultiplier=GetPositiveMultiplier(item,"AwakenedRecoilMultiplier")*GetPositiveMultiplier(item,"AwakenedPowerRecoilMultiplier");
        if(recoilMultiplier!=1)lines.Add("Recoil multiplier: "+recoilMultiplier.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture));
        int ammoTier=ParseDataInt(item,"AwakenedAmmoTier");
        // Tier 1 reads "Reloaded ammunition"; tier 3 reads "Reload capacity: x3".
        if(ammoTier>0)lines.Add(ammoTier>=2?"Reload capacity: x"+ammoTier.ToString(System.Globalization.CultureInfo.InvariantCulture):"Reloaded ammunition");
        float blinkMultiplier=ParseCustomFloat(item,"AwakenedShortBlinkMultiplier");
        if(blinkMultiplier>0)lines.Add("Blink range: x"+blinkMultiplier.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture));
        float blinkUsesMultiplier=ParseCustomFloat(item,"AwakenedBlinkUsesMultiplier");
        if(blinkUsesMultiplier>0)lines.Add("Blink uses: x"+blinkUsesMultiplier.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture));
        float autoReload=ParseCustomFloat(item,"AwakenedAutoReload");
        if(autoReload>0)lines.Add("Automatic reload every "+autoReload.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+" seconds");
        if(SoulPatchData.HasFlag(item,"AwakenedNoOverheat"))lines.Add("Cannot overheat");
        if(SoulPatchData.HasFlag(item,"AwakenedDashCooldown"))lines.Add("No repeated dash cooldown");
        if(SoulPatchData.HasFlag(item,"AwakenedSoulItemReturn"))lines.Add("Returns two minutes after destruction");
        string variant=GetCustomData(item,"AwakenedVariantBuff");
        // A variant buff takes precedence; the combined buff item's containers are summarised only
        // when no variant JSON exists.
        if(variant.Length>0)AppendBuffSummary(new List<BuffContainer>{JsonUtility.FromJson<BuffContainer>(variant)},lines,item);
        else if(item.prefabName==CombinedBuffItemId&&item.handItemAsset is HandItem_Buff buffHand){
            List<BuffContainer> buffs=new List<BuffContainer>{buffHand.buff};
            if(buffHand.useSecondaryBuffs&&buffHand.secondaryBuffs!=null)buffs.AddRange(buffHand.secondaryBuffs);
            AppendBuffSummary(buffs,lines,item);
        }
        if(item.prefabName==DemalgamatorId)lines.Add("Crafts with a virtual pestle, then tries to reverse an item recipe.");
        return lines.Count==0?null:"<b>"+item.itemName+"</b>\n"+string.Join("\n",lines)+"\n<color=grey>Something's different..</color>";
    }
    /// <summary>
    /// Sums maxAmount, not amount, per buff id across all containers, and lists each distinct
    /// duration label once.
    /// </summary>
    private static void AppendBuffSummary(List<BuffContainer> buffs,List<string> lines,Item item){
        Dictionary<string,float> totals=new Dictionary<string,float>();
        List<string> durations=new List<string>();
        foreach(BuffContainer buff in buffs){
            if(buff==null||buff.buffs==null)continue;
            foreach(BuffContainer.Buff effect in buff.buffs){
                if(effect==null)continue;float total;
                totals.TryGetValue(effect.id,out total);totals[effect.id]=total+effect.maxAmount;
            }
            if(buff.loseRate>0){
                float duration=1f;
                // A saved duration for the container id replaces the default of 1.
                if(float.TryParse(GetCustomData(item,"AwakenedBuffDuration="+buff.id),System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,out float savedDuration))duration=savedDuration;
                // Duration 1, loseRate .025 and one time step give 1 / .025 × 1.5 = 60 seconds.
                float seconds=duration/buff.loseRate*Mathf.Pow(1.5f,ParseDataInt(item,"AwakenedBuffTimeSteps"))
                    *GetPositiveMultiplier(item,"AwakenedPreservingSaltsMultiplier");
                string label=seconds.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture);
                if(!durations.Contains(label))durations.Add(label);
            }
        }
        float valueMultiplier=GetPositiveMultiplier(item,"AwakenedBuffValueMultiplier");
        foreach(KeyValuePair<string,float> total in totals)
            lines.Add(GetBuffLabel(total.Key)+": "+(total.Value*valueMultiplier).ToString("+0.##;-0.##;0",System.Globalization.CultureInfo.InvariantCulture));
        if(durations.Count>0)lines.Add("Buff durations: "+string.Join(", ",durations)+" seconds");
    }
    /// <summary>
    /// Ids without a friendly name are shown as they are.
    /// </summary>
    private static string GetBuffLabel(string id){
        switch(id){
            case "addJumpBoost":return "Charged jump boost";case "addReach":return "Reach";
            case "addPitonSecure":return "Piton security";case "addStillGripStrength":return "Grip while still";
            case "gripResist":return "Grip loss resistance";case "addExtraJumps":return "Extra jumps";
            case "addStaminaAfterExtraJump":return "Stamina after an extra jump";case "addAirControl":return "Air control";
            case "knockbackResist":return "Knockback resistance";case "damageResist":return "Damage resistance";
            case "addGroundedSpeed":return "Ground movement speed";case "addGroundedJump":return "Ground jump strength";
            case "addRestingFriction":return "Resting friction";case "addGroundedStaminaRegen":return "Ground stamina regeneration";
            default:return id;
        }
    }
    /// <summary>
    /// Piton templates are kept inactive, so each placed instance must be activated.
    /// </summary>
    private static GameObject InstantiatePlacedPiton(GameObject original,Vector3 position,Quaternion rotation){
        GameObject result=UnityEngine.Object.Instantiate(original,position,rotation);
        result.SetActive(true);
        return result;
    }
    /// <summary>
    /// propInput, name and count are joined with no separator, so any delimiter must already be in
    /// the arguments.
    /// </summary>
    private static string PropInput(string name,string count){
        return propInput+name+count;
    }
}
