using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using R2API;
using System.Collections.Generic;

namespace EvriNia.Survivors.Rei
{
    /// <summary>
    /// Shared Rei marking: hits from the wind slash tag a target with a timed mark buff.
    /// A magenta sigil hovers over tagged enemies; a mark can be consumed (popped) by a later hit.
    /// Wind-slash victims also carry a shatter tag that explodes in a shockwave when they die.
    /// </summary>
    public class ReiMarks : MonoBehaviour
    {
        public const float MarkDuration = 6f;
        public const float PopBonus     = 0.5f;   // pop damage as a fraction of your damage stat

        public const int MaxChainStabs = 3;
        public int  chainStabs;
        public bool chainPending;

        public const float ShatterDuration = 4f;
        public const float ShatterDamage   = 3f;
        public const float ShatterRadius   = 7f;
        /// <summary>
        /// Server-only, static state shared by every Rei. It holds one tag per victim, so the
        /// latest owner and expiry win.
        /// </summary>
        static readonly Dictionary<HealthComponent, (CharacterBody owner, float expiry)> shatterTags
            = new Dictionary<HealthComponent, (CharacterBody owner, float expiry)>();

        /// <summary>
        /// GLOBAL hooks (call once from Plugin.Awake). Wind-slash hits mark and shatter-tag the victim.
        /// Any kill by a Rei grants a free REset: +1 grapple charge. The killer comes from the
        /// DamageReport.
        /// </summary>
        public static void HookKills()
        {
            RoR2.GlobalEventManager.onServerDamageDealt += report =>
            {
                // Shatter tag over RADIUS (wind slash): tag the ACTUAL victim.
                GameObject windInfl = report?.damageInfo != null ? report.damageInfo.inflictor : null;
                // The inflictor name is matched by prefix because spawned instances carry a suffix
                // after the prefab name.
                if (windInfl && windInfl.name.StartsWith("ReiSlicingWind") && report.attackerBody && report.victim)
                {
                    ServerApply(report.victim);
                    ServerTagShatter(report.victim, report.attackerBody);
                }
            };
            GlobalEventManager.onCharacterDeathGlobal += report =>
            {
                // This runs before the Rei check, so a tagged victim explodes no matter who lands
                // the kill.
                if (!NetworkServer.active || report == null) return;   // kills are server-authoritative
                ServerTryShatter(report.victim);                        // tagged victim exploded!
                CharacterBody attacker = report.attackerBody;
                if (!attacker || !attacker.GetComponent<ReiMarks>()) return;
                // The refund must run where the grapple's stock is owned. Only a Rei the host
                // controls is credited directly here.
                if (attacker.hasEffectiveAuthority) attacker.GetComponent<ReiMarks>().OnKill(attacker);
                else ReiNet.SendRefund(attacker);                       // host credits remote Rei kills
            };
        }

        /// <summary>Stamp the shatter tag; clients forward it to the server.</summary>
        public void TagShatter(HealthComponent hc)
        {
            if (!hc) return;
            CharacterBody body = GetComponent<CharacterBody>();
            if (NetworkServer.active) ServerTagShatter(hc, body);
            else ReiNet.SendMark(hc, body, ReiNet.MarkOp.Shatter);
        }

        /// <summary>Server state shared by the local slash hit and remote opcode Shatter.</summary>
        public static void ServerTagShatter(HealthComponent hc, CharacterBody owner)
        {
            // Re-tagging an already tagged victim replaces its owner and restarts the full 4s
            // window.
            if (hc && owner) shatterTags[hc] = (owner, Time.time + ShatterDuration);
        }

        /// <summary>Server-only: if this victim was wind-slash-tagged, explode a shockwave on it now.</summary>
        static void ServerTryShatter(HealthComponent victim)
        {
            if (!victim || !shatterTags.TryGetValue(victim, out var tag)) return;
            // The tag is removed before the expiry check, so each victim is consumed once even
            // when its tag is stale.
            shatterTags.Remove(victim);
            CharacterBody attacker = tag.owner;
            // For example, tagged at t=10 gives expiry 14, so a death at 14.5 produces no blast.
            if (tag.expiry < Time.time || !attacker) return;
            Vector3 pos = victim.body ? victim.body.corePosition : victim.transform.position;
            // Radius blast centered on the tagged target — every body it hits gets marked.
            var blast = new BlastAttack
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : RoR2.TeamIndex.Player,
                baseDamage = ShatterDamage * attacker.damage, baseForce = 500f, position = pos,
                radius = ShatterRadius, falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 0.5f, crit = attacker.RollCrit(),
                damageType = RoR2.DamageTypeCombo.GenericSecondary, attackerFiltering = RoR2.AttackerFiltering.NeverHitSelf
            };
            // Bodies hit are only marked, not shatter-tagged, so one blast does not set off
            // further shatters by itself.
            var hits = blast.Fire();
            if (hits.hitPoints != null)
                foreach (var h in hits.hitPoints)
                    if (h.hurtBox && h.hurtBox.healthComponent) ServerApply(h.hurtBox.healthComponent);
            if (ReiFX.SlashHitHeavy) EffectManager.SpawnEffect(ReiFX.SlashHitHeavy, new EffectData { origin = pos, scale = 1.6f }, true);
            if (ReiAssets.markPopEffect) EffectManager.SpawnEffect(ReiAssets.markPopEffect, new EffectData { origin = pos, scale = 3f }, true);
            if (ReiAssets.swordImpactSound) EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, pos, true);
        }

        /// <summary>
        /// REset by commitment: each kill refunds one grapple charge, up to
        /// <see cref="MaxGrappleResets"/> per cycle — one-shot abuse isn't infinite. A natural
        /// recharge of the grapple re-arms the kills. The refund is flagged so it is never
        /// mistaken for a recharge.
        /// </summary>
        public void OnKill(CharacterBody body)
        {
            // Set before any check, so every kill updates it even when no charge is refunded.
            lastKillTime = Time.time;
            SkillLocator skills = body.skillLocator;
            if (!skills || !skills.secondary || !body.hasEffectiveAuthority) return;
            if (!skills.secondary.skillDef || skills.secondary.skillDef.skillName != "ReiGrapple") return;
            // Full stock refunds nothing and does not use up one of the three resets.
            if (grappleResets >= MaxGrappleResets || skills.secondary.stock >= skills.secondary.maxStock) return;
            refunding = true;
            skills.secondary.AddOneStock();     // +1 charge
            // Recording the raised stock keeps TrackGrappleRecharge from seeing the refund as a
            // rise on its next Update.
            lastGrappleStock = skills.secondary.stock;   // don't let the refund look like a recharge
            refunding = false;
            grappleResets++;
            Log.Info($"[Rei] grapple reset by kill ({grappleResets}/{MaxGrappleResets})");
            Util.PlaySound("Play_Rei_Grapple_Attach", gameObject);
        }
        public const int   MaxGrappleResets = 3;
        public int  grappleResets;
        bool refunding;
        int  lastGrappleStock = -1;
        public float lastKillTime = -99f;
        void TrackGrappleRecharge()
        {
            SkillLocator skills = GetComponent<SkillLocator>();
            if (!skills || !skills.secondary) return;
            int stock = skills.secondary.stock;
            // The -1 start means the first frame only records the stock. After that, any rise not
            // written back by a refund counts as a natural recharge and re-arms the three resets.
            if (lastGrappleStock >= 0 && stock > lastGrappleStock && !refunding) grappleResets = 0;
            lastGrappleStock = stock;
        }

        /// <summary>
        /// Sigil display, instantiated from Risk of Rain 2's OWN Mercenary expose effect
        /// (a base-game asset, so no mod bundle can be missing), recolored magenta and
        /// floating over the target. Client-side visual; server buff is truth.
        /// </summary>
        static GameObject markVisualPrefab;
        public static void InitVisual()
        {
            GameObject source = null;
            try
            {
                var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercExposeEffect.prefab");
                // Blocks until the base-game asset is loaded. An exception leaves source null.
                source = handle.WaitForCompletion();
            }
            catch { }
            if (!source) return;                                  // fail silent: nothing spawns

            // The false argument leaves the clone without network registration, since it is only a
            // local visual.
            markVisualPrefab = PrefabAPI.InstantiateClone(source, "ReiMarkVisual", false);
            // Inert copy: the source's TemporaryVisualEffect would self-destruct it via pooling.
            foreach (var tve in markVisualPrefab.GetComponentsInChildren<TemporaryVisualEffect>(true))
                Object.DestroyImmediate(tve);
            foreach (var dot in markVisualPrefab.GetComponentsInChildren<DestroyOnTimer>(true))
                Object.DestroyImmediate(dot);

            Color magenta = ReiAssets.Magenta;
            foreach (var ps in markVisualPrefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Zero alpha becomes 1 so the recolored particles stay visible.
                float a = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(magenta.r, magenta.g, magenta.b, a <= 0f ? 1f : a));
            }
            foreach (var r in markVisualPrefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;          // fresh copies — never touch shared mats
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    // Each material is cloned so the Mercenary effect itself keeps its colors.
                    mats[i] = new Material(mats[i]);
                    foreach (string prop in new[] { "_TintColor", "_Color", "_MainColor" })
                        if (mats[i].HasProperty(prop))
                        {
                            float a = mats[i].GetColor(prop).a;
                            mats[i].SetColor(prop, new Color(magenta.r, magenta.g, magenta.b, a));
                        }
                }
                // The sharedMaterials getter returns a copy, so the edited array has to be
                // assigned back.
                r.sharedMaterials = mats;
            }
        }

        // Visual instances this client is showing, and a throttled scanner that parents one over
        // every tagged body — covers enemies tagged by the wind slash AND remote markers' hits.
        static readonly System.Collections.Generic.Dictionary<CharacterBody, GameObject> visuals
            = new System.Collections.Generic.Dictionary<CharacterBody, GameObject>();
        static readonly System.Collections.Generic.List<CharacterBody> drop
            = new System.Collections.Generic.List<CharacterBody>();
        static float scanTimer;

        /// <summary>
        /// Mark is BUFF-BACKED so it works across the network: the server adds a timed buff
        /// (synced to clients) when Rei's slash lands. Called locally by the slash code.
        /// </summary>
        public void Apply(HealthComponent hc)                              // public: the contagion spread calls it
        {
            // Dead targets are dropped before any message goes to the server.
            if (!hc || !hc.alive) return;
            if (NetworkServer.active) ServerApply(hc);
            else ReiNet.SendMark(hc, GetComponent<CharacterBody>(), ReiNet.MarkOp.Apply);
        }

        /// <summary>Server-only mutation.</summary>
        public static void ServerApply(HealthComponent hc)
        {
            if (!hc || !hc.alive || !hc.body || !ReiAssets.markBuff) return;
            // A new hit restarts the full 6s instead of adding another stack.
            hc.body.ClearTimedBuffs(ReiAssets.markBuff);   // refresh, not stack
            hc.body.AddTimedBuff(ReiAssets.markBuff, MarkDuration);
        }

        public static void ServerPop(HealthComponent hc)
        {
            if (hc && hc.body && ReiAssets.markBuff) hc.body.ClearTimedBuffs(ReiAssets.markBuff);
        }

        public bool IsMarked(HealthComponent hc)
        {
            // This reads the synced buff, so a client can check it without asking the server.
            return hc && hc.alive && hc.body && ReiAssets.markBuff && hc.body.HasBuff(ReiAssets.markBuff);
        }

        /// <summary>Consume the mark. False if unmarked.</summary>
        public bool Pop(HealthComponent hc)
        {
            if (!IsMarked(hc)) return false;
            if (NetworkServer.active) ServerPop(hc);
            else ReiNet.SendMark(hc, GetComponent<CharacterBody>(), ReiNet.MarkOp.Pop);
            // The sigil is hidden right away instead of waiting up to 0.15s for the next scan.
            HideVisual(hc.body);
            return true;
        }

        /// <summary>
        /// Best marked target inside the instinct cone: nearest in degrees, plus a small distance
        /// bonus (so a slightly off-center close mark can still win over a far centered one).
        /// </summary>
        public HurtBox BestMarkedTarget(Ray aim, float maxDist, float maxAngle)
        {
            HurtBox best = null;
            float bestScore = float.MaxValue;
            if (!ReiAssets.markBuff) return null;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.HasBuff(ReiAssets.markBuff) || !b.healthComponent || !b.healthComponent.alive || !b.mainHurtBox) continue;
                Vector3 to = b.corePosition - aim.origin;
                float dist = to.magnitude;
                float ang = Vector3.Angle(aim.direction, to);
                if (dist > maxDist || ang > maxAngle) continue;
                // Each degree weighs as much as two meters. A mark at 10° and 30m scores 50 and
                // beats one at 2° and 50m, which scores 54.
                float score = ang * 2f + dist;        // angle dominates; distance breaks ties
                if (score < bestScore) { bestScore = score; best = b.mainHurtBox; }
            }
            return best;
        }

        static void HideVisual(CharacterBody b)
        {
            if (b && visuals.TryGetValue(b, out var go))
            {
                if (go) Object.Destroy(go);
                visuals.Remove(b);
            }
        }

        static void ScanVisuals()
        {
            if (!ReiAssets.markBuff) return;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b) continue;
                bool tagged = b.HasBuff(ReiAssets.markBuff) && b.healthComponent && b.healthComponent.alive;
                bool has = visuals.ContainsKey(b);
                if (tagged && !has && markVisualPrefab)
                {
                    var go = Object.Instantiate(markVisualPrefab, b.corePosition, Quaternion.identity, b.transform);
                    // The sigil is never scaled below its prefab size.
                    go.transform.localScale = Vector3.one * Mathf.Max(1f, b.radius);
                    visuals[b] = go;
                }
                else if (!tagged && has) HideVisual(b);       // the sigil ends with the buff
            }
            // prune despawned bodies (Bodies destroyed mid-scan are null Unity objects)
            drop.Clear();
            // A destroyed body or sigil compares false here. The keys are collected into the
            // reused list because the dictionary cannot be changed while it is being enumerated.
            foreach (var kv in visuals) if (!kv.Key || !kv.Value) drop.Add(kv.Key);
            foreach (var b in drop)
            {
                if (visuals.TryGetValue(b, out var go) && go) Object.Destroy(go);
                visuals.Remove(b);
            }
        }

        void Update()
        {
            TrackGrappleRecharge();
            // The timer is static, so every Rei on this client drains the same countdown.
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.15f;
                ScanVisuals();
            }
            // Server: prune expired shatter tags periodically
            if (NetworkServer.active && shatterTags.Count > 0 && Time.frameCount % 30 == 0)
            {
                var dead = new List<HealthComponent>();
                foreach (var kv in shatterTags) if (!kv.Key || kv.Value.expiry < Time.time) dead.Add(kv.Key);
                foreach (var h in dead) shatterTags.Remove(h);
            }
        }
    }
}
