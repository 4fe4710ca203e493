using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Anything that could plausibly call for a line must never stutter on a high
    // attack speed rate, so a minimum interval per object is enforced here
    // and the cue director throttles itself further.
    public static class ReiVoice
    {
        /// <summary>
        /// Keyed by instance ID. Entries are never removed, so the dictionary grows with each new
        /// speaker.
        /// </summary>
        private static readonly Dictionary<int, float> next = new Dictionary<int, float>();

        public static void Play(GameObject go, string ev, float chance = 1f, float cooldown = 0.6f)
        {
            if (!go) return;
            int key = go.GetInstanceID();
            float now = Time.time;
            float t;
            // The cooldown is stored only when a sound actually plays. A failed chance roll or a
            // busy ReiChatter leaves it unset.
            if (next.TryGetValue(key, out t) && now < t) return;
            if (Random.value > chance) return;
            ReiChatter ch = go.GetComponent<ReiChatter>();
            if (ch && now < ch.speakingUntil) return;
            next[key] = now + cooldown;
            Util.PlaySound(ev, go);
        }

        /// <summary>
        /// Skips the chance roll, the cooldown and speakingUntil, but still starts a cooldown for
        /// later Play calls.
        /// </summary>
        public static void Force(GameObject go, string ev, float cooldown = 0.6f)
        {
            if (!go) return;
            next[go.GetInstanceID()] = Time.time + cooldown;
            Util.PlaySound(ev, go);
        }
    }
}
