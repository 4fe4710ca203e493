using EvriNia.Modules.BaseStates;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates {

// Rei's M1 — a 3-hit combo with three sets picked at the start of each swing:
//   Set A (standstill)
//   Set B (sprint skating)
//   Set C (airborne)
//   Hit 3 is the finisher: longer, heavier, both blades.
public class ReiCombo : BaseMeleeAttack {

    public const float DamageA = 2.3f;
    public const float DamageB = 2.3f;
    public const float DamageC = 3.8f;

    private const float Weight = 1.2f;

    /// <summary>
    /// Animation lengths for {set,hit}.
    /// </summary>
    private static readonly float[,] ClipLength =
    {
        { 1.3f,   1.3f,   1.3f   },
        { 0.9f,  1.533f,  1.333f },
        { 1.3f,   1.3f,   1.3f   },
    };

    /// <summary>
    /// Early-cancel time for {set,hit}.
    /// </summary>
    private static readonly float[,] CancelTime =
    {
        { 0.185f, 0.190f, 0.233f },
        { 0.115f, 0.194f, 0.198f },
        { 0.065f, 0.143f, 0.212f },
    };

    private static readonly string[] SetName = { "Idle", "Skate", "Air" };

    private int set;
    private bool airborne, skating, finisher, landedHit;

    // sword-hitbox posing
    private Transform hitboxTransform;
    private Vector3 hitboxBaseScale;
    private HurtBox lockTarget;
    private Vector3 aimDir;
    private float clipLength, lungeTime;

    private ReiBlade blade;
    private ReiSkateController skate;
    private bool rightHand, leftHand, trailOn, amped;

    public override void OnEnter() {
        hitboxGroupName = "SwordGroup";
        damageType = DamageTypeCombo.GenericPrimary;

        airborne = characterMotor && !characterMotor.isGrounded;
        skate = GetComponent<ReiSkateController>();
        // skating = sprinting on the ground with enough skate momentum
        skating = !airborne && characterBody && characterBody.isSprinting && skate && skate.momentum > 0.25f;
        // The set index selects the row in ClipLength, CancelTime and SetName, so those tables
        // must keep the order Idle, Skate, Air.
        set = airborne ? 2 : skating ? 1 : 0;
        finisher = swingIndex == 2;

        // The clamp keeps the table lookups in range if swingIndex ever goes past 2.
        int hit = Mathf.Clamp(swingIndex, 0, 2);
        clipLength = ClipLength[set, hit];
        // For example, Set A hit 1 gives 0.185 * 1.2 = 0.222, so baseDuration is 0.222 + 0.45 =
        // 0.672.
        float cancelTime = CancelTime[set, hit] * Weight;

        // basic hits stay snappy; the finisher (third hit) runs longer
        baseDuration = finisher ? 0.95f : cancelTime + 0.45f;
        // The hit window is fixed in base seconds (0.085 to 0.21) whatever the clip. Dividing by
        // baseDuration turns it into fractions, e.g. 0.127 to 0.313 when baseDuration is 0.672.
        attackStartPercentTime = 0.085f / baseDuration;
        attackEndPercentTime = 0.21f / baseDuration;
        // Flooring at 0.21 keeps early exit from opening before the hit window closes. Set A hit 1
        // gives max(0.222, 0.21) / 0.672 ≈ 0.33; the finisher gives 0.66 / 0.95 ≈ 0.69.
        earlyExitPercentTime = (finisher ? 0.66f : Mathf.Max(cancelTime, 0.21f)) / baseDuration;

        damageCoefficient = hit == 0 ? DamageA : hit == 1 ? DamageB : DamageC;
        amped = skate && skate.Amped;
        if (amped) damageCoefficient *= skate.AmpMult;
        procCoefficient = 1f;
        pushForce = finisher ? 900f : 250f;
        bonusForce = Vector3.zero;
        hitStopDuration = finisher ? 0.19f : 0.12f;
        attackRecoil = finisher ? 1f : 0.45f;
        hitHopVelocity = finisher ? 9f : 7f;

        swingSoundString = airborne ? "Play_Rei_Slash_Air" : "Play_Rei_Slash_Ground";
        hitSoundString = "";
        muzzleString = "SwingCenter";
        playbackRateParam = "Slash.playbackRate";

        swingEffectPrefab = finisher ? ReiAssets.slashFinisherEffect : ReiAssets.slashEffect;
        // When no heavy effect is loaded, the finisher uses the normal hit effect.
        hitEffectPrefab = finisher && ReiAssets.heavyHitEffect ? ReiAssets.heavyHitEffect : ReiAssets.hitEffect;
        impactSound = ReiAssets.slashHitSound ? ReiAssets.slashHitSound.index : NetworkSoundEventIndex.Invalid;

        // pose + size the sword hitbox at the enemy (or forward along the look ray)
        ChildLocator cl = GetModelChildLocator();
        hitboxTransform = cl ? cl.FindChild("SwordHitbox") : null;
        if (hitboxTransform) {
            hitboxBaseScale = BaseScale(hitboxTransform);
            // slash hitboxes line up around the target — a touch wider on the skating thrust, a touch
            // wider again while Amped
            hitboxTransform.localScale = hitboxBaseScale * (skating ? 1.6f : 1.15f) * (amped ? 1.5f : 1f);
        }

        FindLockTarget();
        AimHitbox();

        // hit 1 swings the right blade, hit 2 the left, the finisher both
        rightHand = hit != 1;
        leftHand = hit != 0;
        Transform mdl = GetModelTransform();
        blade = mdl ? mdl.GetComponent<ReiBlade>() : null;
        // The swing length is in real seconds (scaled by attack speed) with 0.45 s of tail.
        if (blade) blade.Swing(rightHand, leftHand, baseDuration / attackSpeedStat + 0.45f);

        base.OnEnter();

        // keep sprinting while skating, or when no target was locked
        if (characterBody) characterBody.isSprinting = skating || (characterBody.isSprinting && !lockTarget);
    }

    private static Vector3 savedScale;
    private static Vector3 BaseScale(Transform t) {
        // A zero vector means nothing has been captured yet. The first scale seen is kept for
        // every later swing, so each swing scales from that value and not from a size left by an
        // earlier swing.
        if (savedScale == Vector3.zero) savedScale = t.localScale;
        return savedScale;
    }

    private void FindLockTarget() {
        var ray = GetAimRay();
        aimDir = ray.direction;
        // For example, amped skating reaches 11 * 1.3 = 14.3 m.
        float range = (airborne ? 5.5f : skating ? 11f : 8f) * (amped ? 1.3f : 1f);
        var search = new BullseyeSearch {
            searchOrigin = characterBody ? characterBody.corePosition : ray.origin,
            searchDirection = ray.direction,
            maxDistanceFilter = range,
            maxAngleFilter = 42f,
            teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
            filterByLoS = true,
            sortMode = BullseyeSearch.SortMode.DistanceAndAngle,
        };
        search.RefreshCandidates();
        search.FilterOutGameObject(gameObject);
        // Only the first result is taken, which is the best by distance and angle.
        foreach (var h in search.GetResults()) { lockTarget = h; break; }
        if (lockTarget && characterBody) {
            aimDir = (lockTarget.transform.position - characterBody.corePosition).normalized;
            // subtle lock-on: turn the body toward the target as the swing starts
            if (characterDirection) {
                var flat = aimDir; flat.y = 0f;
                // A target almost straight above or below gives no usable flat facing, so the
                // facing is left alone.
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
        }
    }

    private void AimHitbox() {
        if (!hitboxTransform || !characterBody) return;
        // place the hitbox toward the locked target, or along the aim ray
        Vector3 dir = lockTarget ? (lockTarget.transform.position - characterBody.corePosition).normalized : GetAimRay().direction;
        hitboxTransform.position = characterBody.corePosition + dir * (skating ? 2f : 1.6f) * (amped ? 1.3f : 1f);
        hitboxTransform.rotation = Util.QuaternionSafeLookRotation(dir);
    }

    public override void Update() {
        base.Update();
        // the blade trail runs only through the sweep window of the swing
        float speedF = Mathf.Max(attackSpeedStat, 0.5f);
        // At attack speed 1 the trail runs from 0.03 to 0.27 s. Speeds below 0.5 are treated as
        // 0.5, so the window never ends later than 0.54 s.
        bool trailing = stopwatch > 0.03f / speedF && stopwatch < 0.27f / speedF;
        if (blade && trailing != trailOn) {
            if (!trailing) { // streak ended: imprint the glow on the swinging blades
                float bright = (finisher ? 1.9f : 1.6f) * (skating ? 1.1f : 1f) * (amped ? 1.25f : 1f);
                if (rightHand) blade.Imprint(true, bright, amped);
                if (leftHand) blade.Imprint(false, bright, amped || finisher);
            }
            trailOn = trailing;
            blade.SetTrail(rightHand, leftHand, trailing);
        }
    }

    public override void FixedUpdate() {
        // Re-aiming every step keeps the hitbox on a target that moves.
        AimHitbox();

        // gentle slide toward the marked target so hits connect (all sets)
        if (isAuthority && lockTarget && characterMotor && !inHitPause) {
            Vector3 to = lockTarget.transform.position - transform.position;
            // Ground lunges stay horizontal; only airborne ones pull vertically.
            if (!airborne) to.y = 0f;
            float dist = to.magnitude;
            Vector3 vel = characterMotor.velocity;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            if (airborne) {
                const float cap = 13f;
                // Excess air speed is eased 15% toward the 13 cap each fixed step rather than cut
                // at once.
                if (flat.magnitude > cap) flat = Vector3.Lerp(flat, flat.normalized * cap, 0.15f);
                // early lunge only
                if (stopwatch < 0.17f && dist > 2.3f) {
                    // This is the speed that closes the gap down to 1.9 m in 0.12 s. At 4 m it is
                    // 17.5, clamped to 11 in the air.
                    Vector3 lunge = Vector3.ClampMagnitude(to.normalized * ((dist - 1.9f) / 0.12f), 11f);
                    Vector3 flatL = new Vector3(lunge.x, 0f, lunge.z);
                    flat = Vector3.Lerp(flat, flatL, 0.3f);
                    // resist dropping while pulled along
                    if (lunge.y > vel.y) vel.y = Mathf.Min(lunge.y, Mathf.Max(vel.y, 3f));
                }
                characterMotor.velocity = new Vector3(flat.x, vel.y, flat.z);
            } else if (stopwatch < 0.17f && dist > 2.3f) {
                // ground lunge — a skating strike gets the bigger cap
                float cap = skating ? 27f : 20f;
                // At 5 m the lunge is 25.8; standing caps it to 20, while skating keeps 25.8.
                float lunge = Mathf.Min((dist - 1.9f) / 0.12f, cap);
                float cur = flat.magnitude;
                // far targets: never brake below the lunge speed;
                // near targets: carried speed is capped at 1.5x the lunge speed.
                float flatCap = dist > 4f ? Mathf.Max(cur, lunge) : Mathf.Max(Mathf.Min(cur, lunge * 1.5f), lunge);
                Vector3 want = new Vector3(to.x, 0f, to.z).normalized;
                // Below 1 m/s the current heading is unreliable, so the target direction is used
                // instead.
                Vector3 hDir = cur > 1f ? flat / cur : want;
                Vector3 newDir = Vector3.Slerp(hDir, want, 0.65f).normalized; // 65 % lock-on bend
                Vector3 nv = newDir * flatCap;
                characterMotor.velocity = new Vector3(nv.x, vel.y, nv.z);
            }
            // keep the character squared on the target early in the attack
            if (stopwatch < 0.17f && characterDirection) {
                var face = to; face.y = 0f;
                if (face.sqrMagnitude > 0.01f) characterDirection.forward = face.normalized;
            }
            lungeTime += Time.fixedDeltaTime;
        }
        base.FixedUpdate();
    }

    protected override void PlayAttackAnimation() {
        string hit = swingIndex == 0 ? "A" : swingIndex == 1 ? "B" : "C";
        // Clip time stretches with Weight and shrinks with attack speed, e.g. 1.3 * 1.2 = 1.56 s
        // at speed 1.
        PlayCrossfade("FullBody, Override", "Rei_Attack_" + SetName[set] + "_" + hit,
            playbackRateParam /* Slash.playbackRate */, clipLength * Weight / attackSpeedStat, 0.04f);
    }

    // slash arc centred just ahead along the aim, its yaw following the blade's sweep
    // (a fixed yaw per hit when there is none); size scales with finisher, skating and amp.
    private void SpawnArc() {
        if (!characterBody) return;
        Vector3 up = aimDir.normalized;
        Vector3 right = Vector3.Cross(Vector3.up, up);
        // The cross product collapses when aiming straight up or down, so the body's right is used
        // then.
        if (right.sqrMagnitude < 0.01f) right = transform.right; right.Normalize();

        Vector3 sweep = blade ? blade.Sweep(rightHand) : Vector3.zero;
        // Only the part of the sweep across the aim counts toward yaw.
        sweep -= Vector3.Project(sweep, up);
        float yaw; bool leftBlade;
        if (sweep.sqrMagnitude > 0.5f) {
            yaw = Vector3.SignedAngle(right, sweep, up);
            leftBlade = true;
            // Past 90 degrees the arc is folded to the other side and drawn as the other blade,
            // e.g. 120 becomes -60.
            if (Mathf.Abs(yaw) > 90f) { yaw -= 180f * Mathf.Sign(yaw); leftBlade = false; }
            yaw = Mathf.Clamp(yaw, -70f, 70f);
        } else { // no sweep: fixed yaw per hit
            yaw = swingIndex == 0 ? -25f : 25f;
            leftBlade = swingIndex == 1;
        }
        // the finisher throws a beefier arc with a crossing companion; skating fans a bit wider
        float size = (finisher ? 1.3f : 1f) * (skating ? 1.15f : 1f) * (amped ? 1.3f : 1f);
        Vector3 pos = characterBody.corePosition + up * 0.2f;
        ReiSlashArc.Spawn(pos, up, yaw, leftBlade, size, amped, false, false);
        if (finisher)
            ReiSlashArc.Spawn(pos, up, -yaw + (yaw >= 0f ? -20f : 20f), !leftBlade, size * 0.95f, amped, false, false);
    }

    protected override void PlaySwingEffect() {
        if (finisher) {
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            // heavy swing cue under the finisher
            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
            // voice exertion, under the slash
            ReiVoice.Play(gameObject, "Play_Rei_VO_AttackHeavy", 0.8f, 0.5f);
        } else ReiVoice.Play(gameObject, "Play_Rei_VO_Attack", 0.35f, 0.8f);
        // cloth swishes with the swing
        Util.PlaySound("Play_Rei_Cape", gameObject);
    }

    protected override void OnHitEnemyAuthority() {
        // only the first landed hit of the swing triggers the one-time juice
        bool firstHit = !landedHit;
        // The flag is set before the base call so that any later hit in the same swing skips the
        // one-time effects.
        landedHit = true;
        base.OnHitEnemyAuthority();
        if (!firstHit) return;

        // the first landed slash shakes the camera; the finisher hits harder
        Vector3 epi = transform.position;
        var wave = new Wave { amplitude = finisher ? 1.6f : 0.75f, frequency = 34f, cycleOffset = 0f };
        ShakeEmitter.CreateSimpleShakeEmitter(epi, wave, finisher ? 0.3f : 0.2f, 18f, true);
        if (ReiAssets.swordImpactSound)
            EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, transform.position, true);
        if (characterMotor && characterMotor.isGrounded && finisher)
            SmallHop(characterMotor, 5f);
        if (skate) skate.OnSlashHit(finisher ? 0.2f : 0.1f); // each landed strike feeds the skate
    }

    // impact effect on every victim, oriented along the blade's sweep (aim direction as fallback)
    protected override void OnHitResultsAuthority(System.Collections.Generic.List<HurtBox> hits) {
        // When the sweep is shorter than about 0.32, the aim direction is used for rotation
        // instead.
        Vector3 dir = blade ? blade.Sweep(rightHand) : aimDir;
        foreach (var hb in hits) {
            if (hb && hb.healthComponent && ReiAssets.zipImpactEffect)
                EffectManager.SpawnEffect(ReiAssets.zipImpactEffect,
                    new EffectData {
                        origin = hb.transform.position,
                        rotation = Util.QuaternionSafeLookRotation(dir.sqrMagnitude > 0.1f ? dir : aimDir),
                        scale = finisher ? 2.5f : 1.4f
                    }, true);
        }
    }

    public override void OnExit() {
        // finish any trail still running
        if (blade && trailOn) {
            // This matches the brightness formula in Update, so a trail cut short by exit imprints
            // the same glow.
            float bright = (finisher ? 1.9f : 1.6f) * (skating ? 1.1f : 1f) * (amped ? 1.25f : 1f);
            if (rightHand) blade.Imprint(true, bright, amped);
            if (leftHand) blade.Imprint(false, bright, amped || finisher);
            blade.SetTrail(rightHand, leftHand, false);
        }
        if (hitboxTransform) hitboxTransform.localScale = hitboxBaseScale;
        // mid-combo (next hit is already queued) the next hit owns the blend, so the clip isn't crossfaded away
        bool chained = outer && outer.nextState is ReiCombo;
        bool moveInput = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
        // otherwise clear the attack pose when moving or airborne
        if (!chained && (moveInput || airborne)) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);
        base.OnExit();
    }
}
}
