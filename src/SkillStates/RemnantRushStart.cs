/*
 * Starts the rush on the authority client by asking the ReiRemnantRush component on the same
 * object to begin, then plays sound, voice, chatter and an optional effect. If it can't start, one
 * special stock is given back, capped at maxStock, and the state returns to main at once.
 */
using RoR2;
using EntityStates;
using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates
{
    public class RemnantRushStart : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!base.isAuthority) return;

            var rr = GetComponent<ReiRemnantRush>();
            // Begin is only called when the component exists and is not already active.
            if (!rr || rr.active || !rr.Begin())
            {
                // refund the use on abort so the player isn't punished
                if (skillLocator && skillLocator.special && skillLocator.special.stock < skillLocator.special.maxStock)
                    skillLocator.special.AddOneStock();
                outer.SetNextStateToMain();
                return;
            }

            RoR2.Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_Positive", 0.8f);
            ReiChatter.Say(gameObject, ReiCue.RushStart);
            if (ReiFX.BoostRings)
                RoR2.EffectManager.SpawnEffect(ReiFX.BoostRings, new RoR2.EffectData
                {
                    origin = characterBody.corePosition,
                    rotation = Quaternion.LookRotation(Vector3.up),
                    scale = 1.6f, rootObject = gameObject
                }, true);

            // Main is requested on the same enter, so this state lasts no time itself.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any priority lets any other state interrupt it.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
