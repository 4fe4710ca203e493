/*
 * Holds a fixed table of voice lines: each entry pairs a sound event name with the subtitle text
 * for it, and entries are grouped by cue number. The table has no methods of its own; other code
 * reads it by cue index and then by line index inside that cue's group. The network layer sends a
 * cue as a byte and a line as a signed byte clamped to -1..127. The server rejects a requested cue
 * value at or above ByCue.Length before resolving it, so the outer array's length is the bound on
 * valid cue numbers. Because cue numbers are plain positions, inserting, removing or reordering a
 * group shifts every later cue onto different lines, on every machine that runs this table.
 */
using System;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Voice-line audio events and their subtitles, grouped by cue.
    public static class ReiLines
    {
        // One group per cue; a cue picks one of its lines.
        public struct Line
        {
            /// <summary>
            /// Name of the sound event for this line, the kind of string passed to Util.PlaySound.
            /// The same event name may appear in more than one group, so one recording can answer
            /// several cues. Since the struct is a value type, each entry's strings are stored
            /// inline in its group array, and no Line can be null.
            /// </summary>
            public string ev;
            /// <summary>
            /// Subtitle text that pairs with the event. It is kept exactly as written, including
            /// ellipses, stage directions in asterisks, double spaces and curly apostrophes in a
            /// few entries, so any display code receives these exact characters. Changing the text
            /// of one copy of a repeated line leaves the other copies in other groups unchanged.
            /// </summary>
            public string text;
            /// <summary>
            /// Positional constructor that takes the event name first and the subtitle second. Both
            /// parameters are strings, so swapping them in a table entry would still compile, but
            /// the subtitle would then be played as the sound event name. Every entry in ByCue
            /// depends on this argument order.
            /// </summary>
            public Line(string e, string t) { ev = e; text = t; }
        }

        /// <summary>
        /// Jagged table in which the outer index is the cue number and each inner array is that
        /// cue's pool of alternatives. It holds 27 groups, so valid cue values are 0 to 26. Every
        /// group has at least one line, so choosing an index from 0 to Length-1 never meets an
        /// empty pool, and a single-line group always yields that same line. The largest pool has
        /// 14 entries, well under the 127 that the signed-byte line index in CueMsg can reach.
        /// readonly stops the field from being reassigned, but the arrays inside can still be
        /// changed at run time.
        /// </summary>
        public static readonly Line[][] ByCue = new Line[][]
        {
            new[] { new Line("Play_ReiLine_skates_intro", "Suit got busted up in the landing...let's see if it still works."), new Line("Play_ReiLine_introjustlanded", "Ugh...my suit's busted."), new Line("Play_ReiLine_theultravoid", "So this is the Ultravoid...can't believe I made it.") },
            new[] {
                new Line("Play_ReiLine_planetvista", "So many souls counting on me. Don't give up, not yet."),
                new Line("Play_ReiLine_planetlook_01", "Don't worry everyone... I won't let you down."),
                new Line("Play_ReiLine_manyscantargets_01", "Well... gotta start somewhere."),
                new Line("Play_ReiLine_manyscantargets_02", "Where do I start?"),
                new Line("Play_ReiLine_distantscantarget_01", "Better get moving."),
                new Line("Play_ReiLine_challengingarea_01", "Oh boy..."),
                new Line("Play_ReiLine_challengingarea_02", "Ugh... Why does everything here want to kill me."),
                new Line("Play_ReiLine_enternarrativespace_03", "Oh wow..."),
                new Line("Play_ReiLine_shrooms_beats_shrooms_archives1", "Just stay focused Rei. You've been in darker places than this."),
                new Line("Play_ReiLine_beach_optionalvista1", "No one will believe me when I tell them about this place."),
                new Line("Play_ReiLine_somethingupahead", "There's something up ahead."),
                new Line("Play_ReiLine_wildgravity_02", "Ghozam was right about the gravity here. Wild."),
            },
            new[] { new Line("Play_ReiLine_playerlost_01", "I keep getting turned around..."), new Line("Play_ReiLine_playerlost_02", "Hmm, this looks too familiar..."), new Line("Play_ReiLine_playerlost_03", "I feel like I've been here..."), new Line("Play_ReiLine_playerlost_04", "I'm going in circles.") },
            new[] {
                new Line("Play_ReiLine_lavahawk_approach", "It's just you and me now. Come and get me!"),
                new Line("Play_ReiLine_valesnake_approach", "*groan*...I guess it made it mad. Here goes nothing."),
                new Line("Play_ReiLine_eyeball_approach", "Here goes nothing..."),
                new Line("Play_ReiLine_archivesjump_01", "Here goes nothing."),
                new Line("Play_ReiLine_wyrm_approach", "How many of these things are there?!"),
                new Line("Play_ReiLine_tripod_approach", "Whoa there! Easy now."),
            },
            new[] {
                new Line("Play_ReiLine_approachminorremnant", "What the hell is that?"),
                new Line("Play_ReiLine_approachbrutemob", "Thing doesn't look friendly."),
                new Line("Play_ReiLine_approachminorremnantagain", "Ugh, that’s the most disgusting thing I’ve ever seen."),
                new Line("Play_ReiLine_vale_shrapnel", "That looks like it could hurt!"),
            },
            new[] { new Line("Play_ReiLine_vale_beats_valestarseedfinal1", "It's now or never. Don't give up on me -- I can reverse this. I can save you all. It's not too late."), new Line("Play_ReiLine_starseedtop", "This is it.") },
            new[] {
                new Line("Play_ReiLine_remnantphasechange01", "Guess I made it angry."),
                new Line("Play_ReiLine_wyrm_phase2", "Thing's tough. But I'm tougher."),
                new Line("Play_ReiLine_tripod_phase2", "Never messed with a Voidrunner before, huh?"),
                new Line("Play_ReiLine_sworddragger_phase2", "Is that the best you've got?"),
                new Line("Play_ReiLine_lavahawk_phase2", "Ha! Size isn't everything."),
                new Line("Play_ReiLine_eyeball_phase3_alt", "Scared, aren't ya?"),
                new Line("Play_ReiLine_valesnake_phase2", "That worked. It's getting weaker."),
                new Line("Play_ReiLine_lavahawk_phase3", "It's growing weaker - and more desperate."),
                new Line("Play_ReiLine_finale_firstpush6", "You're not in control here."),
            },
            new[] {
                new Line("Play_ReiLine_tripod_phase3", "Not so tough after all."),
                new Line("Play_ReiLine_remnant_gate_killed", "No stopping me now."),
                new Line("Play_ReiLine_remnant_gate_killed_alt01", "Another barrier down."),
                new Line("Play_ReiLine_remnant_gate_killed_alt02", "One step closer."),
                new Line("Play_ReiLine_woodse_static_02", "Goodbye, ooze. You will not be missed."),
                new Line("Play_ReiLine_woodsw_static_01", "Another one down. You can thank me later, Cyd."),
                new Line("Play_ReiLine_remnanttombstone_02", "Another dead thing, forgotten to the Void."),
                new Line("Play_ReiLine_shrooms_static_01", "Ugh. I'll never be clean."),
            },
            new[] { new Line("Play_ReiLine_activatefleettech_01", "Power's on!"), new Line("Play_ReiLine_activatefleettech_02", "Easy."), new Line("Play_ReiLine_fleettechpuzzlesolve_01", "That should do the trick."), new Line("Play_ReiLine_fleettechpuzzlesolve_02", "Look's like it's up and running."), new Line("Play_ReiLine_fleettechpuzzlesolve_03", "Finally!"), new Line("Play_ReiLine_cydactivate_03", "One conduit closer to activating the Starseed.") },
            new[] { new Line("Play_ReiLine_goo_climb_01", "Ugh, gross."), new Line("Play_ReiLine_goo_climb_02", "Nasty."), new Line("Play_ReiLine_aftereyeballteasercomplete", "Ugh...lovely."), new Line("Play_ReiLine_woodse_static_01", "One anomaly down."), new Line("Play_ReiLine_shrooms_static_03", "Another anomaly destroyed.") },
            new[] { new Line("Play_ReiLine_attackableobject_01", "Think I found its weak spot."), new Line("Play_ReiLine_attackableobject_00", "Its weak spot is exposed. Might be able to cut through it."), new Line("Play_ReiLine_remnantgatevulnerable_alt01", "Its eye is open. It's vulnerable.") },
            new[] { new Line("Play_ReiLine_minor_remnant_failure", "Gotta reach the weakpoint before it heats up.") },
            new[] { new Line("Play_ReiLine_remnant_death", "Agh! Gotta move faster!") },
            new[] { new Line("Play_ReiLine_remnantphasechange02", "Just stay down!"), new Line("Play_ReiLine_finale_firstpush5", "ENOUGH!!") },
            new[] { new Line("Play_ReiLine_skating_fast", "Gotta go fast."), new Line("Play_ReiLine_skateoverspikemobs", "Just keep skating...") },
            new[] { new Line("Play_ReiLine_ironrootfirstwalllurkerattack", "Hey, watch it!") },
            new[] { new Line("Play_ReiLine_acidwarning", "Too much of this and my life support systems are toast."), new Line("Play_ReiLine_spiketutorial", "Can't stay still on these things!"), new Line("Play_ReiLine_lavahawk_leave", "That thing won't let up."), new Line("Play_ReiLine_challengingarea_02", "Ugh... Why does everything here want to kill me.") },
            new[] { new Line("Play_ReiLine_sworddragger_leave", "Whew...you're ok...just need to take a breather."), new Line("Play_ReiLine_tripod_leave", "Just need a minute to collect myself."), new Line("Play_ReiLine_wyrm_leave", "Gotta get back to the fight. No turning back now."), new Line("Play_ReiLine_masterconvo_woodswestfirsttime01_alttake", "I'm fine.  Just a little... disoriented... I'm good."), new Line("Play_ReiLine_masterconvo_shroomsouth01", "I’m fine. You can stop asking me that."), new Line("Play_ReiLine_newsuit_reissuit", "Much better.") },
            new[] { new Line("Play_ReiLine_postrespawn_01", "...ow."), new Line("Play_ReiLine_postrespawn_02", "Can't keep me down."), new Line("Play_ReiLine_postrespawn_03", "Have to keep moving forward."), new Line("Play_ReiLine_postrespawn_04", "Ugh. That hurt..."), new Line("Play_ReiLine_postrespawn_05", "I don't have time for this!"), new Line("Play_ReiLine_respawn", "Gah! Where's Zam when you need him?!") },
            new[] { new Line("Play_ReiLine_remnant_death", "Agh! Gotta move faster!"), new Line("Play_ReiLine_finale_wait00", "No... No... my home..."), new Line("Play_ReiLine_badending_bad03", "Is it over?") },

            new[] { new Line("Play_ReiLine_shroomn_beats_shroomn_lavaballvista1", "So many people trapped... with no way to get off-world..."), new Line("Play_ReiLine_shroomn_beats_shroomn_lavaballvista2", "I can't imagine what they're going through up there. Down here, it just feels like a bad dream."), new Line("Play_ReiLine_woodse_beats_woodse_oldcity1", "The destruction...it's too much to bear. I can't let this happen to my people."), new Line("Play_ReiLine_forestaltarentrance02", "First time I've had a chance to collect my thoughts since I got here."), new Line("Play_ReiLine_masterconvo_wait01", "I'll just wait for you to finish."), new Line("Play_ReiLine_masterconvo_wait02", "Still waiting..."), new Line("Play_ReiLine_masterconvo_wait03", "Any minute..."), new Line("Play_ReiLine_masterconvo_wait04", "I don't have time for this."), new Line("Play_ReiLine_woodseastgeneral_chimes", "No wind, no chime. Eerie."), new Line("Play_ReiLine_archives_beingwatched", "Feels like I'm being watched."), new Line("Play_ReiLine_beachship_hammock", "No rest for the wicked...or the Voidrunners."), new Line("Play_ReiLine_shroomsouth_garden", "I guess this is one way to pass the time in the Ultravoid..."), new Line("Play_ReiLine_masterconvo_00intropun", "Cyd, respond."), new Line("Play_ReiLine_forestaltarentrance", "This place…it feels peaceful."), },
            // Loot, shortcuts and new-suit observations.

            new[] { new Line("Play_ReiLine_beachvault_gold", "I guess money is money wherever you go."), new Line("Play_ReiLine_shortcutunlocked_02", "Nice."), new Line("Play_ReiLine_shortcutunlocked_01", "That could come in handy!"), new Line("Play_ReiLine_shortcutunlocked_03", "That'll definitely be useful."), new Line("Play_ReiLine_shortcutunlocked_04", "That should make things easier!"), new Line("Play_ReiLine_newsuit_suitchanged_02", "Not bad.") },

            new[] { new Line("Play_ReiLine_powerupfrayed_01", "That's no good...") },
            new[] { new Line("Play_ReiLine_activatefleettech_02", "Easy."), new Line("Play_ReiLine_sworddragger_phase2", "Is that the best you've got?"), new Line("Play_ReiLine_beach_palacegroundstop", "Phew! Not bad."), new Line("Play_ReiLine_tripod_phase3", "Not so tough after all.") },
            new[] { new Line("Play_ReiLine_lavahawk_phase2", "Ha! Size isn't everything."), new Line("Play_ReiLine_wyrm_phase2", "Thing's tough. But I'm tougher."), new Line("Play_ReiLine_remnantphasechange02", "Just stay down!") },
            new[] { new Line("Play_ReiLine_newsuit_reissuit", "Much better."), new Line("Play_ReiLine_newsuit_suitchanged_01", "Fits pretty well."), new Line("Play_ReiLine_newsuit_suitchanged_03", "I'll put your suit to good use."), new Line("Play_ReiLine_newsuit_suitchanged_04", "Surprisingly comfortable."), new Line("Play_ReiLine_shortcutunlocked_03", "That'll definitely be useful.") },
            new[] { new Line("Play_ReiLine_npc_ahrric_somecurechoice", "Hmmph, some cure."), new Line("Play_ReiLine_aftereyeballteasercomplete", "Ugh...lovely.") },
        };

    }
}
