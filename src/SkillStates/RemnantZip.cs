/*
 * Pulls the body to one chosen victim, then hands off to RemnantFinale with that victim, its
 * position and a minimum of four strokes. On the authority, OnEnter picks the target; if there is
 * none it refunds the special and exits, otherwise it consumes the rush, sets echo or flurry
 * charges and grants brief invincibility. FixedUpdate first waits while the tether travels, then
 * pulls the body in until it is close or the pull time runs out. Update draws the tether line each
 * frame. Only the authority moves the body and changes state; other clients get the target through
 * serialization.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Remnant Strike — tethered flight to one victim; arrives as Remnant Finale.
    public class RemnantZip : BaseState
    {
        public HurtBox target;
        /// <summary>
        /// The victim's position at entry, used whenever the hurt box is gone.
        /// </summary>
        Vector3 point;
        /// <summary>
        /// tetherSpeed sets how long the tether takes to reach the victim; zipSpeed is the pull
        /// speed after the ramp.
        /// </summary>
        const float tetherSpeed = 240f;
        const float zipSpeed = 70f;
        // No matter how long the tether runs, the pull itself stops here.
        const float maxZip = 1.1f;
        float tetherTime;
        /// <summary>
        /// Horizontal speed on entry; the pull's speed ramp starts from it and never drops below
        /// it.
        /// </summary>
        float entrySpeed;
        /// <summary>
        /// Seconds since the tether attached; it drives the speed ramp and the maxZip cutoff.
        /// </summary>
        float attachAge;
        bool attached;
        /// <summary>
        /// Set once the state has chosen to leave, so FixedUpdate stops before issuing another
        /// transition.
        /// </summary>
        bool done;
        GameObject tether;
        LineRenderer line;
        Transform hand;

        public override void OnEnter()
        {
            base.OnEnter();
            var rush = GetComponent<ReiRemnantRush>();
            if (isAuthority)
            {
                // Keeps a living lock-on target; otherwise picks one along the aim ray.
                target = rush && rush.lockTarget && rush.lockTarget.healthComponent && rush.lockTarget.healthComponent.alive
                    ? rush.lockTarget : ReiRemnantRush.PickTarget(characterBody, GetAimRay());
                if (!target)
                {
                    Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                    // A failed activation does not spend the stock.
                    if (skillLocator && skillLocator.special) skillLocator.special.AddOneStock();
                    done = true;
                    outer.SetNextStateToMain();
                    return;
                }
                if (rush) rush.Consume();
                // Rush triggers Echo — and, from Needle, grants a fresh Flurry.
                {
                    var sp = skillLocator ? skillLocator.special : null;
                    var kills = GetComponent<ReiKills>();
                    // Applies only when the special is the named skill and a kills component
                    // exists; the same check repeats for Needle after EchoRush.FromFinalStrike.
                    if (sp && sp.baseSkill && sp.baseSkill.skillName == "ReiEchoRush" && kills) kills.echoCharges = ReiEcho.Charges;
                }
                EchoRush.FromFinalStrike(characterBody);
                {
                    var sp = skillLocator ? skillLocator.special : null;
                    var kills = GetComponent<ReiKills>();
                    if (sp && sp.baseSkill && sp.baseSkill.skillName == "ReiNeedle" && kills) kills.flurryCharges = NeedleFlurry.Charges;
                }
                // Tethered endpoints stay untargetable through the carry.
                characterBody.AddTimedBuffAuthority(RoR2Content.Buffs.HiddenInvincibility.buffIndex, 1.4f);
            }
            // Recorded on every client as the fallback position.
            point = target ? target.transform.position : transform.position;
            if (characterMotor)
            {
                var v = characterMotor.velocity;
                v.y = 0f;
                entrySpeed = v.magnitude;
            }
            // A victim 30 away gives 0.125 s; 60 away would give 0.25, clamped to 0.20; 5 away
            // gives about 0.02, raised to 0.06.
            tetherTime = Mathf.Clamp(Vector3.Distance(point, transform.position) / tetherSpeed, 0.06f, 0.20f);
            Util.PlaySound("Play_Rei_Grapple_Fire", gameObject);
            Util.PlaySound("Play_merc_R_start", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_Effort", 0.6f);
            PlayCrossfade("FullBody, Override", "Rei_Grapple_Air", "Slash.playbackRate", maxZip, 0.12f);
            var model = GetModelTransform();
            var blade = model ? model.GetComponent<ReiBlade>() : null;
            if (blade) blade.Swing(true, false, 1f);
            var cl = GetModelChildLocator();
            hand = cl ? cl.FindChild("HandR") : null;
            // The line is built only when a tether material is loaded; Update and OnExit check for
            // it.
            if (ReiAssets.tetherMaterial)
            {
                tether = new GameObject("ReiStrikeTether");
                line = tether.AddComponent<LineRenderer>();
                line.material = ReiAssets.tetherMaterial;
                line.positionCount = 2;
                line.widthMultiplier = 0.1f;
                line.startColor = ReiAssets.Cyan;
                line.endColor = ReiAssets.GooRed;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        Vector3 TargetPos => target ? target.transform.position : point;
        Vector3 Origin => characterBody ? characterBody.corePosition : transform.position + Vector3.up;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (done || !characterMotor) return;
            float dt = Time.fixedDeltaTime;
            Vector3 to = TargetPos - Origin;
            float dist = to.magnitude;
            if (characterDirection) ReiSkateController.Face(characterDirection, to, dt, 900f);
            // The tether fires straight — fast, and it doesn't turn with you.
            if (fixedAge < tetherTime)
            {
                // While the tether travels, velocity eases 15% toward zero each step, so the body
                // slows before the pull.
                characterMotor.velocity = Vector3.Lerp(characterMotor.velocity, Vector3.zero, 0.15f);
                return;
            }
            if (!attached)
            {
                attached = true;
                Util.PlaySound("Play_Rei_Grapple_Attach", gameObject);
            }
            attachAge += dt;
            // The attach sound plays everywhere; only the authority sets velocity and changes
            // state.
            if (!isAuthority) return;
            // Speed ramps over 0.08 s from at least 15 to at least 70; entering at 90 keeps 90
            // throughout.
            float speed = Mathf.Lerp(Mathf.Max(entrySpeed, 15f), Mathf.Max(zipSpeed, entrySpeed), Mathf.Clamp01(attachAge / 0.08f));
            // Stop where the blade arrives — a few units out from the victim,
            // not buried in them.
            float stick = 3.2f + ((target && !target.isSniperTarget && target.healthComponent && target.healthComponent.body) ? target.healthComponent.body.radius : 0f);
            // Per-step speed is capped so one step travels no further than dist − stick/2. With
            // stick 4, dist 5 and a 0.02 s step the cap is 150, so the ramp speed governs.
            characterMotor.velocity = to.normalized * Mathf.Min(speed, Mathf.Max(0f, dist - stick * 0.5f) / dt);
            // Leave the ground as soon as there's somewhere to go — a grounded
            // body is clamped flat and slides along it.
            if (characterMotor.isGrounded && to.y > 0.2f)
            {
                characterMotor.Motor.ForceUnground();
            }
            // Ends on reaching the stop distance or after maxZip seconds of pulling, whichever
            // comes first.
            if (dist < stick || attachAge >= maxZip)
            {
                done = true;
                // points 4 becomes RemnantFinale's minimum stroke count.
                outer.SetNextState(new RemnantFinale { target = target, point = TargetPos, points = 4 });
            }
        }

        public override void Update()
        {
            base.Update();
            if (line)
            {
                Vector3 from = hand ? hand.position : transform.position + Vector3.up;
                // The tip moves from hand to victim over tetherTime using frame age, so the line
                // shoots out before the pull.
                float pull = tetherTime > 0f ? Mathf.Clamp01(age / tetherTime) : 1f;
                line.SetPosition(0, from);
                line.SetPosition(1, Vector3.Lerp(from, TargetPos, pull));
            }
        }

        public override void OnExit()
        {
            // Destroys the line object created in OnEnter, however the state ends.
            if (tether) Object.Destroy(tether);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Only the target is sent; point is recomputed in OnEnter on each client.
            w.Write(HurtBoxReference.FromHurtBox(target));
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            target = r.ReadHurtBoxReference().ResolveHurtBox();
        }
    }
}
