/*
 * GooBoost is a held speed boost that spends the boost tank. OnEnter refuses on the authority when
 * the tank is below MinToStart. Otherwise it flags the skate and goo components, starts Amp, turns
 * the current speed along Dir(), and builds a chest trail and glow. FixedUpdate spawns rings, dash
 * lines and overlays on separate timers on every instance. On the authority it also drains the
 * tank, keeps momentum, Overdrive and Amp topped up, and fires a ram blast every RamInterval. The
 * boost ends on release, a failed drain, or the Body machine leaving GenericCharacterMain; OnExit
 * hands off into Amp and lets the effects fade.
 */
using RoR2;
using UnityEngine;
using EntityStates;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Hold the skill to spend the boost tank on a speed burst. The tank drains as the boost
    // runs; let go, run it dry, or get taken over by another body state, and the boost ends.
    public class GooBoost : BaseSkillState
    {
        /// <summary>
        /// Scaled by Time.fixedDeltaTime each tick: with a 0.02 s step that is 0.32 per tick.
        /// </summary>
        public const float DrainPerSecond = 16f;
        public const float MinToStart = 8f;
        public const float RamDamage = 2.0f;      // per hit, ticks through the boost
        public const float RamRadius = 3f;
        public const float RamInterval = 0.30f;
        public const float Armor = 30f;
        public const float AmpAfter = 1.5f;       // boost ends into this much Amp
        /// <summary>
        /// These timers start at zero, so the first FixedUpdate fires every effect at once.
        /// </summary>
        const float RingInterval = 0.18f;
        const float OverlayInterval = 0.35f;
        const float LinesInterval = 0.12f;

        ReiSkateController skate;
        ReiGoo goo;
        float ramTimer;
        float ringTimer;
        float overlayTimer;
        float linesTimer;
        GameObject ribbon;
        GameObject aura;
        /// <summary>
        /// Set only on the refusal path; FixedUpdate and OnExit both check it, so a refused boost
        /// never drains, rams or grants the exit Amp.
        /// </summary>
        bool dry;

        public override void OnEnter()
        {
            base.OnEnter();
            skate = GetComponent<ReiSkateController>();
            goo = GetComponent<ReiGoo>();

            // Only the authority runs this check, so other copies go on to set the flags and build
            // the effects.
            if (isAuthority && (!goo || goo.boostGoo < MinToStart))
            {
                Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                dry = true;
                outer.SetNextStateToMain();
                return;
            }

            if (skate)
            {
                skate.gooBoosting = true;
                skate.StartAmp(AmpAfter);
            }
            if (goo) goo.boosting = true;
            if (characterBody)
            {
                characterBody.isSprinting = true;
                // Sprint and gooBoosting feed the stat pass, so stats are marked dirty after
                // setting them.
                characterBody.MarkAllStatsDirty();
            }
            if (isAuthority) ReiChatter.Say(gameObject, ReiCue.Fast);

            if (isAuthority && characterMotor && characterBody)
            {
                if (skate)
                {
                    skate.FillMomentum();        // the burst speed has to actually carry
                    skate.AddOverdrive(1f);
                }
                // Forced immediately so the moveSpeed read below already includes the boost.
                characterBody.RecalculateStats();
                Vector3 dir = Dir();
                Vector3 v = characterMotor.velocity;
                // Boosting never slows you: with horizontal speed 12 and moveSpeed 18, you leave
                // at 18 along dir; at 25 you keep 25.
                float speed = Mathf.Max(new Vector3(v.x, 0f, v.z).magnitude, characterBody.moveSpeed);
                // Grounded keeps only downward vertical speed and airborne keeps only upward:
                // grounded v.y 2 becomes 0, airborne v.y -5 becomes 0.
                characterMotor.velocity = dir * speed + Vector3.up * (characterMotor.isGrounded ? Mathf.Min(v.y, 0f) : Mathf.Max(v.y, 0f));
                // Stored so later Dir() calls keep this heading instead of rereading input.
                if (skate) skate.heading = dir;
            }
            Util.PlaySound("Play_Rei_Boost", gameObject);
            Util.PlaySound("Play_Rei_Dash", gameObject);
            ReiVoice.Play(gameObject, "Play_Rei_VO_Effort", 0.8f, 0.5f);

            if (ReiFX.BoostRingsBlue)
                EffectManager.SpawnEffect(ReiFX.BoostRingsBlue, new EffectData { origin = Core(), rotation = Util.QuaternionSafeLookRotation(Dir()), scale = 1.3f, rootObject = gameObject }, false);

            BuildTrail();
        }

        Vector3 Core() => characterBody ? characterBody.corePosition : transform.position;

        /// <summary>
        /// Direction precedence is skate.heading when nonzero, then move input longer than 0.1,
        /// then facing. It is flattened to horizontal, with world forward as the fallback when
        /// nothing usable is left.
        /// </summary>
        Vector3 Dir()
        {
            Vector3 d = skate && skate.heading != Vector3.zero ? skate.heading : Vector3.zero;
            if (d == Vector3.zero && inputBank && inputBank.moveVector.sqrMagnitude > 0.01f) d = inputBank.moveVector;
            if (d == Vector3.zero) d = characterDirection ? characterDirection.forward : transform.forward;
            d.y = 0f;
            return d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
        }

        // The blue thrust ribbon and the blue glow at the chest.
        void BuildTrail()
        {
            ChildLocator cl = GetModelChildLocator();
            // Falls back to the body root when the model has no "Chest" child.
            Transform at = cl ? cl.FindChild("Chest") : null;
            if (!at) at = transform;

            if (ReiAssets.speedTrailMaterial)
            {
                ribbon = new GameObject("ReiGooBoostTrail");
                // Parented so it follows the body; OnExit detaches it before destroying.
                ribbon.transform.SetParent(at, false);
                TrailRenderer t = ribbon.AddComponent<TrailRenderer>();
                t.material = ReiAssets.speedTrailMaterial;
                t.time = 0.45f;
                t.minVertexDistance = 0.1f;
                t.widthCurve = new AnimationCurve(new Keyframe(0f, 1.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0f));
                t.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.35f, 0.75f, 1f), 0.25f), new GradientColorKey(new Color(0.1f, 0.25f, 1f), 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) },
                };
                t.alignment = LineAlignment.View;
                t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            if (ReiFX.GlowMat)
            {
                aura = new GameObject("ReiGooBoostAura");
                aura.transform.SetParent(at, false);
                ParticleSystem ps = aura.AddComponent<ParticleSystem>();
                // A freshly added system may already be playing, and settings such as duration
                // cannot change while it plays.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule m = ps.main;
                m.loop = true;
                m.duration = 1f;
                m.startLifetime = 0.08f;
                m.startSpeed = 0f;
                m.startSize = 3.2f;
                m.startColor = new Color(ReiFX.BoostBlue.r, ReiFX.BoostBlue.g, ReiFX.BoostBlue.b, 0.35f);
                // Local space keeps the glow stuck to the chest instead of smearing behind.
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = 60f;
                ParticleSystemRenderer rend = aura.GetComponent<ParticleSystemRenderer>();
                rend.material = ReiFX.GlowMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ps.Play();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (dry) return; // refused: it leaves on this tick without draining or ramming
            float dt = Time.fixedDeltaTime;
            // Reasserted every tick, since other code may clear sprinting.
            if (characterBody) characterBody.isSprinting = true;

            Vector3 dir = Dir();

            // Effect timers run on every instance; only the part after the authority check changes
            // gameplay.
            ringTimer -= dt;
            linesTimer -= dt;
            overlayTimer -= dt;

            // When the prefab is missing, the timer just keeps falling below zero and nothing
            // spawns.
            if (ringTimer <= 0f && ReiFX.BoostRingsBlue)
            {
                ringTimer = RingInterval;
                EffectManager.SpawnEffect(ReiFX.BoostRingsBlue, new EffectData
                {
                    origin = Core() + dir * 0.4f,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    scale = 1.1f,
                    rootObject = gameObject,
                }, false);
            }

            if (linesTimer <= 0f && ReiFX.DashLines)
            {
                linesTimer = LinesInterval;
                EffectManager.SpawnEffect(ReiFX.DashLines, new EffectData
                {
                    origin = Core(),
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    scale = 1f,
                    rootObject = gameObject,
                }, false);
            }

            if (overlayTimer <= 0f)
            {
                overlayTimer = OverlayInterval;
                Overlay();
            }

            if (!isAuthority) return;

            bool holding = inputBank && inputBank.skill3.down;
            // The boost only runs while the body machine is in its ordinary main state.
            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // A body with no "Body" machine counts as free.
            bool free = !bodyMachine || bodyMachine.state is GenericCharacterMain;
            // Evaluated before the end test, so the tick that ends the boost still calls
            // DrainBoost.
            bool fed = goo && goo.DrainBoost(DrainPerSecond * dt);
            if (!holding || !fed || !free)
            {
                // End it: Amp carries on from here (set on exit)
                outer.SetNextStateToMain();
                return;
            }

            if (skate)
            {
                skate.FillMomentum();            // the speed holds for as long as the tank does
                if (skate.overdrive < 1f) skate.AddOverdrive(1f);   // keeps Overdrive charged in the meantime
                // Holding ampTimer at least AmpAfter stops Amp from expiring mid-boost.
                skate.ampTimer = Mathf.Max(skate.ampTimer, AmpAfter);
            }

            // Keep the boost speed through the ordinary slide-accel logic
            if (characterMotor && characterBody)
            {
                Vector3 v = characterMotor.velocity;
                Vector3 h = new Vector3(v.x, 0f, v.z);
                float target = characterBody.moveSpeed;
                // Only accelerates, and also steers toward dir, while below moveSpeed. Faster
                // speed is neither capped nor redirected. At 140 per second² and a 0.02 s step,
                // 2.8 per tick takes 10 to 18 in about three ticks.
                if (h.magnitude < target)
                {
                    h = Vector3.MoveTowards(h, dir * target, 140f * dt);
                    characterMotor.velocity = new Vector3(h.x, v.y, h.z);
                }
            }

            // Bonus melee: you hit what's in front of you
            ramTimer -= dt;
            if (ramTimer <= 0f)
            {
                ramTimer = RamInterval;
                // With damageStat 12 and AmpMult 1.5, each pulse deals 12 × 2 × 1.5 = 36 with no
                // falloff. It lands within 3 units of a point 0.8 ahead of the core, every 0.3 s.
                BlastAttack b = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    baseDamage = damageStat * RamDamage * (skate ? skate.AmpMult : 1f),
                    baseForce = 900f,
                    bonusForce = dir * 600f + Vector3.up * 300f,
                    position = Core() + dir * 0.8f,
                    radius = RamRadius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 0.6f,
                    crit = RollCrit(),
                    damageType = DamageTypeCombo.GenericUtility,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    impactEffect = ReiFX.BlueHit ? EffectCatalog.FindEffectIndexFromPrefab(ReiFX.BlueHit) : EffectIndex.Invalid,
                };
                BlastAttack.Result res = b.Fire();
                // Hit sound and shake happen only when the pulse connected.
                if (res.hitCount > 0)
                {
                    if (ReiAssets.slashHitSound)
                        EffectManager.SimpleSoundEffect(ReiAssets.slashHitSound.index, Core(), true);
                    ShakeEmitter.CreateSimpleShakeEmitter(Core(), new Wave { amplitude = 0.8f, frequency = 30f }, 0.15f, 10f, true);
                }
            }
        }

        // Flashes the goo material over the model
        void Overlay()
        {
            Transform modelTransform = GetModelTransform();
            CharacterModel cm = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            // Skipped when the model has no CharacterModel or the goo material is not loaded.
            if (!cm || !ReiFX.GooOverlay) return;

            TemporaryOverlayInstance oi = TemporaryOverlayManager.AddOverlay(modelTransform.gameObject);
            oi.duration = 0.5f;
            oi.animateShaderAlpha = true;
            oi.alphaCurve = AnimationCurve.EaseInOut(0f, 0.8f, 1f, 0f);
            // With duration 0.5 and a new flash every 0.35 s, consecutive overlays briefly
            // overlap.
            oi.destroyComponentOnEnd = true;
            oi.originalMaterial = ReiFX.GooOverlay;
            oi.inspectorCharacterModel = cm;
            oi.AddToCharacterModel(cm);
        }

        public override void OnExit()
        {
            if (skate)
            {
                skate.gooBoosting = false;
                // A refused boost leaves heading and Amp untouched.
                if (!dry)
                {
                    // The heading updates on every instance, but Amp starts only on the authority.
                    skate.heading = Dir();
                    if (isAuthority) skate.StartAmp(AmpAfter);   // the boost's tail turns into Amp
                }
            }
            if (goo) goo.boosting = false;
            if (characterBody)
            {
                // Sprint stays on after the boost, so speed carries into the next state.
                characterBody.isSprinting = true;
                characterBody.MarkAllStatsDirty();
            }
            GameObject[] fx = { ribbon, aura };
            for (int i = 0; i < fx.Length; i++)
            {
                GameObject g = fx[i];
                if (!g) continue;
                // Detached in world space so the trail finishes where it was; destruction at 0.6 s
                // outlasts the 0.45 s trail time.
                g.transform.SetParent(null, true);
                TrailRenderer t = g.GetComponent<TrailRenderer>();
                if (t) t.emitting = false;
                ParticleSystem ps = g.GetComponent<ParticleSystem>();
                if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Object.Destroy(g, 0.6f);
            }
            // The cape sound plays only when at least one effect was built.
            if (ribbon || aura) Util.PlaySound("Play_Rei_Cape", gameObject);
            base.OnExit();
        }

        /// <summary>
        /// Skill priority means lower-priority states cannot cut the boost short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
