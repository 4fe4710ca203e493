/*
 * Keeps a 0–100 boost meter on each Rei body that only gains while the utility slot holds the
 * skill named "ReiGooBoost". Gains arrive two ways: the authority copy adds skating gain itself
 * each frame, while static server hooks queue hit and kill gains in serverPending, which Update
 * flushes every 0.25 s either straight into Add or through ReiNet.SendGoo. A static dictionary
 * keyed by CharacterMaster carries the meter across body respawns, written in OnDestroy and read
 * back in Start. The death hook also heals the killer when the killing hit carries one of the two
 * damage-type markers that Hook reserves.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    // Boost resource. Only fills while the BOOST utility is equipped.
    public class ReiGoo : MonoBehaviour
    {
        public const float Max = 100f;
        public const float KillGain = 10f;
        public const float EliteKillGain = 20f;
        public const float BossKillGain = 35f;
        /// <summary>
        /// Per-hit gain is damageDealt divided by the attacker's base damage times this, so a
        /// 36-damage hit from a body with 12 damage adds 3 × 0.3 = 0.9.
        /// </summary>
        public const float DamageGain = 0.3f;
        /// <summary>
        /// Per second at full momentum, so skating alone fills an empty meter in 125 s.
        /// </summary>
        public const float SkateGain = 0.8f;

        public float boostGoo;
        public bool boosting;

        /// <summary>
        /// Static and keyed by master, so a new body for the same master picks up the value its
        /// previous body left behind.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<CharacterMaster, float> saved
            = new System.Collections.Generic.Dictionary<CharacterMaster, float>();
        public float BoostFraction => Mathf.Clamp01(boostGoo / Max);

        private CharacterBody body;
        private ReiSkateController skate;
        /// <summary>
        /// Server-side gains collected between flushes.
        /// </summary>
        private float serverPending;
        private float flushTimer;
        /// <summary>
        /// Lets Add fire FullPulse once, on the frame the meter crosses into full, rather than on
        /// every gain while full.
        /// </summary>
        private bool wasBoostFull;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            skate = GetComponent<ReiSkateController>();
        }

        void Start()
        {
            if (body && body.master && saved.TryGetValue(body.master, out float g))
            {
                boostGoo = g;
                // Restoring wasBoostFull too keeps a restored full meter from pulsing again on the
                // next Add.
                wasBoostFull = boostGoo >= Max - 0.01f;
            }
        }

        void OnDestroy()
        {
            // Only the authority copy is stored, because Add changes the meter only on that copy.
            if (body && body.master && body.hasEffectiveAuthority)
            {
                saved[body.master] = boostGoo;
            }
        }

        public bool BoostEquipped
        {
            get
            {
                SkillLocator sl = body ? body.skillLocator : null;
                // Matches by skill name string, so renaming the skill stops all gain and hides the
                // HUD bar.
                return sl && sl.utility && sl.utility.skillDef
                    && sl.utility.skillDef.skillName == "ReiGooBoost";
            }
        }

        public void Add(float amount)
        {
            // Amounts are dropped, not deferred, on non-authority copies or while the boost is
            // unequipped.
            if (!body || !body.hasEffectiveAuthority || !BoostEquipped)
            {
                return;
            }
            boostGoo = Mathf.Clamp(boostGoo + amount, 0f, Max);
            // The 0.01 tolerance absorbs float error near 100.
            bool full = boostGoo >= Max - 0.01f;
            if (!wasBoostFull && full && !boosting)
            {
                FullPulse();
            }
            wasBoostFull = full;
        }

        void FullPulse()
        {
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            Util.PlaySound("Play_Rei_Perfect_Ready", gameObject);
            if (ReiFX.BlueHit)
            {
                EffectManager.SpawnEffect(ReiFX.BlueHit,
                    new EffectData { origin = body.corePosition, scale = 1.2f }, true);
            }
        }

        /// <summary>
        /// Returns false once the meter hits zero; draining 8 from 5 leaves 0 and returns false.
        /// Clearing wasBoostFull lets a later refill to 100 pulse again.
        /// </summary>
        public bool DrainBoost(float amount)
        {
            boostGoo = Mathf.Max(0f, boostGoo - amount);
            wasBoostFull = false;
            return boostGoo > 0f;
        }

        public void ServerAdd(float amount)
        {
            // Zero and negative amounts are ignored.
            if (amount > 0f)
            {
                serverPending += amount;
            }
        }

        void Update()
        {
            if (!body)
            {
                return;
            }
            if (body.hasEffectiveAuthority && skate && body.isSprinting && !boosting && BoostEquipped)
            {
                Add(SkateGain * Mathf.Clamp01(skate.momentum) * Time.deltaTime);
            }
            if (NetworkServer.active && serverPending > 0f)
            {
                // The timer only runs while gains are pending and starts at 0, so the first gain
                // after a pause flushes at once and later ones batch at 0.25 s.
                flushTimer -= Time.deltaTime;
                if (flushTimer <= 0f)
                {
                    flushTimer = 0.25f;
                    // On a host the server already owns the body and can add directly.
                    if (body.hasEffectiveAuthority)
                    {
                        Add(serverPending);
                    }
                    else
                    {
                        ReiNet.SendGoo(body, serverPending);
                    }
                    serverPending = 0f;
                }
            }
            if (body.hasEffectiveAuthority)
            {
                // Ensure builds the bar only if the HUD lacks it, so calling it every frame also
                // rebuilds it after the HUD is recreated.
                ReiGooHud.Ensure(this);
            }
        }

        // Kill syphon. Gated by damage-type markers so it touches nothing but Rei's own
        // skills: heal 10% of the killing damage on a HealKill hit, 25% on a HealKillStrong hit.
        public static DamageAPI.ModdedDamageType HealKill;
        public static DamageAPI.ModdedDamageType HealKillStrong;
        public const float HealFraction = 0.1f;
        public const float HealCap = 0.10f;
        public const float StrongHealFraction = 0.25f;
        public const float StrongHealCap = 0.25f;

        // Server-side hooks owned by this component: Goo charge per hit and the
        // kill heal.
        public static void Hook()
        {
            // Both markers are reserved here, so Hook must run before any skill tags damage with
            // them.
            HealKill = DamageAPI.ReserveDamageType();
            HealKillStrong = DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += delegate(DamageReport report)
            {
                CharacterBody body = report?.attackerBody;
                // Self-inflicted damage gives no gain.
                if (!body || report.victimBody == body)
                {
                    return;
                }
                ReiGoo goo = body.GetComponent<ReiGoo>();
                if (goo)
                {
                    // Mathf.Max(1, body.damage) guards against dividing by zero or by base damage
                    // below 1.
                    goo.ServerAdd(report.damageDealt / Mathf.Max(1f, body.damage) * DamageGain);
                }
            };

            GlobalEventManager.onCharacterDeathGlobal += delegate(DamageReport report)
            {
                if (!NetworkServer.active || report == null)
                {
                    return;
                }
                CharacterBody body = report.attackerBody;
                ReiGoo goo = body ? body.GetComponent<ReiGoo>() : null;
                if (!goo)
                {
                    return;
                }

                // syphon off the killing hit, tiered by its damage-type marker
                DamageInfo info = report.damageInfo;
                if (info != null && body.healthComponent)
                {
                    // A hit carrying both markers is treated as strong.
                    bool strong = DamageAPI.HasModdedDamageType(info, HealKillStrong);
                    if (strong || DamageAPI.HasModdedDamageType(info, HealKill))
                    {
                        float frac = strong ? StrongHealFraction : HealFraction;
                        float cap = strong ? StrongHealCap : HealCap;
                        // For a 200-damage killing hit on a body with 500 full health, the normal
                        // tier heals min(20, 50) = 20 and the strong tier min(50, 125) = 50.
                        float heal = Mathf.Min(report.damageDealt * frac, body.healthComponent.fullHealth * cap);
                        if (heal > 0f)
                        {
                            body.healthComponent.Heal(heal, default(ProcChainMask), true);
                            Util.PlaySound("Play_Rei_Heal", body.gameObject);
                            if (ReiFX.SlashHit)
                            {
                                EffectManager.SpawnEffect(ReiFX.SlashHit,
                                    new EffectData { origin = body.corePosition, scale = strong ? 1.6f : 0.9f }, true);
                            }
                        }
                    }
                }

                CharacterBody victim = report.victimBody;
                // Champion is checked first, so an elite boss gives 35.
                goo.ServerAdd(victim && victim.isChampion ? BossKillGain
                    : (victim && victim.isElite ? EliteKillGain : KillGain));
            };
        }
    }
}
