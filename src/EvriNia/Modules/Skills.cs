/*
 * Builds the skill side of a body. ClearGenericSkills removes the cloned slots,
 * CreateGenericSkillWithSkillFamily adds a slot with its own empty family, CreateSkillDef copies a
 * SkillDefInfo into a new def, and the Add…Skills methods append defs to a slot's family through
 * the SkillLocator. Those Add…Skills methods need the matching slot created first, since they read
 * skillLocator.primary and the rest. Every new family and def is queued in Content when it is
 * made.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Modules
{
    // Skill slots, families and defs for the body prefab; every family and def reaches the content pack.
    internal static class Skills
    {
        // Removes the skill slots the cloned body came with.
        internal static void ClearGenericSkills(GameObject bodyPrefab)
        {
            // Only the components go; the SkillLocator's slot fields keep referring to them until
            // CreateGenericSkillWithSkillFamily reassigns them.
            foreach (GenericSkill skill in bodyPrefab.GetComponents<GenericSkill>())
                Object.DestroyImmediate(skill);
        }

        // A slot with an empty family, set as the SkillLocator's skill for that slot.
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, SkillSlot skillSlot, bool hidden = false)
        {
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            // The slot's enum name becomes the family name, so Primary on a body named MyBody
            // gives the family MyBodyPrimaryFamily.
            GenericSkill skill = CreateGenericSkillWithSkillFamily(bodyPrefab, skillSlot.ToString(), hidden);
            // Any other slot value, such as None, leaves the locator untouched, which makes this
            // the same as the string overload.
            switch (skillSlot)
            {
                case SkillSlot.Primary: skillLocator.primary = skill; break;
                case SkillSlot.Secondary: skillLocator.secondary = skill; break;
                case SkillSlot.Utility: skillLocator.utility = skill; break;
                case SkillSlot.Special: skillLocator.special = skill; break;
            }
            return skill;
        }

        // A slot with an empty family that no SkillLocator slot points at.
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, string familyName, bool hidden = false)
        {
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = familyName;
            skill.hideInCharacterSelect = hidden;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + familyName + "Family";
            // The family starts empty; AddSkillsToFamily fills it, and until then it has no
            // default skill.
            family.variants = new SkillFamily.Variant[0];
            skill._skillFamily = family;
            Content.AddSkillFamily(family);
            return skill;
        }

        internal static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo) => CreateSkillDef<SkillDef>(skillDefInfo);

        internal static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            // T lets callers build a SkillDef subclass, such as a SteppedSkillDef for a combo
            // primary, through the same field copy.
            T skillDef = ScriptableObject.CreateInstance<T>();
            skillDef.skillName = skillDefInfo.skillName;
            // The def's skillName and its object name both come from skillName.
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.icon = skillDefInfo.skillIcon;
            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;
            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;
            skillDef.resetCooldownTimerOnUse = skillDefInfo.resetCooldownTimerOnUse;
            skillDef.fullRestockOnAssign = skillDefInfo.fullRestockOnAssign;
            skillDef.dontAllowPastMaxStocks = skillDefInfo.dontAllowPastMaxStocks;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;
            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.forceSprintDuringState = skillDefInfo.forceSprintDuringState;
            // The def is queued even if it never joins a family.
            Content.AddSkillDef(skillDef);
            return skillDef;
        }

        // Appends the defs as variants; the first variant of a family is its default.
        internal static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            // The existing variants are copied and the new ones appended, so call order sets
            // variant order and the first def put into an empty family becomes its default.
            var variants = new System.Collections.Generic.List<SkillFamily.Variant>(skillFamily.variants);
            foreach (SkillDef skillDef in skillDefs) variants.Add(new SkillFamily.Variant { skillDef = skillDef });
            skillFamily.variants = variants.ToArray();
        }

        internal static void AddPrimarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        internal static void AddSecondarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        internal static void AddUtilitySkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        internal static void AddSpecialSkills(GameObject bodyPrefab, params SkillDef[] skillDefs) =>
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
    }

    // What a skill def is made from. Left-out fields keep these defaults: one stock, restocked one
    // at a time, and each use costs it, so the skill goes on cooldown.
    internal class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        /// <summary>
        /// Empty rather than null, so a def built without keywords still gets an array.
        /// </summary>
        public string[] keywordTokens = new string[0];
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        /// <summary>
        /// Any is the lowest priority, so such a skill cuts into a BaseMeleeAttack only after its
        /// early-exit time, when that state's minimum drops to Any.
        /// </summary>
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool resetCooldownTimerOnUse = false;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks = false;
        public bool beginSkillCooldownOnSkillEnd = false;
        public bool mustKeyPress = false;

        public bool isCombatSkill = true;
        public bool canceledFromSprinting = false;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState = false;

        /// <summary>
        /// Meant for object initializers; every field not set keeps the default shown above.
        /// </summary>
        public SkillDefInfo() { }

        // A primary: no cooldown and no stock cost. An agile one can be used while sprinting.
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            // A zero interval with zero required and consumed stock lets the skill be used again
            // as soon as its state allows.
            baseRechargeInterval = 0f;
            requiredStock = 0;
            stockToConsume = 0;
            // agile true gives cancelSprintingOnActivation false and keywordTokens of just
            // KEYWORD_AGILE; agile false cancels sprinting and leaves the keyword list empty.
            cancelSprintingOnActivation = !agile;
            if (agile) keywordTokens = new[] { "KEYWORD_AGILE" };
        }
    }
}
