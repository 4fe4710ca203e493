/*
 * Marks enemies hit by the reserved Mark damage type with a timed buff, raises damage they take by
 * 20 percent, and hangs a magenta effect on each marked body. ReiGlint.Hook must run before
 * attacks can carry Mark. InitVisual builds the shared effect prefab, and Tick, driven from
 * ReiKills.Update, adds and removes those effects to match the buff. ReiKills refunds a grapple
 * charge on kills and tracks how many refunds remain. Kills by attackers this server has no
 * authority over are passed to ReiNet.SendRefund.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using R2API;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    public static class ReiGlint
    {
        public const float Duration = 6f;
        public const float DamageAmp = 0.20f;

        public static DamageAPI.ModdedDamageType Mark;

        /// <summary>
        /// Keys each DamageInfo by reference without keeping it alive, so Amplified can later
        /// report whether that exact object went through the amplifier.
        /// </summary>
        private static readonly ConditionalWeakTable<DamageInfo, object> amped = new ConditionalWeakTable<DamageInfo, object>();
        private static readonly object Tag = new object();

        public static bool Amplified(DamageInfo di) { object o; return di != null && amped.TryGetValue(di, out o); }

        private static GameObject visualPrefab;
        private static readonly Dictionary<CharacterBody, GameObject> visuals = new Dictionary<CharacterBody, GameObject>();
        private static readonly List<CharacterBody> drop = new List<CharacterBody>();
        private static float scanTimer;

        public static void Hook()
        {
            Mark = DamageAPI.ReserveDamageType();

            GlobalEventManager.onServerDamageDealt += delegate (DamageReport report)
            {
                DamageInfo di = report != null ? report.damageInfo : null;
                HealthComponent victim = report != null ? report.victim : null;
                // Skips reports with no damage info, a dead or bodiless victim, or an unloaded
                // buff.
                if (di == null || victim == null || !victim.alive || victim.body == null || ReiAssets.markBuff == null) { return; }
                if (!DamageAPI.HasModdedDamageType(di, Mark)) { return; }
                // Clearing first makes a repeat hit refresh the mark to one fresh 6-second stack
                // rather than adding stacks.
                victim.body.ClearTimedBuffs(ReiAssets.markBuff);
                victim.body.AddTimedBuff(ReiAssets.markBuff, Duration);
            };

            On.RoR2.HealthComponent.TakeDamageProcess += delegate (On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
                                                                    HealthComponent self, DamageInfo di)
            {
                if (di != null && di.damage > 0f && self != null && self.body != null && ReiAssets.markBuff != null
                    && self.body.HasBuff(ReiAssets.markBuff))
                {
                    // For example, a 100-damage hit on a marked body becomes 120 before the
                    // original TakeDamageProcess runs.
                    di.damage *= 1f + DamageAmp;
                    // Remove comes before Add because ConditionalWeakTable.Add throws when the key
                    // is already present.
                    amped.Remove(di); amped.Add(di, Tag);
                }
                orig(self, di);
            };
        }

        public static void InitVisual()
        {
            GameObject src = null;
            // Any load failure is swallowed. visualPrefab then stays null, and Tick never spawns
            // effects.
            try { src = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercExposeEffect.prefab").WaitForCompletion(); }
            catch { }
            if (src == null) { return; }
            visualPrefab = PrefabAPI.InstantiateClone(src, "ReiGlintVisual", false);
            // Stripping these components stops the clone from timing itself out, so Tick alone
            // decides when it goes away.
            foreach (var t in visualPrefab.GetComponentsInChildren<TemporaryVisualEffect>(true)) { Object.DestroyImmediate(t); }
            foreach (var t in visualPrefab.GetComponentsInChildren<DestroyOnTimer>(true)) { Object.DestroyImmediate(t); }
            foreach (var ps in visualPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                float a = main.startColor.color.a;
                // Keeps each system's alpha, except that a fully transparent start colour becomes
                // opaque.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(ReiAssets.Magenta.r, ReiAssets.Magenta.g, ReiAssets.Magenta.b, a <= 0f ? 1f : a));
            }
            foreach (var rend in visualPrefab.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) { continue; }
                    // Each material is copied, so the recolour leaves the Merc effect's shared
                    // materials untouched.
                    mats[i] = new Material(mats[i]);
                    string[] names = { "_TintColor", "_Color", "_MainColor" };
                    foreach (var n in names)
                    {
                        if (mats[i].HasProperty(n))
                        {
                            float a = mats[i].GetColor(n).a;
                            mats[i].SetColor(n, new Color(ReiAssets.Magenta.r, ReiAssets.Magenta.g, ReiAssets.Magenta.b, a));
                        }
                    }
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back.
                rend.sharedMaterials = mats;
            }
        }

        public static void Tick()
        {
            // Every ReiKills instance calls Tick each frame, so the 0.15-second rescan interval
            // shortens when several exist.
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) { return; }
            scanTimer = 0.15f;
            if (ReiAssets.markBuff == null) { return; }
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null) { continue; }
                // A dead body counts as unmarked, so its effect is removed even while the buff
                // remains.
                bool marked = body.HasBuff(ReiAssets.markBuff) && body.healthComponent != null && body.healthComponent.alive;
                bool has = visuals.ContainsKey(body);
                if (marked && !has && visualPrefab != null)
                {
                    // Parenting to the body makes the effect follow it. The scale is never below
                    // 1, so a radius of 3 gives 3 and a radius of 0.5 gives 1.
                    var go = Object.Instantiate(visualPrefab, body.corePosition, Quaternion.identity, body.transform);
                    go.transform.localScale = Vector3.one * Mathf.Max(1f, body.radius);
                    visuals[body] = go;
                }
                else if (!marked && has)
                {
                    if (visuals[body]) { Object.Destroy(visuals[body]); }
                    visuals.Remove(body);
                }
            }
            // Entries whose body or effect Unity has already destroyed are collected first,
            // because the dictionary cannot change while it is being enumerated.
            drop.Clear();
            foreach (var kv in visuals) { if (kv.Key == null || kv.Value == null) { drop.Add(kv.Key); } }
            foreach (var k in drop) { if (visuals.TryGetValue(k, out var v) && v != null) { Object.Destroy(v); } visuals.Remove(k); }
        }
    }

    /// <summary>
    /// Per-body kill state. grappleResets caps kill refunds at MaxGrappleResets until the grapple
    /// regains stock some other way.
    /// </summary>
    public class ReiKills : MonoBehaviour
    {
        public const int MaxChainStabs = 3;

        public int chainStabs;
        public bool chainPending;
        public int flurryCharges;
        public int echoCharges;
        /// <summary>
        /// Starts far in the past so no kill counts as recent before the first real one.
        /// </summary>
        public float lastKillTime = -99f;

        public const int MaxGrappleResets = 3;
        public int grappleResets;
        /// <summary>
        /// A value of -1 means stock has not been sampled yet, so Update skips the reset check on
        /// its first run.
        /// </summary>
        private int lastGrappleStock = -1;
        private bool refunding;

        public static void Hook()
        {
            GlobalEventManager.onCharacterDeathGlobal += delegate (DamageReport report)
            {
                // Only the server reacts to deaths. The refund runs locally when the attacker has
                // authority here, and otherwise goes out over the network.
                if (!UnityEngine.Networking.NetworkServer.active || report == null) { return; }
                CharacterBody attacker = report.attackerBody;
                ReiKills r = attacker != null ? attacker.GetComponent<ReiKills>() : null;
                if (r == null) { return; }
                if (attacker.hasEffectiveAuthority) { r.OnKill(attacker); }
                else { ReiNet.SendRefund(attacker); }
            };
        }

        public void OnKill(CharacterBody body)
        {
            lastKillTime = Time.time;
            var skills = body.skillLocator;
            if (skills == null || skills.secondary == null || !body.hasEffectiveAuthority) { return; }
            // Refunds apply only while the secondary slot holds the skill named ReiGrapple.
            if (skills.secondary.skillDef == null || skills.secondary.skillDef.skillName != "ReiGrapple") { return; }

            // For example, with 2 of 3 stocks and 1 reset used, the kill adds a stock and raises
            // grappleResets to 2. At full stock nothing is refunded or counted.
            if (grappleResets < MaxGrappleResets && skills.secondary.stock < skills.secondary.maxStock)
            {
                refunding = true;
                skills.secondary.AddOneStock();
                // Recording the new stock here stops Update from reading this refund as an outside
                // recharge.
                lastGrappleStock = skills.secondary.stock;
                refunding = false;
                grappleResets++;
                RoR2.Util.PlaySound("Play_Rei_Grapple_Attach", gameObject);
            }
        }

        private void Update()
        {
            ReiGlint.Tick();

            var skills = GetComponent<SkillLocator>();
            if (skills == null || skills.secondary == null) { return; }
            int stock = skills.secondary.stock;
            // Any stock rise that did not come from OnKill, such as a normal recharge, makes all
            // three kill refunds available again.
            if (lastGrappleStock >= 0 && stock > lastGrappleStock && !refunding) { grappleResets = 0; }
            lastGrappleStock = stock;
        }
    }
}
