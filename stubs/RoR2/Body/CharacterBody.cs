// Stand-in for the game's character body (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags] public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1 }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public BodyFlags bodyFlags;
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject defaultCrosshairPrefab, preferredPodPrefab;
        public EntityStates.SerializableEntityStateType preferredInitialStateType;
        public bool isChampion, isElite;
        public Component currentVehicle;
        public CharacterMaster master { get; set; }

        // Base and per-level stats; the computed stats below are public fields so hooks can adjust them.
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseMaxShield, levelMaxShield,
            baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f, levelJumpPower,
            baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit,
            baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float level = 1f;
        public float maxHealth, regen, maxShield, moveSpeed, acceleration, jumpPower, damage, attackSpeed, crit, armor;
        public int maxJumpCount;

        bool sprinting, statsDirty = true, statsDone;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; MarkAllStatsDirty(); } } }

        HealthComponent hc; CharacterMotor cm; InputBankTest ib; TeamComponent tc; CharacterDirection cd; SkillLocator sl; ModelLocator ml;
        T C<T>(ref T f) where T : Component { if (!f) f = GetComponent<T>(); return f; }
        public HealthComponent healthComponent => C(ref hc);
        public CharacterMotor characterMotor => C(ref cm);
        public InputBankTest inputBank => C(ref ib);
        public TeamComponent teamComponent => C(ref tc);
        public CharacterDirection characterDirection => C(ref cd);
        public SkillLocator skillLocator => C(ref sl);
        public ModelLocator modelLocator => C(ref ml);
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        // A body owned by another player's machine (its identity without authority) is not driven here, even on the host.
        public bool hasEffectiveAuthority => hasAuthority;

        public float radius { get { var c = GetComponent<CapsuleCollider>(); return c ? c.radius : 1f; } }
        public Transform aimOriginTransform;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition { get { var c = GetComponent<CapsuleCollider>(); return c ? transform.position + c.center + Vector3.down * (c.height * 0.5f) : transform.position; } }

        // Seconds since this body last dealt/took damage or used a skill (combat), or took damage (danger).
        public float outOfCombatStopwatch = 100f, outOfDangerStopwatch = 100f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool outOfDanger => outOfDangerStopwatch >= 7f;

        public event Action<GenericSkill> onSkillActivatedAuthority;
        public void OnSkillActivated(GenericSkill skill) { outOfCombatStopwatch = 0f; if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill); }

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() => instances.Remove(this);
        void Start() => RecalculateStats();

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt; outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i]; t.timer -= dt; timedBuffs[i] = t;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.index); }
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Runs through the On.RoR2.CharacterBody.RecalculateStats hook chain into the stat computation.
        public void RecalculateStats() => On.RoR2.CharacterBody.Run_RecalculateStats(Recalc, this);
        static void Recalc(CharacterBody self) => self.ComputeStats();

        void ComputeStats()
        {
            statsDirty = false;
            float lv = level - 1f;
            var a = RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            maxShield = baseMaxShield + levelMaxShield * lv;
            regen = baseRegen + levelRegen * lv;
            float ms = baseMoveSpeed + levelMoveSpeed * lv;
            // Of the items, only the Hoof count enters this computation. The game's
            // RecalculateStats also applies its other items, such as the Syringe to attack speed,
            // which stays at its level value here.
            moveSpeed = ms * (1f + a.moveSpeedMultAdd + 0.14f * (inventory ? inventory.GetItemCountEffective(RoR2Content.Items.Hoof) : 0));   // Paul's Goat Hoof +14% a stack
            if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = ms > 0f ? baseAcceleration * moveSpeed / ms : baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            // The jump count is the base count only, while in the game items can add jumps on top
            // of it.
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + a.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv + a.armorAdd;
            var h = healthComponent;
            if (h)
            {
                // The first computation fills the body; a later rise of max health adds the difference.
                if (!statsDone) { h.health = maxHealth; h.shield = maxShield; }
                else if (maxHealth > oldMax) h.health += maxHealth - oldMax;
                h.health = Mathf.Min(h.health, maxHealth); h.shield = Mathf.Min(h.shield, maxShield);
            }
            statsDone = true;
        }

        // ---- buffs: stacks per BuffIndex, timed stacks expire in FixedUpdate ----
        int[] buffs = new int[0];
        struct TimedBuff { public BuffIndex index; public float timer; }
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        public int GetBuffCount(BuffIndex i) => i >= 0 && (int)i < buffs.Length ? buffs[(int)i] : 0;
        public int GetBuffCount(BuffDef d) => d ? GetBuffCount(d.buffIndex) : 0;
        public bool HasBuff(BuffDef d) => GetBuffCount(d) > 0;

        public void SetBuffCount(BuffIndex i, int count)
        {
            if (i < 0) return;
            if ((int)i >= buffs.Length) Array.Resize(ref buffs, (int)i + 1);
            var def = BuffCatalog.GetBuffDef(i);
            count = Math.Max(0, def && !def.canStack ? Math.Min(count, 1) : count);
            if (buffs[(int)i] == count) return;
            buffs[(int)i] = count;
            MarkAllStatsDirty();
        }
        /// <summary>
        /// There is no server check here, so the counts change on any machine. In the game, AddBuff
        /// and AddTimedBuff warn and return when NetworkServer is not active.
        /// </summary>
        public void AddBuff(BuffIndex i) => SetBuffCount(i, GetBuffCount(i) + 1);
        public void RemoveBuff(BuffIndex i) => SetBuffCount(i, GetBuffCount(i) - 1);

        // A stacking buff gets a stack with its own timer; a non-stacking one refreshes to the longer time.
        public void AddTimedBuff(BuffIndex i, float duration)
        {
            var def = BuffCatalog.GetBuffDef(i);
            if (!def) return;
            if (!def.canStack)
                for (int k = 0; k < timedBuffs.Count; k++)
                    if (timedBuffs[k].index == i) { var t = timedBuffs[k]; t.timer = Mathf.Max(t.timer, duration); timedBuffs[k] = t; return; }
            timedBuffs.Add(new TimedBuff { index = i, timer = duration });
            AddBuff(i);
        }
        public void AddTimedBuff(BuffDef d, float duration) { if (d) AddTimedBuff(d.buffIndex, duration); }
        /// <summary>
        /// This applies the buff directly on any machine. In the game, a call made off the server
        /// is sent to the server instead of changing the count locally.
        /// </summary>
        public void AddTimedBuffAuthority(BuffIndex i, float duration) => AddTimedBuff(i, duration);

        public void ClearTimedBuffs(BuffIndex i)
        {
            for (int k = timedBuffs.Count - 1; k >= 0; k--)
                if (timedBuffs[k].index == i) { timedBuffs.RemoveAt(k); RemoveBuff(i); }
        }
        public void ClearTimedBuffs(BuffDef d) { if (d) ClearTimedBuffs(d.buffIndex); }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff;
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        // Gives each new def the next index; defs registered before keep theirs.
        public static void Register(BuffDef[] add)
        {
            foreach (var d in add)
                if (d && !defs.Contains(d)) { d.buffIndex = (BuffIndex)defs.Count; defs.Add(d); }
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("HiddenInvincibility");
            static BuffDef Make(string n) { var d = ScriptableObject.CreateInstance<BuffDef>(); d.name = "bd" + n; BuffCatalog.Register(new[] { d }); return d; }
        }
        public static class Items
        {
            public static readonly ItemDef Syringe = ItemCatalog.Make("Syringe", ItemTier.Tier1), Crowbar = ItemCatalog.Make("Crowbar", ItemTier.Tier1),
                JumpBoost = ItemCatalog.Make("JumpBoost", ItemTier.Tier2), Hoof = ItemCatalog.Make("Hoof", ItemTier.Tier1);
        }
    }
}
