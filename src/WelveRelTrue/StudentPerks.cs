/*
 * Defines the ten student perks, registers them once into separate perk databases, and steers perk
 * selection and perk effects toward them. EnsureRegistered builds the perks, stores them in
 * PerkRegistry under student_experimental and student_normal, and injects those lists plus
 * student_base into the asset manager, each with its own spawn pool and tag. A Harmony prefix on
 * App_PerkPage.GetRandomPerk filters the candidate list in place for players holding
 * student_amalgamator_perk. Helper queries read perk stacks and the crafter's private isPickingUp
 * flag, and two perk modules use them to grant Climber perks and to switch a gravity buff.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WelveRelTrue
{
    // The ten student perks plus an isolated "student_base" database holding Awakened
    // Amalgamator itself.
    public static class StudentPerks
    {
        public const string Studious = "student_studious_nature";
        public const string Envious = "student_envious_nature";
        public const string Curious = "student_curious_nature";
        public const string Meditative = "student_meditative_nature";
        public const string Deconstruction = "student_deconstruction";
        public const string Preserving = "student_preserving_salts";
        public const string Repetition = "student_obsessive_repetition";
        public const string Precise = "student_precise_tools";
        public const string Observation = "student_observation";
        public const string Potent = "student_potent_ingredients";

        /// <summary>
        /// Filter set for FilterCandidates: without Envious Nature, only perks whose id is in this
        /// set are kept.
        /// </summary>
        private static readonly HashSet<string> StudentIds = new HashSet<string>
        {
            Studious, Envious, Curious, Meditative, Deconstruction, Preserving,
            Repetition, Precise, Observation, Potent
        };
        private static readonly FieldInfo IsPickingUpField =
            AccessTools.Field(typeof(HandItem_Crafter), "isPickingUp");
        /// <summary>
        /// Set only after every registration and injection has run, so a call made before the asset
        /// manager exists is retried on a later call.
        /// </summary>
        private static bool registered;

        public static int Stacks(string id)
        {
            // Returns 0 when there is no player or the player lacks the perk, so callers can test
            // > 0 without null checks.
            Perk perk = ENT_Player.GetPlayer()?.GetPerk(id);
            return perk == null ? 0 : perk.stackAmount;
        }

        public static void EnsureRegistered()
        {
            if(registered || CL_AssetManager.GetAssetManager() == null) return;

            RegisterExperimental(Studious, "Studious Nature", "Crafting takes three seconds. Recipes are never blacklisted.");
            RegisterExperimental(Envious, "Envious Nature", "Only Climber perks appear as perk options.");
            RegisterExperimental(Curious, "Curious Nature", "Crafting five items that don't have a recipe will punish you. Each crafting component has a 50% chance to remain.");
            RegisterExperimental(Meditative, "Meditative Nature", "Both hands are occupied while using the Awakened Amalgamator. Gravity is reduced by 37% while using it.",
                builder => builder.AddModule(new StudentMeditativeGravityModule()));
            RegisterNormal(Deconstruction, "Deconstruction", "Using the Awakened Amalgamator in your left hand acts as if you are crafting with the Pestle.", false);
            RegisterNormal(Preserving, "Preserving Salts", "Crafted buff items have 20% more buff duration.", true);
            // The arguments after the stacking flag are maxStacks and cost, so this perk stacks to
            // 3; the others default to 100 stacks and cost 0 unless given here.
            RegisterNormal(Repetition, "Obsessive Repetition", "The most recent blacklisted recipe remains craftable.", true, 3);
            RegisterNormal(Precise, "Precise Tools", "Each crafted reagent has a 50% chance to duplicate.", true);
            RegisterNormal(Observation, "Observation", "Gain three random Climber perks.", false, 1, 10,
                builder => builder.AddModule(new StudentObservationModule()));
            RegisterNormal(Potent, "Potent Ingredients", "Crafted item modifications are doubled.", true, 100, 12);

            // Each Inject sets the spawn pool and adds the tag on every perk in that list; the
            // standard and experimental tags are also the ones IsClimberPerk checks.
            PerkRegistry.Register("student_base", AwakenedAmalgamator.GetStudentPerk());
            PerkRegistry.Inject("student_base", "student_perks_base", Perk.PerkPool.Special, "student");
            PerkRegistry.Inject("student_normal", "student_perks_normal", Perk.PerkPool.Standard, "standard");
            PerkRegistry.Inject("student_experimental", "student_perks_experimental", Perk.PerkPool.Experimental, "experimental");
            registered = true;
        }

        private static void RegisterExperimental(string id, string title, string description,
            Func<PerkBuilder, PerkBuilder> configure = null)
        {
            // Experimental perks never stack, are marked as buffs and carry the unstable tag.
            PerkBuilder builder = new PerkBuilder(id, title).WithDescription(description).WithStacking(false, 100);
            Perk perk = (configure == null ? builder : configure(builder)).Build();
            perk.perkType = Perk.PerkType.Buff;
            perk.tags.Add("unstable");
            PerkRegistry.Register("student_experimental", perk);
        }

        private static void RegisterNormal(string id, string title, string description,
            bool stackable = true, int maxStacks = 100, int cost = 0,
            Func<PerkBuilder, PerkBuilder> configure = null)
        {
            PerkBuilder builder = new PerkBuilder(id, title).WithDescription(description).WithStacking(stackable, maxStacks);
            Perk perk = (configure == null ? builder : configure(builder)).Build();
            perk.cost = cost;
            PerkRegistry.Register("student_normal", perk);
        }

        public static bool IsAmalgamatorOpen(ENT_Player player)
        {
            // Returns false when the field can't be reflected, so the gravity module then never
            // applies its buff.
            if(player?.hands == null || IsPickingUpField == null) return false;
            foreach(ENT_Player.Hand hand in player.hands)
            {
                // True if any hand holds an Awakened Amalgamator crafter that is picking up, the
                // same condition that drives the two-hand pose.
                if(hand?.GetHandItem() is HandItem_Crafter crafter &&
                    crafter.item != null && crafter.item.prefabName == AwakenedAmalgamator.ItemId &&
                    (bool)IsPickingUpField.GetValue(crafter)) return true;
            }
            return false;
        }

        public static bool HasLeftHandDeconstruction(HandItem_Crafter crafter)
        {
            // Hand id 0 counts as the left hand, the same id that gets the left position in the
            // Meditative pose.
            return crafter?.hand != null && crafter.hand.id == 0 && Stacks(Deconstruction) > 0;
        }

        [HarmonyPatch(typeof(App_PerkPage), "GetRandomPerk")]
        private static class StudentPerkPoolPatch
        {
            /// <summary>
            /// Runs before the original picks from perkList, so the original only chooses among
            /// what FilterCandidates keeps or adds.
            /// </summary>
            private static void Prefix(App_PerkPage __instance, List<Perk> perkList)
            {
                FilterCandidates(__instance, perkList);
            }
        }

        public static void FilterCandidates(App_PerkPage page, List<Perk> candidates)
        {
            // Registration is ensured here so the student lists exist when the first perk page
            // rolls.
            EnsureRegistered();
            // Players without student_amalgamator_perk get the list untouched.
            if(page == null || candidates == null || ENT_Player.GetPlayer()?.GetPerk("student_amalgamator_perk") == null) return;

            bool envious = Stacks(Envious) > 0;
            List<Perk> climberPerks = CL_AssetManager.GetBaseAssetDatabase()?.perkAssets;
            // With Envious Nature a perk survives only if it is in the base database and carries
            // the tag for this page type, standard or experimental; otherwise only the ten student
            // ids survive.
            candidates.RemoveAll(perk => perk == null || (envious
                ? climberPerks == null || !climberPerks.Contains(perk) || !IsClimberPerk(perk, page.perkPageType)
                : !StudentIds.Contains(perk.id)));
            // Refilling happens only when filtering emptied the list, so perks that passed the
            // filter are never mixed with refill entries.
            if(candidates.Count > 0) return;

            // Any page type other than Experimental is treated as standard, both for the source
            // list here and for the spawn pool check below.
            IReadOnlyList<Perk> allowed = envious
                ? climberPerks
                : PerkRegistry.Get(page.perkPageType == App_PerkPage.PerkPageType.Experimental
                    ? "student_experimental" : "student_normal");
            if(allowed == null) return;

            foreach(Perk perk in allowed)
            {
                // The registry lists had spawnPool set by Inject during registration, so
                // student_normal perks match the Standard pool and student_experimental perks
                // match the Experimental pool.
                if(perk != null && perk.spawnPool == (page.perkPageType == App_PerkPage.PerkPageType.Experimental
                    ? Perk.PerkPool.Experimental : Perk.PerkPool.Standard) &&
                    (!envious || IsClimberPerk(perk, page.perkPageType)) && perk.CanSpawn())
                {
                    candidates.Add(perk);
                }
            }
        }

        private static bool IsClimberPerk(Perk perk, App_PerkPage.PerkPageType pageType)
        {
            return perk?.tags != null && perk.tags.Contains(
                pageType == App_PerkPage.PerkPageType.Experimental ? "experimental" : "standard");
        }

        public static void GrantClimberPerks(ENT_Player player, int count)
        {
            List<Perk> climberPerks = CL_AssetManager.GetBaseAssetDatabase()?.perkAssets;
            if(player == null || climberPerks == null) return;
            // The candidate list is rebuilt on each pass, so every pick sees CanSpawn after the
            // previous AddPerk.
            for(int i = 0; i < count; i++)
            {
                List<Perk> candidates = new List<Perk>();
                foreach(Perk perk in climberPerks)
                {
                    if(perk != null && perk.spawnPool == Perk.PerkPool.Standard &&
                        IsClimberPerk(perk, App_PerkPage.PerkPageType.Standard) && perk.CanSpawn())
                        candidates.Add(perk);
                }
                // Stops early once no perk qualifies, so fewer than count perks may be granted.
                if(candidates.Count == 0) return;
                // Random.Range with int arguments excludes the upper bound, so any index from 0 to
                // Count - 1 can be chosen.
                player.AddPerk(candidates[UnityEngine.Random.Range(0, candidates.Count)], 1, true);
            }
        }
    }

    // Gravity is active only while the Amalgamator is open, and Observation reacts once when earned.
    [Serializable]
    public sealed class StudentObservationModule : PerkModule
    {
        public override void AddModule(int amount = 1, bool firstTime = true)
        {
            // Grants perks only on the first addition, three Climber perks per amount: an amount
            // of 2 gives 6.
            if(firstTime && ENT_Player.GetPlayer() != null) StudentPerks.GrantClimberPerks(ENT_Player.GetPlayer(), 3 * amount);
        }
    }

    [Serializable]
    public sealed class StudentMeditativeGravityModule : PerkModule
    {
        private const string GravityBuffId = "student_meditative_gravity";
        /// <summary>
        /// Remembers whether the buff is on, so Update acts only when the open state changes.
        /// </summary>
        private bool applied;

        public override void Update()
        {
            ENT_Player player = ENT_Player.GetPlayer();
            if(player == null) return;
            bool shouldApply = StudentPerks.IsAmalgamatorOpen(player);
            // Nothing happens while the state is unchanged, so the buff is added once when the
            // Amalgamator opens and removed once when it closes.
            if(shouldApply == applied) return;
            applied = shouldApply;
            if(!applied)
            {
                player.RemoveBuff(GravityBuffId);
                return;
            }
            // A single addGravity entry of -0.37, with its cap set to the same value; it is taken
            // away by RemoveBuff when the Amalgamator closes or the perk is destroyed.
            BuffContainer buff = new BuffContainer
            {
                id = GravityBuffId,
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff { id = "addGravity", amount = -.37f, maxAmount = -.37f }
                },
                buffTime = 1f,
                loseOverTime = false,
                multiplier = 1f
            };
            buff.Initialize();
            player.Buff(buff);
        }

        public override void OnDestroy(Perk source)
        {
            // Clearing applied means a later Update adds the buff again if the Amalgamator is
            // still open.
            ENT_Player.GetPlayer()?.RemoveBuff(GravityBuffId);
            applied = false;
        }
    }
}
