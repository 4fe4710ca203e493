using UnityEngine;
using RoR2;
using EntityStates;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // The blade stops glowing, the body folds, and the whole thing vanishes into a burst of air.
    public class ReiDeath : EntityStates.GenericCharacterDeath
    {
        /// <summary>
        /// collapseAt starts at ReelTime. ReelTime is taken back out of the dissolve check, so
        /// DissolveAt counts from the start of death: 0.45 + 1.7 - 0.45 = 1.7 s.
        /// </summary>
        const float ReelTime = 0.45f;     // blade and cape hold the last frame first
        const float CollapseTime = 0.5f;  // the body folds
        const float DissolveAt = 1.7f;    // then she lifts off and is gone
        const float AirWait = 2.5f;       // held in the hang if she went out over the sky

        Animator anim;
        int layer = -1;
        float collapseAt = ReelTime;
        float dissolveStart = -1f;
        bool collapsed;
        bool dissolving;
        bool gone;
        bool startedInAir;

        Transform model;

        public override void OnEnter()
        {
            base.OnEnter();

            model = cachedModelTransform;
            // With no model to animate, gone stops FixedUpdate from doing anything at all.
            if (!model || destroyModelOnDeath)
            {
                gone = true;
                return;
            }
            anim = model.GetComponent<Animator>();
            // layer stays -1 if the layer is missing. Every crossfade checks for that.
            if (anim) layer = anim.GetLayerIndex("FullBody, Override");

            // Read once on entry. Landing later does not change which clip or timing is used.
            startedInAir = characterMotor && !characterMotor.isGrounded;

            if (anim && layer >= 0)
            {
                anim.speed = 1f;
                anim.SetFloat("Slash.playbackRate", 1.1f);
                anim.CrossFadeInFixedTime(startedInAir ? "Rei_HitReact_Air_B" : "Rei_Offbalance_In", 0.08f, layer, 0f);
            }

            // Only the authority writes velocity. Horizontal speed drops to 30%, and the fall
            // keeps its speed.
            if (characterMotor && isAuthority)
            {
                var v = characterMotor.velocity;
                v.x *= 0.3f;
                v.z *= 0.3f;
                characterMotor.velocity = v;
            }

            var blade = model.GetComponent<ReiBlade>();
            if (blade) blade.SetTrail(true, true, false);
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }  // we do our own

        /// <summary>
        /// The base never destroys the body here. Hide() only switches things off.
        /// </summary>
        public override bool shouldAutoDestroy => false;  // she has to linger to be seen going out

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (gone || !model) return;

            // Caught in midair: hold the hang until she is actually back down, and never
            // hold it more than this if "back down" never comes.
            if (!collapsed && startedInAir && characterMotor && !characterMotor.isGrounded && fixedAge < AirWait)
                collapseAt = fixedAge + 0.05f;

            // Freeze the back half of her run: eight frames are not a death, even slow.
            if (!collapsed && startedInAir && fixedAge > 0.6f && anim)
                anim.SetFloat("Slash.playbackRate", 0f);

            // This fires once. Landing moves collapseAt forward, and the hang can push it no later
            // than about 2.55 s.
            if (!collapsed && fixedAge >= collapseAt)
            {
                collapsed = true;
                if (anim && layer >= 0)
                {
                    anim.CrossFadeInFixedTime("Rei_WakeUp", CollapseTime, layer, 0f);
                    anim.SetFloat("Slash.playbackRate", 0f);   // the fold is the same read at any animator speed
                }

                Util.PlaySound("Play_Rei_Cape", gameObject);

                // Nothing holds her up now. One puff, once.
                if (ReiFX.JumpDust && characterBody)
                    EffectManager.SpawnEffect(ReiFX.JumpDust,
                        new EffectData { origin = characterBody.footPosition, scale = 1.4f }, false);
            }

            // Air over the eyes while she is still readable, then gone.
            if (collapsed && !dissolving && fixedAge >= collapseAt + DissolveAt - ReelTime)
            {
                // From the air the dissolve starts 1.25 s after the collapse. From the ground it
                // starts 1.7 s into death.
                dissolving = true;
                dissolveStart = fixedAge;
                var p = characterBody ? characterBody.footPosition + Vector3.up * 0.35f : transform.position;
                if (ReiFX.Dissolve)
                    EffectManager.SpawnEffect(ReiFX.Dissolve, new EffectData { origin = p, scale = 1f }, false);
                Util.PlaySound("Play_Rei_Grapple_Detach", gameObject);
            }

            // The final burst comes 0.35 s after the dissolve, about 2.05 s in on the ground.
            if (dissolving && fixedAge >= dissolveStart + 0.35f)
            {
                // Set before Hide(), so FixedUpdate returns early from the next tick on.
                gone = true;
                var p = characterBody ? characterBody.footPosition + Vector3.up * 0.35f : transform.position;
                if (ReiFX.SlashHitHeavy)
                    EffectManager.SpawnEffect(ReiFX.SlashHitHeavy,
                        new EffectData { origin = p, scale = 0.9f }, false);
                if (ReiFX.BoostRings)
                    EffectManager.SpawnEffect(ReiFX.BoostRings,
                        new EffectData { origin = p, rotation = Quaternion.LookRotation(Vector3.up), scale = 0.9f }, false);
                Hide();
            }
        }

        void Hide()
        {
            if (!model) return;
            // Hidden by renderer, not destroyed.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (r) r.enabled = false;
            // Passing true also reaches inactive children. Clearing removes particles already in
            // flight, not just future emission.
            foreach (var p in model.GetComponentsInChildren<ParticleSystem>(true))
                if (p) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var h in model.GetComponentsInChildren<ReiSmokeHair>(true))
                if (h) h.enabled = false;
            foreach (var c in model.GetComponentsInChildren<ReiCapePhysics>(true))
                if (c) c.enabled = false;
            var blade = model.GetComponent<ReiBlade>();
            if (blade) blade.enabled = false;
            if (anim) anim.enabled = false;
        }

        // She finishes this death through her own timing. Nothing cuts it short.
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }
}
