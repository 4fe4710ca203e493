// Stand-in for the game's skills (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken, keywordToken;
            public Sprite icon;
        }
    }

    // One skill slot: its family's chosen skill (or the top override), stocks and recharge.
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Contextual, Replacement, Network }

        public string skillName;
        public bool hideInCharacterSelect;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public int stock;
        public float rechargeStopwatch;

        SkillDef chosen, current;
        // Replaced, never changed in place, so a cloned body never shares it with its prefab.
        (object source, SkillDef def, SkillOverridePriority priority)[] overrides = Array.Empty<(object, SkillDef, SkillOverridePriority)>();
        internal int step;
        internal float stepGrace;
        internal EntityState lastState;

        public SkillDef baseSkill => chosen ? chosen : _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef skillDef { get { Refresh(); return current; } }
        /// <summary>
        /// The game's GenericSkill also adds bonus stocks that the body's items grant to its base
        /// stock; here the maximum is always the definition's baseMaxStock alone.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        /// <summary>
        /// The game shortens this interval with the body's cooldown scaling from items; here it is
        /// always the definition's baseRechargeInterval, unchanged.
        /// </summary>
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        // The loadout's choice for this slot (the host picks alternates with it).
        public void SetBaseSkill(SkillDef def) { chosen = def; Refresh(); }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides = overrides.Where(o => o.source != source || o.def != def).Append((source, def, priority)).ToArray();
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides = overrides.Where(o => o.source != source || o.def != def || o.priority != priority).ToArray();
            Refresh();
        }

        void Refresh()
        {
            SkillDef top = baseSkill;
            var best = SkillOverridePriority.Default;
            bool any = false;
            foreach (var o in overrides)
                if (!any || o.priority >= best) { any = true; best = o.priority; top = o.def; }
            if (top == current) return;
            bool first = current == null;
            current = top;
            step = 0; stepGrace = 0f; lastState = null; rechargeStopwatch = 0f;
            if (!top) return;
            if (first || top.fullRestockOnAssign) stock = top.baseMaxStock;
            else stock = Mathf.Min(stock, top.baseMaxStock);
        }

        void Start() => Refresh();

        public bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !def.CanExecute(this)) return false;
            def.OnExecute(this);
            return true;
        }

        public void AddOneStock() { stock = Mathf.Min(stock + 1, maxStock); }
        public void ResetStock() { stock = maxStock; rechargeStopwatch = 0f; }

        // Adds recharge time; each full interval gives back rechargeStock stocks.
        public void RunRecharge(float dt)
        {
            var def = skillDef;
            if (!def || def.rechargeStock <= 0) return;
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += dt;
            float iv = finalRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= iv)
            {
                stock = Mathf.Min(maxStock, stock + def.rechargeStock);
                if (iv <= 0f) rechargeStopwatch = 0f; else rechargeStopwatch -= iv;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        // The state this skill last started is still queued or running on its machine.
        internal bool StateRunning()
        {
            var m = lastState != null ? stateMachine : null;
            return m && (m.state == lastState || m.nextState == lastState);
        }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def) return;
            def.OnFixedUpdate(this, Time.fixedDeltaTime);
            bool running = StateRunning();
            if (running && def.forceSprintDuringState && characterBody) characterBody.isSprinting = true;
            if (!running || !def.beginSkillCooldownOnSkillEnd) RunRecharge(Time.fixedDeltaTime);
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd,
            cancelSprintingOnActivation = true, forceSprintDuringState, canceledFromSprinting, isCombatSkill = true, mustKeyPress;

        // Enough stock, and the activation machine has nothing queued and can be interrupted.
        public virtual bool CanExecute(GenericSkill skill)
        {
            var m = skill.stateMachine;
            return skill.stock >= requiredStock && m && m.nextState == null && m.CanInterruptState(interruptPriority);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skill) => activationState.Create();

        public virtual void OnExecute(GenericSkill skill)
        {
            var s = InstantiateNextState(skill);
            if (s == null || !skill.stateMachine.SetInterruptState(s, interruptPriority)) return;
            skill.lastState = s;
            skill.stock = Mathf.Max(0, skill.stock - stockToConsume);
            if (resetCooldownTimerOnUse) skill.rechargeStopwatch = 0f;
            var body = skill.characterBody;
            if (!body) return;
            if (cancelSprintingOnActivation) body.isSprinting = false;
            body.OnSkillActivated(skill);
        }

        public virtual void OnFixedUpdate(GenericSkill skill, float dt) { }
    }

    // Each use hands the next state its step; the step goes back to 0 once the skill has been
    // ready to use (CanExecute) for longer than stepGraceDuration.
    public class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public interface IStepSetter { void SetStep(int i); }

        public override EntityState InstantiateNextState(GenericSkill skill)
        {
            var s = base.InstantiateNextState(skill);
            (s as IStepSetter)?.SetStep(skill.step);
            return s;
        }

        public override void OnExecute(GenericSkill skill)
        {
            var before = skill.lastState;
            base.OnExecute(skill);
            if (skill.lastState == before) return;
            skill.step = stepCount > 0 ? (skill.step + 1) % stepCount : 0;
            skill.stepGrace = 0f;
        }

        public override void OnFixedUpdate(GenericSkill skill, float dt)
        {
            skill.stepGrace = CanExecute(skill) ? skill.stepGrace + dt : 0f;
            if (skill.stepGrace > stepGraceDuration) skill.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;

        [Serializable]
        public struct Variant { public SkillDef skillDef; }
    }
}
