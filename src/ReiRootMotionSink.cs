using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Keeps applyRootMotion on but overrides OnAnimatorMove to write nothing back,
    // so the animations never move the character; position and rotation are left to
    // the movement code.
    [RequireComponent(typeof(Animator))]
    public class ReiRootMotionSink : MonoBehaviour
    {
        private Animator anim;

        void Awake()
        {
            anim = GetComponent<Animator>();
            if (anim)
            {
                anim.applyRootMotion = true;
            }
        }

        void OnEnable()
        {
            if (anim)
            {
                // This is set again on enable. Unity calls OnAnimatorMove only while root motion
                // is applied.
                anim.applyRootMotion = true;
            }
        }

        // Discard root motion.
        void OnAnimatorMove()
        {
        }
    }
}
