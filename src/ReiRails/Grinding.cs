using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ReiRails
{
    // While on a rail you're carried along it. Every frame the rail works out where your feet need to be,
    // sets your velocity to get them there, adjusts your speed for slopes and pushes, hops you to a
    // neighbouring rail at an open end, and lets go when something launches you.
    public static class Grinding
    {
        // how far above the rail's curve the feet are held
        public const float FootOffset = 0.1f;

        static bool hooked;

        class Grind
        {
            public GrindRail rail;
            public float s;
            public float speed;
            public float dir = 1f;          // which way along the rail you're being carried
            public float boostCd;
            public Vector3 lastVel;
            public float cooldown;
            public GrindRail last;
            public CharacterMotor motor;
            public bool on;
            public float blend;     // 0->1 as you come onto the rail, so you ease onto it instead of snapping
        }

        static readonly Dictionary<CharacterMotor, Grind> state = new Dictionary<CharacterMotor, Grind>();

        public static bool IsGrinding(CharacterBody b)
        {
            return b && b.characterMotor && state.TryGetValue(b.characterMotor, out var g) && g.rail;
        }

        public static bool IsGrinding(CharacterMotor m)
        {
            return m && state.TryGetValue(m, out var g) && g.rail;
        }

        // the direction being ridden, how fast, and how far the rail bends ahead (-1..1)
        public static bool TryGetGrind(CharacterMotor m, out Vector3 dir, out float speed, out float lean)
        {
            dir = Vector3.forward; speed = 0; lean = 0;
            if (!m || !state.TryGetValue(m, out Grind g) || !g.rail) return false;
            var rail = g.rail;
            rail.Point(g.s, out Vector3 tang);
            rail.Point(g.s + g.dir * 3f, out Vector3 ahead);
            dir = tang * g.dir;
            speed = g.speed;
            Vector3 a = tang * g.dir, b = ahead * g.dir;
            a.y = 0; b.y = 0;
            if (a.sqrMagnitude > 1e-4f && b.sqrMagnitude > 1e-4f)
                lean = Mathf.Clamp(Vector3.SignedAngle(a, b, Vector3.up) / 25f, -1f, 1f);
            return true;
        }

        // raised when a ride starts or ends, and when a push boosts you along the rail
        public static event Action<CharacterMotor, bool> onGrindChanged;
        public static event Action<CharacterMotor> onGrindBoost;
        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.CharacterMotor.PreMove += (orig, self, dt) =>
            {
                // Returning true skips the normal PreMove, so the rail's velocity isn't
                // overwritten. After an exception the rider's state is dropped, so the motor moves
                // normally rather than failing every frame.
                try { if (Tick(self, dt)) return; }
                catch (Exception e) { Debug.LogError("[Rei] rail: " + e); state.Remove(self); }
                orig(self, dt);
            };
            On.RoR2.CharacterMotor.OnDestroy += (orig, self) =>
            {
                state.Remove(self);
                orig(self);
            };
        }

        static bool Eligible(CharacterMotor m)
        {
            var b = m.body;
            if (!b || !b.healthComponent || !b.healthComponent.alive) return false;
            if (b.isPlayerControlled) return true;
            // a player's body that isn't currently player controlled still counts
            return b.master && b.master.playerCharacterMasterController;
        }

        // Returns true when it has set the velocity itself and the normal pre-move should be skipped.
        static bool Tick(CharacterMotor m, float dt)
        {
            // Only the side with authority over this motor drives the ride.
            if (!m.hasEffectiveAuthority) return false;

            // no rails at all: nothing to ride, forget every rider
            if (GrindRail.All.Count == 0)
            {
                // This also drops state for motors that were riding rails since destroyed, and
                // announces the end of each ride still on.
                foreach (var kv in state) if (kv.Value.on) onGrindChanged?.Invoke(kv.Key, false);
                if (state.Count > 0) state.Clear();
                return false;
            }

            if (!state.TryGetValue(m, out Grind g))
            {
                if (!Eligible(m)) return false;
                g = new Grind();
                state[m] = g;
            }
            if (g.cooldown > 0) g.cooldown -= dt;
            // A destroyed rail compares false, so the end of the ride is still announced.
            if (g.on && !g.rail)      // the rail went away under you
            { g.on = false; onGrindChanged?.Invoke(m, false); }
            CharacterBody b = m.body;
            var feet = b.footPosition;

            if (!g.rail)
            {
                // only grab a rail while airborne, and not right after letting go of one
                if (g.cooldown > 0 || m.isGrounded || m.isFlying || dt <= 0) return false;

                GrindRail best = null;
                // err on the generous side: a fast fall covers a lot of ground in one frame
                float bestD = 1.6f + m.velocity.magnitude * dt;
                float bestS = 0;
                foreach (var r in GrindRail.All)
                {
                    if (!r) continue;
                    float d = r.Closest(feet, out float rs, out _);
                    if (d < bestD) { bestD = d; best = r; bestS = rs; }
                }
                if (!best) return false;

                Attach(m, g, best, bestS);
            }

            GrindRail rail = g.rail;
            rail.Point(g.s, out Vector3 tangent);
            if (g.boostCd > 0) g.boostCd -= dt;

            // flying, or something launched you upward (a jump, a dash): let go
            if (m.isFlying || m.velocity.y > Mathf.Max(g.lastVel.y, 0) + 6f)
            {
                // carry the rail speed into the launch
                if (!m.isFlying)
                {
                    Vector3 flat = tangent * g.dir * g.speed;
                    Vector3 v = m.velocity;
                    // Rises at least 4 faster than the rail's own vertical, and half of any
                    // sideways change from outside is kept on top.
                    m.velocity = new Vector3(flat.x, Mathf.Max(v.y, flat.y + 4f), flat.z)
                        + new Vector3(v.x - g.lastVel.x, 0, v.z - g.lastVel.z) * .5f;
                }
                Detach(g, .35f);
                return false;
            }

            // anything else that moves you sideways while you're on the rail
            Vector3 other = m.velocity - g.lastVel + m.rootMotion / Mathf.Max(dt, .001f);
            other.y = 0;
            if (other.sqrMagnitude > 12f * 12f || m.rootMotion.sqrMagnitude > .04f)
            {
                // one hit shouldn't stack several boosts, so a new push only counts once per cooldown
                if (g.boostCd <= 0)
                {
                    float ahead = Vector3.Dot(other, tangent * g.dir);
                    if (ahead < -10f)
                    {
                        // a hard push against the way you're going turns you around on the rail
                        g.dir = -g.dir;
                        // The new speed is 60% of the opposing push, floored at minSpeed. ahead =
                        // -30 gives 18.
                        g.speed = Mathf.Max(rail.minSpeed, -ahead * .6f);
                    }
                    else
                    {
                        // otherwise it adds a bounded amount of speed
                        g.speed += Mathf.Clamp(
                            Mathf.Abs(ahead) * .45f
                            + other.magnitude * .1f,
                            5f, 22f);
                    }
                    g.boostCd = .35f;
                    onGrindBoost?.Invoke(m);
                }
                // discard the push itself; the velocity along the rail is rebuilt below
                m.rootMotion = Vector3.zero;
            }

            // slopes steal speed going up and give it back going down
            float grade = tangent.y * g.dir;
            // With slopeGravity 1, a 45° climb (tangent.y about 0.707) costs about 12.7 speed per
            // second.
            g.speed -= 18f * rail.slopeGravity * grade * dt;

            // your own move speed raises the cruise
            float target = Mathf.Max(rail.cruise, b.moveSpeed * 1.3f);
            // Speed rises toward cruise at 8 per second but decays from above at only 2, so boosts
            // linger.
            if (g.speed < target) g.speed = Mathf.MoveTowards(g.speed, target, 8 * dt);
            else g.speed = Mathf.MoveTowards(g.speed, target, 2 * dt);
            // hard floor and ceiling
            g.speed = Mathf.Clamp(g.speed, rail.minSpeed, 90f);

            g.s += g.dir * g.speed * dt;

            // ran off an open end: hop to a neighbouring rail that's near the end, keep your speed, and carry on
            // the way you were going; if there's nothing to reach, come off along the line's own tangent
            if (!rail.loop && (g.s < 0 || g.s > rail.Length))
            {
                // Point clamps s, so atEnd is the actual end of the rail.
                Vector3 atEnd = rail.Point(g.s, out Vector3 endTang);

                GrindRail next = null;
                float nextS = 0;
                float nextBest = 3.5f;
                foreach (var r in GrindRail.All)
                {
                    if (!r || r == rail) continue;
                    float d = r.Closest(atEnd, out float rs, out _);
                    if (d < nextBest) { nextBest = d; next = r; nextS = rs; }
                }

                if (next)
                {
                    // Attach overwrites speed and dir, so both are saved first.
                    float carry = g.speed;
                    Vector3 headedAt = endTang * g.dir;
                    Attach(m, g, next, nextS);
                    // pick the travel direction from the line itself, not from where your velocity happens to
                    // point: the line often doubles back over itself, so a velocity test flips you the wrong
                    // way on a U.
                    next.Point(nextS, out Vector3 nextT);
                    g.dir = Vector3.Dot(nextT, headedAt) >= 0 ? 1f : -1f;
                    g.speed = carry;
                }
                else
                {
                    m.velocity = endTang * g.dir * g.speed + Vector3.up * 8f;
                    Detach(g, .5f);
                    return false;
                }

                rail = g.rail;
            }

            // the velocity that puts your feet on the curve this frame
            Vector3 feetTarget = rail.Point(g.s, out tangent) + Vector3.up * FootOffset;

            // Displacement divided by dt moves the feet onto the curve in one step. The dt floor
            // avoids dividing by zero.
            float inv = 1f / Mathf.Max(dt, .001f);
            Vector3 vel = (feetTarget - feet) * inv;

            if (g.blend < 1f)
            {
                g.blend = Mathf.Min(1f, g.blend + dt / .2f);
                // This smoothstep eases the catch-up fraction from .25 to 1 over 0.2 s from blend
                // 0, or about 0.12 s when AttachTo starts at .4.
                float e = g.blend * g.blend * (3f - 2f * g.blend);
                vel = (Vector3.Lerp(feet + g.lastVel * dt, feetTarget, Mathf.Lerp(.25f, 1f, e)) - feet) * inv;
            }

            // don't let one frame's noise shove you around
            m.velocity = Vector3.ClampMagnitude(vel, 160f);
            g.lastVel = m.velocity;
            // Keeping jumps available is what allows a jump to launch you off.
            m.jumpCount = 0;
            // Without this, the motor would snap the rider back onto ground below the rail.
            if (m.Motor) m.Motor.ForceUnground(FootOffset);
            return true;
        }

        // put a motor onto a rail at a given point, keeping at least the given speed
        public static void AttachTo(CharacterMotor m, GrindRail r, float s, float speed)
        {
            if (!m || !r) return;
            if (!state.TryGetValue(m, out Grind g)) { g = new Grind(); state[m] = g; }
            g.cooldown = 0f;          // a requested ride should not be blocked by the last one's cooldown
            Attach(m, g, r, s);
            g.speed = Mathf.Max(g.speed, speed, r.minSpeed);
            // start partway into the ease so there's a visible rise instead of a snap
            g.blend = .4f;
        }

        static void Attach(CharacterMotor m, Grind g, GrindRail r, float s)
        {
            // which way you get carried is whichever way you were already going, and low speed falls back on
            // which way you're aiming
            bool fresh = !g.rail;
            g.rail = r; g.s = s;
            // A handoff keeps the current blend, so moving between rails doesn't ease in again.
            if (fresh) g.blend = 0f;
            r.Point(s, out Vector3 t);
            Vector3 v = m.velocity;
            float along = Vector3.Dot(v, t);
            // When less than 2 of the speed runs along the rail, aim decides the direction.
            if (Mathf.Abs(along) < 2f && m.body.inputBank) along = Vector3.Dot(m.body.inputBank.aimDirection, t);
            g.dir = along >= 0 ? 1 : -1;
            // Speed along the rail plus a quarter of the total, floored at minSpeed. Dropping
            // straight down at 20 onto a flat rail gives 5, raised to 12.
            g.speed = Mathf.Max(Mathf.Abs(Vector3.Dot(v, t)) + v.magnitude * .25f, r.minSpeed);
            g.lastVel = m.velocity;
            m.jumpCount = 0;
            g.motor = m;
            if (!fresh) return;   // a handoff, not a new ride
            g.on = true;
            onGrindChanged?.Invoke(m, true);
        }

        /// <summary>
        /// The cooldown blocks grabbing any rail in Tick until it runs out.
        /// </summary>
        static void Detach(Grind g, float cooldown) { g.last = g.rail; g.rail = null; g.cooldown = cooldown; if (g.on) { g.on = false; if (g.motor) onGrindChanged?.Invoke(g.motor, false); } }
    }
}
