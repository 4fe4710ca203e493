/*
 * Plays hurt and death sounds for bodies carrying this component, and only on the server. Damage
 * sounds are throttled twice: any sound at most every 0.6s through a per-frame countdown, and the
 * pain voice at most every 1.2s through a Time.time deadline. Death sounds come from a global
 * handler that Hook registers.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    // Server-side hurt and death sounds for the survivor.
    public class ReiReactions : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        /// <summary>
        /// Counts down every frame in Update and keeps going below zero; a hit only makes sound
        /// while it is at or below zero.
        /// </summary>
        float cooldown;
        float nextPain;

        void Update()
        {
            cooldown -= Time.deltaTime;
        }

        public void OnTakeDamageServer(DamageReport report)
        {
            if (report == null || report.damageDealt <= 0f || cooldown > 0f) return;
            var victim = report.victim;
            if (!victim || !victim.alive) return;
            Vector3 pos = transform.position;
            if (ReiAssets.takeHitSound)
                EffectManager.SimpleSoundEffect(ReiAssets.takeHitSound.index, pos, true);
            // pain voice at most every 1.2s
            if (Time.time >= nextPain && ReiAssets.painVoSound)
            {
                EffectManager.SimpleSoundEffect(ReiAssets.painVoSound.index, pos, true);
                nextPain = Time.time + 1.2f;
            }
            // Hits at 0, 0.3 and 0.7s make sound at 0 and 0.7 only, and the pain voice plays only
            // at 0 because nextPain is then 1.2.
            cooldown = 0.6f;
        }

        public static void Hook()
        {
            // Each call adds another handler, so Hook must run once; the handler sees every death
            // and ignores bodies without this component.
            GlobalEventManager.onCharacterDeathGlobal += report =>
            {
                if (report == null || !report.victimBody || !report.victimBody.GetComponent<ReiReactions>()) return;
                if (!NetworkServer.active) return;
                Vector3 pos = report.victimBody.corePosition;
                if (ReiAssets.deathSound)
                    EffectManager.SimpleSoundEffect(ReiAssets.deathSound.index, pos, true);
                if (ReiAssets.deathVoSound)
                    EffectManager.SimpleSoundEffect(ReiAssets.deathVoSound.index, pos, true);
            };
        }
    }
}
