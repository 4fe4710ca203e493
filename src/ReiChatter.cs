using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    // Server-decided spoken lines, driven from ReiLines.ByCue: the server picks the line index and
    // sends it to clients through ReiNet.
    public class ReiChatter : MonoBehaviour
    {
        public ReiChatter()
        {
        }

        private CharacterBody body;

        public enum Anim : byte { None, Interact, StaggerFront, StaggerBack }

        /// <summary>
        /// Cues absent from this table are ignored by ServerSay. force skips only the shared gap;
        /// the per-cue cooldown and the chance roll still apply.
        /// </summary>
        private static readonly Dictionary<ReiCue, Rule> Rules = new Dictionary<ReiCue, Rule>
        {
            //                             chance cooldown force   note
            { ReiCue.Spawn,       new Rule(1.00f,  0f,  true)  }, // his one definite line
            { ReiCue.Stage,       new Rule(0.55f,  0f,  true)  },
            { ReiCue.StageFirst,  new Rule(1.00f,  0f,  true)  },
            { ReiCue.Final,       new Rule(1.00f,  0f,  true)  },
            { ReiCue.Loop,        new Rule(0.70f,  0f,  true)  },
            { ReiCue.BigHit,      new Rule(0.45f,  0f,  false) },
            { ReiCue.MultiKill,   new Rule(0.60f, 20f,  false) }, // sampled: a line every time reads as automation
            { ReiCue.BigKill,     new Rule(0.85f,  0f,  true)  },
            { ReiCue.EliteKill,   new Rule(0.60f,  0f,  false) },
            { ReiCue.BossSpawn,   new Rule(0.15f, 45f,  false) },
            { ReiCue.BossHalf,    new Rule(0.50f, 25f,  false) },
            { ReiCue.BossKill,    new Rule(0.70f, 20f,  false) },
            { ReiCue.LowHealth,   new Rule(0.80f,  0f,  true)  },
            { ReiCue.Recovered,   new Rule(0.45f, 20f,  false) },
            { ReiCue.LunarItem,   new Rule(0.35f, 90f,  false) },
            { ReiCue.Heal,        new Rule(0.50f, 30f,  false) },
            { ReiCue.Revive,      new Rule(0.65f, 60f,  false) },
            { ReiCue.Idle,        new Rule(0.50f, 60f,  false) },
            { ReiCue.Death,       new Rule(1.00f,  0f,  true)  },
            { ReiCue.TeleStart,   new Rule(0.75f,  0f,  true)  },
            { ReiCue.TeleDone,    new Rule(0.75f, 150f, false) },
            { ReiCue.GoodItem,    new Rule(0.12f, 60f,  false) },
            { ReiCue.ShrineFail,  new Rule(0.35f, 30f,  false) },
            { ReiCue.Parry,       new Rule(0.50f, 40f,  false) },
            { ReiCue.Finisher,    new Rule(0.60f, 35f,  false) },
            { ReiCue.Chest,       new Rule(0.55f, 25f,  false) },
            { ReiCue.Whiff,       new Rule(0.80f, 20f,  false) },
            { ReiCue.RushStart,   new Rule(1.00f,  0f,  true)  },
            { ReiCue.RushLow,     new Rule(1.00f,  0f,  true)  },
            { ReiCue.RushFail,    new Rule(1.00f,  0f,  true)  },
            { ReiCue.RushFinale,  new Rule(1.00f,  0f,  true)  },
            { ReiCue.Fast,        new Rule(0.50f, 60f,  false) },
        };

        // Minimum gap between any two of his lines, scaled by the voice frequency setting.
        // Forced cues skip this gap but still never talk over a line in progress.
        private const float Gap = 11f;
        public float speakingUntil;   // client view; suppress our own FX while talking
        private float speakingUntilServer;
        private float cancelRise;   // seconds left to cut the 2s spawn rise short once he really moves
        private bool rose;          // set once the spawn rise has played or been skipped
        private Vector3 estVel, lastPos;              // smoothed velocity estimate from position deltas

        // Emote sound events, indexed by Emote.
        private static readonly string[] EmoteEv =
        {
            "Play_Rei_VO_Laugh",
            "Play_Rei_VO_Happy",
            "Play_Rei_VO_Positive",
            "Play_Rei_VO_Frustrated",
            "Play_Rei_VO_Relief",
        };
        /// <summary>
        /// Cue byte marking an emote message; idx then carries the Emote value.
        /// </summary>
        private const byte EmoteCue = 0xFE;

        // Where each cue's emote comes from when no spoken line is free.
        private static readonly Dictionary<ReiCue, Emote> Fallback = new Dictionary<ReiCue, Emote>
        {
            { ReiCue.Parry, Emote.Laugh }, { ReiCue.Finisher, Emote.Laugh }, { ReiCue.BigKill, Emote.Laugh }, { ReiCue.Recovered, Emote.Laugh },
            { ReiCue.BossSpawn, Emote.Happy }, { ReiCue.Chest, Emote.Happy },
            { ReiCue.GoodItem, Emote.Positive },
            { ReiCue.LowHealth, Emote.Frustrated }, { ReiCue.ShrineFail, Emote.Frustrated }, { ReiCue.Whiff, Emote.Frustrated },
            { ReiCue.Idle, Emote.Relief }, { ReiCue.EliteKill, Emote.Relief },
        };

        private float nextEmote;

        private readonly List<float> recentKills = new List<float>();
        private Animator anim;
        /// <summary>
        /// -1 means not yet looked up. Calls that need the layer bail out while it stays negative.
        /// </summary>
        private int overrideLayer = -1;   // resolved once
        private float nextAny;
        private float idleTime, age;
        private bool recoverArmed;  // set when LowHealth fires; Recovered fires once back above 75%
        /// <summary>
        /// Counts down on the server only; the arrival line waits until it reaches 0.
        /// </summary>
        private float stageTimer = 2.5f;   // ARRIVAL lines belong after the stage fades in, not over the results screen
        private bool stageDone;
        private readonly Dictionary<ReiCue, float> nextCue = new Dictionary<ReiCue, float>();
        private readonly Dictionary<ReiCue, int> lastLine = new Dictionary<ReiCue, int>();
        private static readonly HashSet<string> FinalScenes = new HashSet<string>
            { "moon", "moon2", "voidraid", "meridian", "limbo" };
        private bool lowArmed = true;   // the LowHealth hold: re-arms only after coming back above 60%
        private float nextStagger;   // the staggers share the override layer with his other clips

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void SkipRise()
        {
            rose = true;
        }

        public void HoldArrivalLine()
        {
            if (!stageDone)
            {
                // Parks the timer so no arrival line fires until ReleaseArrivalLine. It has no
                // effect once the arrival has been handled.
                stageTimer = 999f;
            }
        }

        public void ReleaseArrivalLine()
        {
            if (!stageDone)
            {
                // Zero fires the arrival on the next server tick.
                stageTimer = 0f;
            }
        }

        // Plays the interact or stagger clip on the override layer when it is free.
        private void PlayAnim(Anim a)
        {
            if (!GetAnim())
            {
                return;
            }
            CharacterMotor m = body ? body.characterMotor : null;
            bool grounded = m && m.isGrounded;
            switch (a)
            {
                case Anim.Interact:
                    // The reach plays only when he is nearly still and the layer is idle, so it
                    // doesn't cut into movement or another clip.
                    if (OverrideFree() && FlatSpeed() < 3f)
                    {
                        Play("Rei_IdleReady_MT_Activate", 0.75f, 0.08f);
                    }
                    break;
                case Anim.StaggerFront:
                case Anim.StaggerBack:
                    if (!OverrideFree())
                    {
                        break;
                    }
                    if (!grounded)
                    {
                        Play(a == Anim.StaggerFront ? "Rei_HitReact_Air_F" : "Rei_HitReact_Air_B", 0.7f, 0.05f);
                    }
                    else if (FlatSpeed() < 4f)
                    {
                        Play(a == Anim.StaggerFront ? "Rei_Offbalance_In" : "Rei_HitReact_Grounded_B", 0.8f, 0.05f);
                    }
                    break;
            }
        }

        private Animator GetAnim()
        {
            if (!anim && body && body.modelLocator && body.modelLocator.modelTransform)
            {
                anim = body.modelLocator.modelTransform.GetComponent<Animator>();
            }
            if (anim && overrideLayer < 0)
            {
                overrideLayer = anim.GetLayerIndex("FullBody, Override");
            }
            return anim;
        }

        /// <summary>
        /// A state is playable only when the override layer resolved and contains it, so a missing
        /// clip is silently skipped.
        /// </summary>
        private bool Has(string state) { return GetAnim() && overrideLayer >= 0 && anim.HasState(overrideLayer, Animator.StringToHash(state)); }

        private void Play(string state, float duration, float fade)
        {
            if (Has(state))
            {
                EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override", state, "Slash.playbackRate", duration, fade);
            }
        }

        // The override layer is free when it sits in BufferEmpty and is not transitioning.
        private bool OverrideFree()
        {
            Animator a = GetAnim();
            if (a && overrideLayer >= 0)
            {
                if (a.GetCurrentAnimatorStateInfo(overrideLayer).IsName("BufferEmpty"))
                {
                    return !a.IsInTransition(overrideLayer);
                }
            }
            return false;
        }

        private float FlatSpeed() { Vector3 v = estVel; v.y = 0f; return v.magnitude; }

        // -------- public entry points (server wherever possible) --------

        // The server speaks directly; an authoritative client asks the server to.
        public static void Say(GameObject go, ReiCue cue)
        {
            ReiChatter c = go ? go.GetComponent<ReiChatter>() : null;
            if (!c || !c.body)
            {
                return;
            }
            if (NetworkServer.active)
            {
                c.ServerSay(cue);
            }
            else if (c.body.hasEffectiveAuthority)
            {
                // A client without authority over the body does nothing, so each request comes
                // from one place.
                ReiNet.SendCueRequest(c.body, cue);
            }
        }

        public bool ServerSay(ReiCue cue)
        {
            if (!NetworkServer.active || !body)
            {
                return false;
            }
            Rule r;
            if (!Rules.TryGetValue(cue, out r))
            {
                return false;
            }
            ReiLines.Line[] list = ReiLines.ByCue[(int)cue];
            if (list.Length == 0)
            {
                return false;
            }
            float now = Time.time;
            // The floor keeps Gap / freq and cooldown / freq finite: at 0.05, Gap becomes 220 s. A
            // setting of exactly 0 is checked separately below.
            float freq = Mathf.Max(0.05f, ReiConfig.VoiceFrequency.Value);
            // Death skips both the alive check and the talking-over check, so it can cut into a
            // line already playing.
            bool dead = cue == ReiCue.Death;   // the one event that happens while he is down
            if (!dead)
            {
                if (!body.healthComponent || !body.healthComponent.alive)
                {
                    return false;
                }
            }
            if (!dead && now < speakingUntilServer)
            {
                return false; // never talk over himself
            }
            float t;
            int last, idx;
            // Every refusal here, a zero frequency included, hands off to the cue's fallback emote
            // if it has one, rolled at 65%.
            if (ReiConfig.VoiceFrequency.Value <= 0f
                || (!r.force && now < nextAny)
                || (nextCue.TryGetValue(cue, out t) && now < t)
                || UnityEngine.Random.value > Mathf.Clamp01(r.chance * freq))
            {
                Emote silent;
                if (Fallback.TryGetValue(cue, out silent))
                {
                    ServerEmote(silent, 0.65f);
                }
                return false;
            }
            // -1 when this cue has never spoken, so any first pick is accepted.
            last = lastLine.TryGetValue(cue, out last) ? last : -1;
            idx = UnityEngine.Random.Range(0, list.Length);
            if (list.Length > 1 && idx == last)
            {
                // Re-rolls so the same line never plays twice in a row: the offset is 1 to
                // Length-1, so it can't land back on idx. With 4 lines and last = 2, idx 2 becomes
                // 3, 0 or 1.
                idx = (idx + 1 + UnityEngine.Random.Range(0, list.Length - 1)) % list.Length;
            }
            lastLine[cue] = idx;
            float dur = Duration(list[idx].text);
            speakingUntilServer = now + dur;
            // A 40-character line lasts 0.6 + 2.4 = 3.0 s. At frequency 1 the next unforced line
            // may start 3.0 + 11 = 14 s later; at 0.5 the gap doubles to 22 s.
            nextAny = now + dur + Gap / freq;
            // A zero cooldown sets this to now, so it never blocks the next call of the same cue.
            nextCue[cue] = now + r.cooldown / freq;
            ReiNet.SendCue(body, cue, idx, Anim.None);
            return true;
        }

        // Short emote sound between lines; yields while he is speaking or still on emote cooldown.
        public void ServerEmote(Emote e, float chance, float gap = 3f)
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            float now = Time.time;
            if (now < speakingUntilServer || now < nextEmote || UnityEngine.Random.value > chance)
            {
                return;
            }
            nextEmote = now + gap;
            // The Emote value rides in idx; OnCue maps it to EmoteEv.
            ReiNet.SendCue(body, (ReiCue)EmoteCue, (byte)e, Anim.None);
        }

        private void ServerKill(DamageReport r)
        {
            // Boss kills are voiced through the boss group defeat event instead.
            if (r.victimIsBoss || !r.victimBody)
            {
                return;
            }
            float now = Time.time;
            // Kills older than 2.5 s drop out of the window, so a streak is kills that each came
            // within 2.5 s of the next.
            recentKills.RemoveAll(k => now - k > 2.5f);
            recentKills.Add(now);
            // Order matters: a champion wins over everything, and the fourth kill of a streak gets
            // MultiKill even when it is elite. Later streak kills laugh at counts 7, 10, 13 and so
            // on.
            int n = recentKills.Count;
            if (r.victimBody.isChampion)
            {
                ServerSay(ReiCue.BigKill);
            }
            else if (n == 4)
            {
                ServerSay(ReiCue.MultiKill);
            }
            else if (n >= 7 && n % 3 == 1) { ServerEmote(Emote.Laugh, 0.8f); }   // long kill streaks get a laugh

            else if (r.victimBody.isElite)
            {
                ServerSay(ReiCue.EliteKill);
            }
            else
            {
                CharacterMotor m = body.characterMotor;   // occasional happy emote for kills made in the air
                if (m && !m.isGrounded) { ServerEmote(Emote.Happy, 0.10f, 6f); }
            }
        }

        public static float Duration(string text)
        {
            // The same formula runs on server and client, so both agree on how long a line blocks.
            // 50 characters give 0.6 + 3.0 = 3.6 s.
            return 0.6f + text.Length * 0.06f;
        }

        // Sends an animation-only message to clients.
        public void ServerAnim(Anim a)
        {
            if (NetworkServer.active && body)
            {
                // 0xFF marks an animation-only message; idx -1 means OnCue never finds a line for
                // it.
                ReiNet.SendCue(body, (ReiCue)0xFF, -1, a);
            }
        }

        public void OnCue(byte cue, int idx, Anim a)
        {
            // Animate first, even for the lineless message - otherwise a muted client loses the staggers outright.
            if (a != Anim.None)
            {
                PlayAnim(a);
            }
            if (cue == EmoteCue)
            {
                if (idx >= 0 && idx < EmoteEv.Length)
                {
                    ReiVoice.Play(gameObject, EmoteEv[idx], 1f, 0.4f);
                }
                return;
            }
            // Cue and index come from the network, so both are range-checked before indexing.
            if (cue >= ReiLines.ByCue.Length || idx < 0)
            {
                return;
            }
            ReiLines.Line[] list = ReiLines.ByCue[cue];
            if (idx >= list.Length)
            {
                return;
            }
            // Set before the mute check, so a client with voice lines off still knows when he is
            // speaking.
            speakingUntil = Time.time + Duration(list[idx].text);
            if (!ReiConfig.VoiceLines.Value)
            {
                return;
            }
            Util.PlaySound(list[idx].ev, gameObject);   // played on the speaker = spatialized
            if (ReiConfig.VoiceSubtitles.Value)
            {
                Chat.AddMessage("<color=#7fe9ff>Rei:</color> <i>" + list[idx].text + "</i>");
            }
        }

        // -------- client-side presentation --------

        // Tracks a smoothed velocity, plays the spawn rise, and runs the server tick on the host.
        private void Update()
        {
            if (!body)
            {
                return;
            }
            // The floor avoids dividing by a zero frame time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 p = transform.position;
            if (age > 0f)
            {
                // Exponential smoothing with a 0.1 s time constant. At 60 fps, dt is about 0.0167
                // and the blend factor is about 0.154. The first frame is skipped because lastPos
                // is not set yet.
                estVel = Vector3.Lerp(estVel, (p - lastPos) / dt, 1f - Mathf.Exp(-dt * 10f));
            }
            lastPos = p;
            age += Time.deltaTime;

            ClientRise();
            if (NetworkServer.active)
            {
                ServerTick(Time.deltaTime);
            }
        }

        // The rise plays on every client once he is grounded, visible and out of any vehicle,
        // so it never plays in flight or while invisible. Gives up after 15 seconds.
        private void ClientRise()
        {
            if (rose)
            {
                return;
            }
            if (age > 15f)
            {
                rose = true;
                return;
            }
            CharacterMotor m = body.characterMotor;
            CharacterModel model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // A short settle after spawn keeps the ground check from reading the first frames.
            if (body.currentVehicle || !m || !m.isGrounded || (model && model.invisibilityCount > 0) || age < 0.3f)
            {
                return;
            }
            // Marked before the motion checks below, so the rise is tried at most once. If he is
            // moving or the layer is busy, it is skipped for good.
            rose = true;
            if (FlatSpeed() > 2f || !OverrideFree() || !Has("Rei_SpawnRise"))
            {
                return; // already moving or busy: skip the rise
            }
            Play("Rei_SpawnRise", 2f, 0.1f);
            Util.PlaySound("Play_Rei_Cape", gameObject);         // cape sound as he rises
            // The window outlasts the 2 s clip and its fade, so late movement can still cut it.
            cancelRise = 3f;
        }

        // If he moves DURING the 2s rise, cut the rest of it short.
        private void LateUpdate()
        {
            if (cancelRise <= 0f)
            {
                return;
            }
            cancelRise -= Time.deltaTime;
            Animator a = GetAnim();
            if (a && overrideLayer >= 0 && a.GetCurrentAnimatorStateInfo(overrideLayer).IsName("Rei_SpawnRise"))
            {
                // Slightly above the 2 m/s start threshold, so drift that let the rise begin
                // doesn't end it at once.
                if (FlatSpeed() > 2.5f)
                {
                    a.CrossFadeInFixedTime("BufferEmpty", 0.2f, overrideLayer);   // transition length in seconds
                    cancelRise = 0f;
                }
            }
        }

        private void ServerTick(float dt)
        {
            HealthComponent h = body.healthComponent;
            if (!h || !h.alive)
            {
                return;
            }
            // Stage arrival: fires a few seconds in, so new-scene lines don't talk over the results board.
            if (!stageDone)
            {
                stageTimer -= dt;
                if (stageTimer <= 0f)
                {
                    stageDone = true;
                    CharacterMaster m = body.master;
                    float diedAt;
                    // The death time is stored per master because the body is replaced. It counts
                    // only within 25 s and is consumed on use.
                    if (m && lastDeath.TryGetValue(m, out diedAt) && Time.time - diedAt < 25f)
                    {
                        lastDeath.Remove(m);   // arriving shortly after a death
                        ServerSay(ReiCue.Revive);
                    }
                    else
                    {
                        string bn = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.baseSceneName : "";
                        Run run = Run.instance;
                        if (FinalScenes.Contains(bn))
                        {
                            ServerSay(ReiCue.Final);
                        }
                        else if (run && run.stageClearCount == 0)
                        {
                            ServerSay(ReiCue.StageFirst);
                        }
                        else if (run && run.loopClearCount > 0 && UnityEngine.Random.value < 0.4f)
                        {
                            ServerSay(ReiCue.Loop);
                        }
                        else
                        {
                            ServerSay(ReiCue.Stage);
                        }
                    }
                }
            }
            // Low-health hold: only talks when crossing down through a real threshold.
            float hp = h.combinedHealthFraction;
            // Hysteresis: LowHealth fires below 25% and re-arms above 60%. The Recovered line
            // waits for 75%, so hovering near one threshold can't repeat a line.
            if (!lowArmed && hp > 0.60f)
            {
                lowArmed = true;
            }
            if (recoverArmed && hp > 0.75f)
            {
                recoverArmed = false;
                ServerSay(ReiCue.Recovered);
            }
            // Idle: standing still, out of danger and out of combat for a while.
            bool still = estVel.sqrMagnitude < 0.3f && body.outOfDanger && body.outOfCombat;
            idleTime = still ? idleTime + dt : 0f;
            if (idleTime > 22f)
            {
                // The negative start means the next idle line needs 62 s of continued stillness.
                // Any movement resets the count to 0.
                idleTime = -40f; // re-arm: don't spam it every few seconds of standing
                ServerSay(ReiCue.Idle);
            }
        }

        // When each master last died, for the revive line on the next stage arrival.
        private static readonly Dictionary<CharacterMaster, float> lastDeath = new Dictionary<CharacterMaster, float>();

        private void ServerDamaged(DamageReport r)
        {
            HealthComponent h = body ? body.healthComponent : null;
            if (!h)
            {
                return;
            }
            // The floor keeps the fraction finite if full health reads as zero.
            float max = Mathf.Max(1f, h.fullCombinedHealth);
            float frac = r.damageDealt / max;
            // Big hits (>=15% of max) stagger him toward the attacker's side, relative to his own facing,
            // at most once every 3 seconds.
            if (h.alive && frac >= 0.15f && Time.time >= nextStagger)
            {
                nextStagger = Time.time + 3f;
                // Falls back to the hit position, then to his own position, when there is no
                // attacker body.
                Vector3 src = r.attackerBody ? r.attackerBody.corePosition : (r.damageInfo != null ? r.damageInfo.position : transform.position);
                Vector3 fwd = body.characterDirection ? body.characterDirection.forward : transform.forward;
                Vector3 o = src - body.corePosition;
                o.y = 0f;
                // A non-negative dot product puts the source in his front half, giving the front
                // stagger.
                ServerAnim((Vector3.Dot(o, fwd) >= 0f) ? Anim.StaggerFront : Anim.StaggerBack);
            }
            if (!h.alive)
            {
                return;
            }
            if (frac >= 0.25f)
            {
                ServerSay(ReiCue.BigHit);
            }
            if (lowArmed && h.combinedHealthFraction < 0.25f)
            {
                lowArmed = false;
                recoverArmed = true;
                ServerSay(ReiCue.LowHealth);
            }
        }

        private static bool hooked;   // the static hooks below install once

        /// <summary>
        /// The events are static, so installing twice would run every handler twice per event.
        /// </summary>
        public static void Hook()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;

            GlobalEventManager.onServerDamageDealt += (DamageReport r) =>
            {
                if (r == null)
                {
                    return;
                }
                if (r.victimBody)   // Rei being hit
                {
                    ReiChatter me = r.victimBody.GetComponent<ReiChatter>();
                    if (me)
                    {
                        me.ServerDamaged(r);
                    }
                }
                // Boss crossing 50%: this hit took it from at or above half to below half.
                if (r.attackerBody && r.victimIsBoss && r.victim)
                {
                    ReiChatter me = r.attackerBody.GetComponent<ReiChatter>();
                    float full = Mathf.Max(1f, r.victim.fullCombinedHealth);
                    float current = r.victim.combinedHealth;
                    // combinedHealth is already after the hit, so adding damageDealt back gives
                    // the health before it. Full 1000, now 480, hit 40: 520/1000 >= 0.5 and
                    // 480/1000 < 0.5, so this hit crossed half. Only the attacking Rei speaks.
                    if (me && r.victim.alive && current / full < 0.5f && (current + r.damageDealt) / full >= 0.5f)
                    {
                        me.ServerSay(ReiCue.BossHalf);
                    }
                }
            };
            GlobalEventManager.onCharacterDeathGlobal += (DamageReport r) =>
            {
                if (!NetworkServer.active || r == null)
                {
                    return;
                }
                if (r.victimBody)   // Rei dying
                {
                    ReiChatter me = r.victimBody.GetComponent<ReiChatter>();
                    if (me)
                    {
                        if (r.victimMaster)
                        {
                            // Stored before speaking, for the revive line on the next stage
                            // arrival.
                            lastDeath[r.victimMaster] = Time.time;
                        }
                        me.ServerSay(ReiCue.Death);
                    }
                }
                if (r.attackerBody && r.victimBody)   // reacting to what HE just killed
                {
                    ReiChatter me = r.attackerBody.GetComponent<ReiChatter>();
                    if (me)
                    {
                        me.ServerKill(r);
                    }
                }
            };

            // Item pickups -> reaction. Count > 0 only.
            Inventory.onServerItemGiven += (Inventory inv, ItemIndex item, int count) =>
            {
                if (!NetworkServer.active || !inv || count <= 0)
                {
                    return;
                }
                CharacterMaster m = inv.GetComponent<CharacterMaster>();
                CharacterBody b = m ? m.GetBody() : null;
                ReiChatter me = b ? b.GetComponent<ReiChatter>() : null;
                ItemDef def = ItemCatalog.GetItemDef(item);
                // The 5-second age check covers inventory rebuilt at spawn, which would otherwise
                // look like pickups.
                if (!me || !def || def.hidden || def.ContainsTag(ItemTag.Scrap) || me.age < 5f)
                {
                    return;   // not during load-in / respawn inventory rebuild, and never for scrap
                }
                switch (def.tier)
                {
                    case ItemTier.Tier3:
                    case ItemTier.Boss:
                        me.ServerSay(ReiCue.GoodItem);
                        break;
                    case ItemTier.Lunar:
                        me.ServerSay(ReiCue.LunarItem);
                        break;
                    case ItemTier.Tier2:
                        me.ServerEmote(Emote.Happy, 0.20f, 8f);
                        break;
                }
            };

            // Run-wide events go to a random living Rei, if there is one.
            TeleporterInteraction.onTeleporterBeginChargingGlobal += tp => Any()?.ServerSay(ReiCue.TeleStart);
            TeleporterInteraction.onTeleporterChargedGlobal += tp => Any()?.ServerSay(ReiCue.TeleDone);
            BossGroup.onBossGroupStartServer += bg => Any()?.ServerSay(ReiCue.BossSpawn);
            BossGroup.onBossGroupDefeatedServer += bg => Any()?.ServerSay(ReiCue.BossKill);

            // Interactions -> reach animation, plus a line for chests. Server-only.
            GlobalEventManager.OnInteractionsGlobal += (Interactor interactor, IInteractable interactable, GameObject go) =>
            {
                if (!NetworkServer.active || !interactor)
                {
                    return;
                }
                ReiChatter me = interactor.GetComponent<ReiChatter>();
                if (!me)
                {
                    return;
                }
                // The reach is sent whether or not a line follows, and every client plays it.
                me.ServerAnim(Anim.Interact);                            // every open gets the reach, voiced or not
                if (go && go.GetComponent<ChestBehavior>())
                {
                    me.ServerSay(ReiCue.Chest);
                }
            };

            // Failed chance shrine purchase.
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += (bool failed, Interactor interactor) =>
            {
                if (!failed || !interactor)
                {
                    return;
                }
                ReiChatter me = interactor.GetComponent<ReiChatter>();
                if (me)
                {
                    me.ServerSay(ReiCue.ShrineFail);
                }
            };
        }

        // Picks a random living Rei on the server, or null when there is none.
        private static ReiChatter Any()
        {
            if (!NetworkServer.active)
            {
                return null;
            }
            List<ReiChatter> found = new List<ReiChatter>();
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (b && b.healthComponent && b.healthComponent.alive)
                {
                    ReiChatter r = b.GetComponent<ReiChatter>();
                    if (r)
                    {
                        found.Add(r);
                    }
                }
            }
            // Returns null when no Rei is alive; the callers use ?. so run-wide events simply go
            // unvoiced.
            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)] : null;
        }

        /// <summary>
        /// chance is the base probability before frequency scaling, cooldown is in seconds per cue,
        /// and force bypasses the shared gap.
        /// </summary>
        private struct Rule
        {
            public float chance, cooldown;
            public bool force;
            public Rule(float c, float cd, bool f) { chance = c; cooldown = cd; force = f; }
        }

        public enum Emote : byte { Laugh, Happy, Positive, Frustrated, Relief }
    }
}
