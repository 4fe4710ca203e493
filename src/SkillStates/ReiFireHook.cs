using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Same fire as the Loader's, aimed straight ahead.
    public class ReiFireHook : EntityStates.Loader.FireHook
    {
        public override void OnEnter()
        {
            // These are set before base.OnEnter so the Loader's fire uses them.
            projectilePrefab = ReiAssets.hookProjectile;
            damageCoefficient = 3f;
            fireSoundString = "Play_Rei_Grapple_Fire";
            muzzleflashEffectPrefab = null;
            base.OnEnter();

            // Her model has no hand bones and no straight-ahead pose worth holding, so the
            // released hand flies out on its own. Timed to where the hand comes open.
            bool air = characterMotor && !characterMotor.isGrounded;
            // Air rate is 21/24 × 26/30 ≈ 0.758. Ground rate is 31/30 ≈ 1.033.
            PlayCrossfade("FullBody, Override", air ? "Rei_Grapple_Air" : "Rei_Grapple_Ground",
                "Slash.playbackRate", air ? 21f / 24f * 26f / 30f : 31f / 30f, 0.05f);
        }

        public override void OnExit()
        {
            base.OnExit();
            // This fades the full-body override back out whether the hook landed or not.
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            // Reaching back for the rope does not spend a double jump.
            if (characterMotor && isAuthority)
                characterMotor.jumpCount = System.Math.Min(characterMotor.jumpCount, 1);
            // A hook out of the air leaves her with a speed it must not throw away.
            var skate = GetComponent<ReiSkateController>();
            if (skate && characterMotor && !characterMotor.isGrounded)
                skate.momentum = Mathf.Max(skate.momentum, 0.8f);
        }
    }
}
