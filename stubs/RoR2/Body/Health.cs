// Stand-in for the game's health, damage and teams (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : NetworkBehaviour
    {
        public float health, shield, barrier;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            var b = body;
            if (b && b.regen > 0f) Heal(b.regen * dt, default, false);
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
        }

        /// <summary>
        /// This has no server check and no healing changes from items. In the game, Heal warns and
        /// returns 0 when NetworkServer is not active.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(fullBarrier, barrier + value); }
        public void AddBarrierAuthority(float value) => AddBarrier(value);

        // Runs through the On.RoR2.HealthComponent.TakeDamageProcess hook chain into the damage itself.
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run_TakeDamageProcess(Process, this, damageInfo);
        static void Process(HealthComponent self, DamageInfo di) => self.TakeDamageProcess(di);

        /// <summary>
        /// There is no server check here, so damage applies on any machine; the game's TakeDamage
        /// warns and returns off the server. Damage here passes through crit, armor, then barrier,
        /// shield and health, followed by the stopwatches, force, receivers and death events. The
        /// game's version also runs item effects and damage-type handling.
        /// </summary>
        void TakeDamageProcess(DamageInfo di)
        {
            var victimBody = body;
            if (!alive || godMode || (victimBody && victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility))) { di.rejected = true; return; }
            var attackerBody = di.attacker ? di.attacker.GetComponent<CharacterBody>() : null;
            float dmg = di.damage * (di.crit ? 2f : 1f);
            float armor = victimBody ? victimBody.armor : 0f;
            dmg = Mathf.Max(0f, dmg * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor)));
            float before = combinedHealth, rest = dmg;
            float b = Mathf.Min(barrier, rest); barrier -= b; rest -= b;
            float s = Mathf.Min(shield, rest); shield -= s; rest -= s;
            health = Mathf.Max(0f, health - rest);
            if (victimBody) { victimBody.outOfDangerStopwatch = 0f; victimBody.outOfCombatStopwatch = 0f; }
            if (attackerBody) attackerBody.outOfCombatStopwatch = 0f;
            if (di.force != Vector3.zero && victimBody && victimBody.characterMotor) victimBody.characterMotor.ApplyForce(di.force);

            var report = new DamageReport(di, this, dmg, before);
            foreach (var r in GetComponents<IOnTakeDamageServerReceiver>()) r.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                GlobalEventManager.ServerCharacterDeath(report);
                var death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
            }
        }
    }

    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster, attackerOwnerMaster;
        public GameObject attacker;
        public bool victimIsBoss;
        public float damageDealt, combinedHealthBeforeDamage;
        public DotController.DotIndex dotType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimIsBoss = victimMaster && victimMaster.isBoss;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // attackerOwnerMaster is left null here. In the game, the report fills it with the
            // owner's master when the attacker is a minion.
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public enum DamageType : uint { Generic = 0 }
    public enum DamageTypeExtended : ulong { Generic = 0 }
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
    public enum DamageColorIndex : byte { Default, Bleed, WeakPoint }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, DamageTypeExtended e, DamageSource s) { damageType = t; damageTypeExtended = e; damageSource = s; }
        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);
    }

    public struct ProcChainMask { }

    /// <summary>
    /// This is an empty component with only the None index. In the game, DotController applies
    /// damage-over-time effects, and its DotIndex lists them.
    /// </summary>
    public class DotController : MonoBehaviour { public enum DotIndex { None = -1 } }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager inst;
        public static GlobalEventManager instance => inst ? inst : (inst = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>());
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        public static event Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;
        public static void ServerDamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r);
        public static void ServerCharacterDeath(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
        public static void RaiseInteraction(Interactor interactor, IInteractable interactable, GameObject go) => OnInteractionsGlobal?.Invoke(interactor, interactable, go);
        // On-hit item effects: the stand-in has no items that proc, so these only count the hits.
        public int hitEnemyCount, hitAllCount;
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => hitEnemyCount++;
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => hitAllCount++;
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Count = 3 }

    public struct TeamMask
    {
        byte a;
        public bool HasTeam(TeamIndex t) => t >= 0 && (a & (1 << (int)t)) != 0;
        public void AddTeam(TeamIndex t) { if (t >= 0) a |= (byte)(1 << (int)t); }
        public static TeamMask GetEnemyTeams(TeamIndex t)
        {
            var m = new TeamMask();
            for (var i = TeamIndex.Neutral; i < TeamIndex.Count; i++) if (i != t) m.AddTeam(i);
            return m;
        }
    }

    public class TeamComponent : NetworkBehaviour
    {
        static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        static List<TeamComponent> List(TeamIndex t) { if (!members.TryGetValue(t, out var l)) members[t] = l = new List<TeamComponent>(); return l; }

        TeamIndex team = TeamIndex.None;
        bool listed;
        public TeamIndex teamIndex
        {
            get => team;
            set { if (listed) List(team).Remove(this); team = value; if (listed) List(team).Add(this); }
        }
        void OnEnable() { listed = true; List(team).Add(this); }
        void OnDisable() { listed = false; List(team).Remove(this); }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye, isSniperTarget;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex { get { var t = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null; return t ? t.teamIndex : TeamIndex.None; } }
    }

    // A hurtbox sent over the network: its body's netId and its place in the body's HurtBoxGroup.
    public struct HurtBoxReference
    {
        public NetworkInstanceId rootObjectId;
        public byte hurtBoxIndexPlusOne;
        public static HurtBoxReference FromHurtBox(HurtBox hb)
        {
            var ni = hb && hb.healthComponent ? hb.healthComponent.GetComponent<NetworkIdentity>() : null;
            if (!ni) return new HurtBoxReference { rootObjectId = NetworkInstanceId.Invalid };
            int i = hb.hurtBoxGroup ? Array.IndexOf(hb.hurtBoxGroup.hurtBoxes, hb) : -1;
            return new HurtBoxReference { rootObjectId = ni.netId, hurtBoxIndexPlusOne = (byte)(i + 1) };
        }
        public HurtBox ResolveHurtBox()
        {
            var ni = NetworkIdentity.Find(rootObjectId);
            var group = ni ? ni.GetComponentInChildren<HurtBoxGroup>() : null;
            int i = hurtBoxIndexPlusOne - 1;
            return group && i >= 0 && i < group.hurtBoxes.Length ? group.hurtBoxes[i] : null;
        }
    }

    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter w, HurtBoxReference r) { w.Write(r.rootObjectId); w.Write(r.hurtBoxIndexPlusOne); }
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader r) => new HurtBoxReference { rootObjectId = r.ReadNetworkId(), hurtBoxIndexPlusOne = r.ReadByte() };
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }
}
