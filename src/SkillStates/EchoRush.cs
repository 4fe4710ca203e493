using UnityEngine;
using RoR2;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // The speed buff, with the after-image trail on top when a stored echo charge is spent.
    public class EchoRush : EntityStates.BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();

            bool trail = false;
            var kills = GetComponent<ReiKills>();
            // Only the authority spends a charge, and the trail comes only when one was there to
            // spend; other callers pass trail as false.
            if (isAuthority && kills && kills.echoCharges > 0)
            {
                kills.echoCharges--;
                trail = true;
            }
            Begin(gameObject, characterBody, isAuthority, trail);

            // The state ends on the tick it starts. Everything after this is carried by the timed
            // buffs.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// Buffs go on only with authority. Sound, voice and effects play for any caller with a
        /// body.
        /// </summary>
        public static void Begin(GameObject go, CharacterBody body, bool authority, bool trail = false)
        {
            if (!body) return;

            if (authority && ReiEcho.buff)
                body.AddTimedBuffAuthority(ReiEcho.buff.buffIndex, ReiEcho.Duration);
            if (authority && trail && ReiEcho.trailBuff)
                body.AddTimedBuffAuthority(ReiEcho.trailBuff.buffIndex, ReiEcho.Duration);

            Util.PlaySound("Play_Rei_Perfect_Release", go);
            Util.PlaySound("Play_Rei_Slash_Glisten", go);
            ReiVoice.Force(go, "Play_Rei_VO_Positive", 0.7f);

            if (ReiFX.BoostRings)
                EffectManager.SpawnEffect(ReiFX.BoostRings,
                    new EffectData { origin = body.corePosition, rotation = Quaternion.LookRotation(Vector3.up), scale = 1.3f, rootObject = go }, false);

            // Her after-image of her own, for the clip to carry. The fake-ghost shader, so it
            // is a read and not a costume change.
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var cm = model ? model.GetComponent<CharacterModel>() : null;
            if (cm && ReiFX.DashOverlay)
            {
                // The overlay fades from full to nothing over 0.5 s and removes itself when done.
                var overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                overlay.duration = 0.5f;
                overlay.animateShaderAlpha = true;
                overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = ReiFX.DashOverlay;
                overlay.inspectorCharacterModel = cm;
                overlay.AddToCharacterModel(cm);
            }
        }

        // Only when her special is this skill.
        public static void FromFinalStrike(CharacterBody body)
        {
            var gs = body && body.skillLocator ? body.skillLocator.special : null;
            if (!gs || !gs.baseSkill || gs.baseSkill.skillName != "ReiEchoRush") return;

            // This path always gives the trail and never spends an echo charge.
            Begin(body.gameObject, body, authority: true, trail: true);
        }
        // Casting is done; there is nothing here for any other state to cut.
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Any;
    }
}
