// Stand-in for the MonoMod hook assembly On.* (not the real library): only the hooks the plug-in adds.
// Each hookable method of the stand-in runs as On.N.T.Run_M(inner, self, args): the hook added last is outermost,
// each hook's orig calls the next inner one, the innermost calls inner.
using System;
using Animator = UnityEngine.Animator;

namespace On
{
    internal static class HookList
    {
        internal static Delegate[] Of(Delegate d) => d?.GetInvocationList() ?? Array.Empty<Delegate>();
    }
}

namespace On.RoR2
{
    using Body = global::RoR2.CharacterBody;
    using Motor = global::RoR2.CharacterMotor;
    using Health = global::RoR2.HealthComponent;
    using DamageInfo = global::RoR2.DamageInfo;

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(Body self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, Body self);
        static hook_RecalculateStats recalculateStats;
        /// <summary>
        /// Adding a hook here only stores it, and the hook runs only when the host calls
        /// Run_RecalculateStats. MonoMod instead detours the game's own method as soon as the hook
        /// is added.
        /// </summary>
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats += value; remove => recalculateStats -= value; }
        public static void Run_RecalculateStats(orig_RecalculateStats orig, Body self)
        {
            foreach (hook_RecalculateStats h in HookList.Of(recalculateStats)) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(Motor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, Motor self, float deltaTime);
        static hook_PreMove preMove;
        public static event hook_PreMove PreMove { add => preMove += value; remove => preMove -= value; }
        public static void Run_PreMove(orig_PreMove orig, Motor self, float deltaTime)
        {
            foreach (hook_PreMove h in HookList.Of(preMove)) { var inner = orig; orig = (s, dt) => h(inner, s, dt); }
            orig(self, deltaTime);
        }

        public delegate void orig_OnDestroy(Motor self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, Motor self);
        static hook_OnDestroy onDestroy;
        public static event hook_OnDestroy OnDestroy { add => onDestroy += value; remove => onDestroy -= value; }
        public static void Run_OnDestroy(orig_OnDestroy orig, Motor self)
        {
            foreach (hook_OnDestroy h in HookList.Of(onDestroy)) { var inner = orig; orig = s => h(inner, s); }
            orig(self);
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(Health self, DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, Health self, DamageInfo damageInfo);
        static hook_TakeDamageProcess takeDamageProcess;
        public static event hook_TakeDamageProcess TakeDamageProcess { add => takeDamageProcess += value; remove => takeDamageProcess -= value; }
        public static void Run_TakeDamageProcess(orig_TakeDamageProcess orig, Health self, DamageInfo damageInfo)
        {
            foreach (hook_TakeDamageProcess h in HookList.Of(takeDamageProcess)) { var inner = orig; orig = (s, d) => h(inner, s, d); }
            orig(self, damageInfo);
        }
    }
}

namespace On.EntityStates
{
    using State = global::EntityStates.EntityState;

    public static class EntityState
    {
        // static EntityState.PlayAnimationOnAnimator overloads
        public delegate void orig_PlayAnimationOnAnimator_Animator_string_string(Animator modelAnimator, string layerName, string animationStateName);
        public delegate void hook_PlayAnimationOnAnimator_Animator_string_string(orig_PlayAnimationOnAnimator_Animator_string_string orig, Animator modelAnimator, string layerName, string animationStateName);
        static hook_PlayAnimationOnAnimator_Animator_string_string paSS;
        public static event hook_PlayAnimationOnAnimator_Animator_string_string PlayAnimationOnAnimator_Animator_string_string { add => paSS += value; remove => paSS -= value; }
        public static void Run_PlayAnimationOnAnimator_Animator_string_string(orig_PlayAnimationOnAnimator_Animator_string_string orig, Animator modelAnimator, string layerName, string animationStateName)
        {
            foreach (hook_PlayAnimationOnAnimator_Animator_string_string h in HookList.Of(paSS)) { var inner = orig; orig = (a, l, s) => h(inner, a, l, s); }
            orig(modelAnimator, layerName, animationStateName);
        }

        public delegate void orig_PlayAnimationOnAnimator_Animator_string_string_string_float_float(Animator modelAnimator, string layerName, string animationStateName, string playbackRateParam, float duration, float normalizedTime);
        public delegate void hook_PlayAnimationOnAnimator_Animator_string_string_string_float_float(orig_PlayAnimationOnAnimator_Animator_string_string_string_float_float orig, Animator modelAnimator, string layerName, string animationStateName, string playbackRateParam, float duration, float normalizedTime);
        static hook_PlayAnimationOnAnimator_Animator_string_string_string_float_float paSSSFF;
        public static event hook_PlayAnimationOnAnimator_Animator_string_string_string_float_float PlayAnimationOnAnimator_Animator_string_string_string_float_float { add => paSSSFF += value; remove => paSSSFF -= value; }
        public static void Run_PlayAnimationOnAnimator_Animator_string_string_string_float_float(orig_PlayAnimationOnAnimator_Animator_string_string_string_float_float orig, Animator modelAnimator, string layerName, string animationStateName, string playbackRateParam, float duration, float normalizedTime)
        {
            foreach (hook_PlayAnimationOnAnimator_Animator_string_string_string_float_float h in HookList.Of(paSSSFF)) { var inner = orig; orig = (a, l, s, p, d, t) => h(inner, a, l, s, p, d, t); }
            orig(modelAnimator, layerName, animationStateName, playbackRateParam, duration, normalizedTime);
        }

        public delegate void orig_PlayAnimationOnAnimator_Animator_string_int(Animator modelAnimator, string layerName, int animationStateHash);
        public delegate void hook_PlayAnimationOnAnimator_Animator_string_int(orig_PlayAnimationOnAnimator_Animator_string_int orig, Animator modelAnimator, string layerName, int animationStateHash);
        static hook_PlayAnimationOnAnimator_Animator_string_int paSI;
        /// <summary>
        /// Hooks added to this event are only stored: this overload has no Run method, so they
        /// never run. In MonoMod the same event would wrap the game's method.
        /// </summary>
        public static event hook_PlayAnimationOnAnimator_Animator_string_int PlayAnimationOnAnimator_Animator_string_int { add => paSI += value; remove => paSI -= value; }

        public delegate void orig_PlayAnimationOnAnimator_Animator_string_int_int_float(Animator modelAnimator, string layerName, int animationStateHash, int playbackRateParamHash, float duration);
        public delegate void hook_PlayAnimationOnAnimator_Animator_string_int_int_float(orig_PlayAnimationOnAnimator_Animator_string_int_int_float orig, Animator modelAnimator, string layerName, int animationStateHash, int playbackRateParamHash, float duration);
        static hook_PlayAnimationOnAnimator_Animator_string_int_int_float paSIIF;
        /// <summary>
        /// As with the overload above, no Run method calls the hooks stored here, so they never
        /// run, unlike in MonoMod.
        /// </summary>
        public static event hook_PlayAnimationOnAnimator_Animator_string_int_int_float PlayAnimationOnAnimator_Animator_string_int_int_float { add => paSIIF += value; remove => paSIIF -= value; }

        // instance EntityState.PlayCrossfade overloads
        public delegate void orig_PlayCrossfade_string_string_float(State self, string layerName, string animationStateName, float crossfadeDuration);
        public delegate void hook_PlayCrossfade_string_string_float(orig_PlayCrossfade_string_string_float orig, State self, string layerName, string animationStateName, float crossfadeDuration);
        static hook_PlayCrossfade_string_string_float pcSSF;
        public static event hook_PlayCrossfade_string_string_float PlayCrossfade_string_string_float { add => pcSSF += value; remove => pcSSF -= value; }
        public static void Run_PlayCrossfade_string_string_float(orig_PlayCrossfade_string_string_float orig, State self, string layerName, string animationStateName, float crossfadeDuration)
        {
            foreach (hook_PlayCrossfade_string_string_float h in HookList.Of(pcSSF)) { var inner = orig; orig = (st, l, s, c) => h(inner, st, l, s, c); }
            orig(self, layerName, animationStateName, crossfadeDuration);
        }

        public delegate void orig_PlayCrossfade_string_string_string_float_float(State self, string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration);
        public delegate void hook_PlayCrossfade_string_string_string_float_float(orig_PlayCrossfade_string_string_string_float_float orig, State self, string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration);
        static hook_PlayCrossfade_string_string_string_float_float pcSSSFF;
        public static event hook_PlayCrossfade_string_string_string_float_float PlayCrossfade_string_string_string_float_float { add => pcSSSFF += value; remove => pcSSSFF -= value; }
        public static void Run_PlayCrossfade_string_string_string_float_float(orig_PlayCrossfade_string_string_string_float_float orig, State self, string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            foreach (hook_PlayCrossfade_string_string_string_float_float h in HookList.Of(pcSSSFF)) { var inner = orig; orig = (st, l, s, p, d, c) => h(inner, st, l, s, p, d, c); }
            orig(self, layerName, animationStateName, playbackRateParam, duration, crossfadeDuration);
        }

        public delegate void orig_PlayCrossfade_string_int_float(State self, string layerName, int animationStateHash, float crossfadeDuration);
        public delegate void hook_PlayCrossfade_string_int_float(orig_PlayCrossfade_string_int_float orig, State self, string layerName, int animationStateHash, float crossfadeDuration);
        static hook_PlayCrossfade_string_int_float pcSIF;
        /// <summary>
        /// No Run method exists for this overload either, so hooks added here are kept but never
        /// called, unlike in MonoMod.
        /// </summary>
        public static event hook_PlayCrossfade_string_int_float PlayCrossfade_string_int_float { add => pcSIF += value; remove => pcSIF -= value; }

        public delegate void orig_PlayCrossfade_string_int_int_float_float(State self, string layerName, int animationStateHash, int playbackRateParamHash, float duration, float crossfadeDuration);
        public delegate void hook_PlayCrossfade_string_int_int_float_float(orig_PlayCrossfade_string_int_int_float_float orig, State self, string layerName, int animationStateHash, int playbackRateParamHash, float duration, float crossfadeDuration);
        static hook_PlayCrossfade_string_int_int_float_float pcSIIFF;
        /// <summary>
        /// Hooks stored here are never called, since no Run method exists for this overload, unlike
        /// in MonoMod.
        /// </summary>
        public static event hook_PlayCrossfade_string_int_int_float_float PlayCrossfade_string_int_int_float_float { add => pcSIIFF += value; remove => pcSIIFF -= value; }
    }
}
