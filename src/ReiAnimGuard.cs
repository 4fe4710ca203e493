/*
 * Stops borrowed entity states from playing animations that are missing on Rei's model, and leaves
 * every other model untouched. Hook attaches handlers to eight play and crossfade overloads; each
 * handler resolves the animator and a state hash and asks Ok, and only calls the original when Ok
 * returns true. The crossfade overloads receive the entity state rather than an animator, so they
 * go through Anim first. The set of reported keys is static, so it is shared by every Rei for the
 * rest of the process.
 */
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Borrowed entity states may play layers or states that Rei's animator doesn't have.
    // On Rei's model only, skip such animations and log each missing one once.
    public static class ReiAnimGuard
    {
        /// <summary>
        /// The ReiBlade component on the animator's GameObject is what marks a model as Rei;
        /// Unity's bool conversion makes a null or destroyed animator count as not Rei.
        /// </summary>
        static bool IsRei(Animator a) => a && a.GetComponent<ReiBlade>();

        static bool Ok(Animator a, string layerName, int stateHash, string stateName)
        {
            // A non-Rei or null animator passes straight through, so the original call behaves
            // exactly as it would without the hook.
            if (!IsRei(a)) return true;
            // GetLayerIndex returns -1 for an unknown layer, and HasState is only asked once the
            // layer exists.
            int layer = a.GetLayerIndex(layerName);
            if (layer >= 0 && a.HasState(layer, stateHash)) return true;
            // The hash overloads pass no name, so the key falls back to the hash digits, e.g.
            // layer "Body" with hash 12345 gives "Body/12345".
            string key = layerName + "/" + (stateName ?? stateHash.ToString());
            // HashSet.Add returns false for a key already present, so each missing animation is
            // logged only on its first skip.
            if (reported.Add(key)) Log.Debug("[Rei] skipped animation she doesn't have: " + key);
            return false;
        }

        static readonly HashSet<string> reported = new HashSet<string>();

        public static void Hook()
        {
            On.EntityStates.EntityState.PlayAnimationOnAnimator_Animator_string_string += (orig, a, l, s) => { if (Ok(a, l, Animator.StringToHash(s), s)) orig(a, l, s); };
            On.EntityStates.EntityState.PlayAnimationOnAnimator_Animator_string_string_string_float_float += (orig, a, l, s, p, d, t) => { if (Ok(a, l, Animator.StringToHash(s), s)) orig(a, l, s, p, d, t); };
            On.EntityStates.EntityState.PlayAnimationOnAnimator_Animator_string_int += (orig, a, l, h) => { if (Ok(a, l, h, null)) orig(a, l, h); };
            On.EntityStates.EntityState.PlayAnimationOnAnimator_Animator_string_int_int_float += (orig, a, l, h, p, d) => { if (Ok(a, l, h, null)) orig(a, l, h, p, d); };
            On.EntityStates.EntityState.PlayCrossfade_string_string_float += (orig, self, l, s, c) => { if (Ok(Anim(self), l, Animator.StringToHash(s), s)) orig(self, l, s, c); };
            On.EntityStates.EntityState.PlayCrossfade_string_string_string_float_float += (orig, self, l, s, p, d, c) => { if (Ok(Anim(self), l, Animator.StringToHash(s), s)) orig(self, l, s, p, d, c); };
            On.EntityStates.EntityState.PlayCrossfade_string_int_float += (orig, self, l, h, c) => { if (Ok(Anim(self), l, h, null)) orig(self, l, h, c); };
            On.EntityStates.EntityState.PlayCrossfade_string_int_int_float_float += (orig, self, l, h, p, d, c) => { if (Ok(Anim(self), l, h, null)) orig(self, l, h, p, d, c); };
        }

        /// <summary>
        /// Any missing link (no outer machine, no model locator or no model transform) yields null,
        /// which Ok treats as not Rei and lets through.
        /// </summary>
        static Animator Anim(EntityStates.EntityState s)
        {
            var mt = s.outer && s.outer.commonComponents.modelLocator ? s.outer.commonComponents.modelLocator.modelTransform : null;
            return mt ? mt.GetComponent<Animator>() : null;
        }
    }
}
