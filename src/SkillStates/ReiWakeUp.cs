using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using EntityStates;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // The wake-up after the opening arrival: "Rei_WakeUp" plays on the body's animation
    // graph under a fading black screen while a scripted camera frames the body. Once the
    // clutch begins, any input ends it in a short recovery; the safety timer does the same.
    public class ReiWakeUp : BaseState
    {
        const float StirFrames = 80f;
        const float RiseFrames = 226f;
        const float Fps = 30f;

        public const float FadeTime = 2.2f;
        public const float RiseTime = 3.4f;
        public const float ClutchIn = 0.55f;

        // The safety valve, not the choreography: if nothing else releases you, you still get up.
        public const float SafetyTime = 25f;

        Animator anim;
        int layer = -1;
        bool rising, clutching, looping, spoke, groaned, recovering;
        ReiChatter chatter;

        WakeCam cam;
        GameObject overlay;
        Image black;

        float RiseAt => FadeTime;
        float ClutchAt => 5.498f;
        float LoopAt => ClutchAt + ClutchIn;                        // face down, pain loop settles

        public override void OnEnter()
        {
            base.OnEnter();
            chatter = GetComponent<ReiChatter>();
            if (chatter) chatter.SkipRise();
            // The arrival line is held here on the server. It is released 0.6 s into the loop, or
            // on exit.
            if (NetworkServer.active && chatter) chatter.HoldArrivalLine();
            // Invincibility for the whole sequence (server state, every client sees it) and pinned in place: the animation runs fixed.
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, SafetyTime);
            if (characterMotor && isAuthority) characterMotor.velocity = Vector3.zero;

            Transform t = GetModelTransform();
            anim = t ? t.GetComponent<Animator>() : null;
            // The layer stays -1 if it is missing, and the later crossfades check for that.
            if (anim) layer = anim.GetLayerIndex("FullBody, Override");
            PlayCrossfade("FullBody, Override", "Rei_WakeUp", 0f);

            // 80 frames / 30 fps / 2.2 s ≈ 1.21, so the stir frames end as the fade does.
            SetRate(StirFrames / Fps / RiseAt);                     // the stir frames fill the fade exactly
            if (isAuthority && characterBody && characterBody.isPlayerControlled)
            {
                // The camera and fade belong to the local player only.
                cam = new GameObject("ReiWakeCam").AddComponent<WakeCam>();
                cam.body = characterBody;
                BuildFade();
            }
        }

        // The clip's speed runs through the "Slash.playbackRate" parameter, so its frames
        // land on the schedule.
        void SetRate(float r)
        {
            if (anim) anim.SetFloat("Slash.playbackRate", r);
        }

        // A local-only black screen that fades out over the first seconds.
        void BuildFade()
        {
            overlay = new GameObject("ReiWakeFade");
            Canvas c = overlay.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 999;

            GameObject bg = new GameObject("Black");
            bg.transform.SetParent(overlay.transform, false);
            var img = bg.AddComponent<Image>();
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            img.color = Color.black;
            // The black image must not swallow UI clicks.
            img.raycastTarget = false;
            black = img;
        }

        public override void Update()
        {
            base.Update();
            float t = base.age;

            if (black)
            {
                // Fully black for 0.4 s, then a smoothstep to clear over 1.8 s. At t = 1.3 the
                // alpha is 0.5. The overlay is destroyed once alpha reaches 0.
                float a = t < 0.4f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.4f) / (FadeTime - 0.4f));
                black.color = new Color(0f, 0f, 0f, a);
                if (a <= 0f) { Object.Destroy(overlay); overlay = null; black = null; }
            }
            // Camera progress is 0 until RiseAt and reaches 1 at 5.6 s.
            if (cam) cam.progress = Mathf.Clamp01((t - RiseAt) / RiseTime);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;

            // Each milestone is latched by its bool, so it fires once.
            if (!rising && t >= RiseAt)
            {
                rising = true;
                // 226 frames / 30 fps / 3.4 s ≈ 2.2157, so the rise spans RiseTime.
                SetRate(2.2156863f);
                ReiVoice.Force(gameObject, "Play_Rei_VO_Effort", 1f);
                Util.PlaySound("Play_Rei_Cape", gameObject);
            }
            // The clutch comes at 5.498 s and the loop at 6.048 s. The line follows at 6.648 s and
            // the groan at 12.048 s.
            if (!clutching && t >= ClutchAt)
            {
                clutching = true;
                if (anim && layer >= 0) anim.CrossFadeInFixedTime("Rei_Offbalance_In", 0.25f, layer, 0.4f);
                SetRate(0.54545456f);
                ReiVoice.Force(gameObject, "Play_Rei_VO_Pain", 1f);
            }
            if (!looping && t >= LoopAt)
            {
                looping = true;
                if (anim && layer >= 0) anim.CrossFadeInFixedTime("Rei_HeadacheLoop", 0.15f, layer, 0f);
                SetRate(1f);
            }
            if (!spoke && t >= LoopAt + 0.6f)
            {
                spoke = true;
                if (NetworkServer.active && chatter) chatter.ReleaseArrivalLine();
            }
            // The groan, once, well into the loop.
            if (looping && !groaned && t >= LoopAt + 6f)
            {
                groaned = true;
                ReiVoice.Play(gameObject, "Play_Rei_VO_Frustrated", 1f, 1f);
            }

            // No sliding around while down.
            if (characterMotor && isAuthority)
            {
                // Only horizontal speed is zeroed, so gravity still works.
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                characterMotor.velocity = v;
            }

            if (!isAuthority) return;
            // A stick squared length of 0.04 means a length of 0.2, a deadzone.
            bool acted = inputBank && (
                inputBank.moveVector.sqrMagnitude > 0.04f ||
                inputBank.jump.down || inputBank.skill1.down || inputBank.skill2.down ||
                inputBank.skill3.down || inputBank.skill4.down || inputBank.sprint.down);
            // Input counts only after the clutch starts. Otherwise the safety exit comes at 25 s.
            if ((clutching && acted) || t >= SafetyTime)
            {
                // This flag tells OnExit that the recovery owns the buff and animation cleanup.
                recovering = true;
                outer.SetNextState(new ReiWakeRecover());
            }
        }

        public override void OnExit()
        {
            if (cam) cam.Release();
            if (overlay) Object.Destroy(overlay);
            // Only if the line is still held and the state lived past 0.5 s.
            if (NetworkServer.active && chatter && !spoke && fixedAge > 0.5f) chatter.ReleaseArrivalLine();   // he always speaks, even if you got up early
            if (!recovering && !(outer.nextState is ReiWakeRecover))
            {
                // Left some other way: control is back now. The recovery owns this cleanup itself.
                if (NetworkServer.active && characterBody)
                    characterBody.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                SetRate(1f);
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.3f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    // The way out once you act during the clutch: the off-balance recovery, then back to main.
    public class ReiWakeRecover : BaseState
    {
        public const float Duration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayCrossfade("FullBody, Override", "Rei_Offbalance_Out", "Slash.playbackRate", 0.58823526f, 0.12f);
            Util.PlaySound("Play_Rei_Cape", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                characterMotor.velocity = v;
            }
            // Back to main after 0.5 s, decided by the authority.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (NetworkServer.active && characterBody)
                characterBody.ClearTimedBuffs(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    // The camera while he's down. Local overrides are client-side, so this needs no network
    // packet; it releases itself if the body goes away.
    public class WakeCam : MonoBehaviour, ICameraStateProvider
    {
        public CharacterBody body;
        public float progress;
        CameraRigController rig;
        Vector3 fwd;
        bool released;

        void Update()
        {
            if (released) return;
            if (!body)
            {
                Release();
                return;
            }
            if (!rig)
            {
                var all = CameraRigController.readOnlyInstancesList;
                for (int i = 0; i < all.Count; i++)
                {
                    CameraRigController r = all[i];
                    // Only a rig that targets this body and has a local viewer is used. It is
                    // searched for each Update until one is found.
                    if (!r || r.target != body.gameObject || r.localUserViewer == null) continue;
                    rig = r;
                    // A blend of 0 cuts straight to this view.
                    r.SetOverrideCam(this, 0f);
                    break;
                }
            }
        }

        public void GetCameraState(CameraRigController r, ref CameraState state)
        {
            if (!body) return;
            // The forward is captured on the first camera state and ignores later turns.
            if (fwd == Vector3.zero)
            {
                fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            }

            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 target = body.footPosition;
            // The offset scale shrinks from 1.15 to 1 and reaches 1 at progress ≈ 0.67.
            float scale = Mathf.Lerp(1.15f, 1f, Mathf.Clamp01(progress * 1.5f));
            // At progress 0 the camera sits 3.565 ahead, 1.955 to the side and 0.55 up from the
            // feet.
            Vector3 desired = target
                + (fwd * 3.1f + side * 1.7f) * scale
                + Vector3.up * Mathf.Lerp(0.55f, 1f, progress);
            Vector3 lookAt = target + Vector3.up * Mathf.Lerp(0.25f, 1f, progress);

            // If world geometry lies between the look point and the camera, the camera is moved to
            // 0.3 short of the hit, toward the look point.
            if (Physics.Linecast(lookAt, desired, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                desired = hit.point + (lookAt - desired).normalized * 0.3f;

            state.position = desired;
            state.rotation = Quaternion.LookRotation(lookAt - desired, Vector3.up);
            state.fov = 50f;
        }

        public bool IsUserLookAllowed(CameraRigController r) { return false; }
        public bool IsUserControlAllowed(CameraRigController r) { return true; }
        public bool IsHudAllowed(CameraRigController r) { return false; }

        public void Release()
        {
            // Both the state's exit and a lost body call this, so it must run once only.
            if (released) return;
            released = true;
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 1.2f);   // eased hand-back: no hard snap onto the moving body
            // Destruction at 1.5 s outlasts the 1.2 s hand-back blend.
            Object.Destroy(gameObject, 1.5f);
        }
    }
}
