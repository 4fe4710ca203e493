/*
 * Registers the display text for the survivor keyed by HenrySurvivor.HENRY_PREFIX: its name,
 * subtitle, lore, run-ending lines, skin, passive, and each skill's name and description. Init
 * forwards to AddHenryTokens, which builds each key by appending a fixed suffix to the prefix and
 * passes the key and its text to Modules.Language.Add. Nothing is stored here; after the calls,
 * the strings live only where that module puts them.
 */
using System;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    /// <summary>
    /// Static holder with no fields. Every string is a fixed literal, so calling the methods again
    /// sends the same key and text pairs again.
    /// </summary>
    public static class HenryTokens
    {
        /// <summary>
        /// Entry point that only calls AddHenryTokens, so calling either method registers the same
        /// set of keys.
        /// </summary>
        public static void Init()
        {
            AddHenryTokens();
        }

        public static void AddHenryTokens()
        {
            // Each key is plain concatenation with no separator added, so any separator between
            // the prefix and a suffix such as NAME has to come from HENRY_PREFIX itself.
            string prefix = HenrySurvivor.HENRY_PREFIX;

            // The overview is built as five paragraphs. Each pair of Environment.NewLine calls
            // leaves a blank line between hints, and the trailing pair leaves one after the last.
            // Environment.NewLine depends on the platform, unlike the literal \n\n used in the
            // passive text.
            string desc = "Rei is the last Voidrunner: a skater who turns speed into damage. The longer she keeps moving, the faster and deadlier she gets.<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine
                + $"< ! > Keep moving. Rei builds momentum while she skates, and keeps it through the air and along walls." + Environment.NewLine + Environment.NewLine
                + $"< ! > Grapple kills refresh the Grapple. Chain enemies together to cross the map without touching the ground." + Environment.NewLine + Environment.NewLine
                + $"< ! > Boost and Crescent Wave each grant Amp. Land both for Double Amp." + Environment.NewLine + Environment.NewLine
                + $"< ! > When a Remnant Trial starts, chase the crystals. Clearing it unlocks Final Strike." + Environment.NewLine + Environment.NewLine;

            // These two local strings are passed to the OUTRO_FLAVOR and OUTRO_FAILURE keys below.
            string outroFlavor = "..and so she left, still searching for a way home.";
            
            string outroFailure = "..and so she vanished into the Ultravoid.";

            // The suffixes are fixed, so any lookup of these strings has to use the same prefix
            // plus suffix. Renaming a suffix here means changing its lookups as well.
            Modules.Language.Add(prefix + "NAME", "Rei");
            Modules.Language.Add(prefix + "DESCRIPTION", desc);
            Modules.Language.Add(prefix + "SUBTITLE", "The Last Voidrunner");
            Modules.Language.Add(prefix + "LORE", "A Voidrunner who dove into the Ultravoid to save her world.");
            Modules.Language.Add(prefix + "OUTRO_FLAVOR", outroFlavor);
            Modules.Language.Add(prefix + "OUTRO_FAILURE", outroFailure);

            Modules.Language.Add(prefix + "MASTERY_SKIN_NAME", "Alternate");
            Modules.Language.Add(prefix + "PASSIVE_NAME", "Voidrunner");
            // Tags such as <style=cIsUtility> are inline rich-text markup kept inside the string.
            // The figures (50%, 1-3 minutes, 4 crystals, 15s, 20s) are text only, and nothing in
            // this method reads or enforces them.
            Modules.Language.Add(prefix + "PASSIVE_DESCRIPTION", "Rei <style=cIsUtility>skates</style> whenever she moves, building <style=cIsUtility>momentum</style> up to <style=cIsUtility>+50% move speed</style>. She glides, <style=cIsUtility>wallrides</style>, <style=cIsUtility>double jumps</style> and ignores fall damage." + "\n\n" + "<style=cIsUtility>Remnant Trial</style>: every 1-3 minutes a trial begins. Slash <style=cIsUtility>4 crystals</style> before time runs out to turn your special into <style=cIsDamage>Final Strike</style> for 15s. Fail, and another trial starts in 20s.");

            // Key suffixes name a slot and an internal label, not the shown name: SECONDARY_GUN is
            // shown as Grapple, UTILITY_ROLL as Boost, and SPECIAL_BOMB as Needle.
            Modules.Language.Add(prefix + "PRIMARY_SLASH_NAME", "Multitool Combo");
            // The $ marks an interpolated string, but none of these strings contain placeholders,
            // so each one is used exactly as written.
            Modules.Language.Add(prefix + "PRIMARY_SLASH_DESCRIPTION", $"<style=cIsUtility>Agile.</style>Slash for <style=cIsDamage>230%</style>, <style=cIsDamage>230%</style> and <style=cIsDamage>380% damage</style>, zipping to the enemy you face.");
            Modules.Language.Add(prefix + "PRIMARY_VOLLEY_NAME", "Glint Volley");
            Modules.Language.Add(prefix + "PRIMARY_VOLLEY_DESCRIPTION", $"<style=cIsUtility>Agile.</style>Flick <style=cIsUtility>seeking</style> needles for <style=cIsDamage>140% damage</style>. Every 3rd throws <style=cIsDamage>3 bursting needles</style> for <style=cIsDamage>90%</style>.");
            Modules.Language.Add(prefix + "SECONDARY_WAVE_NAME", "Crescent Wave");
            Modules.Language.Add(prefix + "SECONDARY_WAVE_DESCRIPTION", $"<style=cIsUtility>Charge</style> on the move and hurl a <style=cIsDamage>piercing</style> slash for <style=cIsDamage>400%-900% damage</style>. Release right at full charge to <style=cIsDamage>crit</style> and <style=cIsUtility>refund cooldown</style>. Enemies it passes through <style=cIsDamage>Glint</style>: <style=cIsDamage>+20% damage taken</style> for 6s. Cut <style=cIsDamage>3 enemies</style> to gain <style=cIsDamage>Amp</style>, stacking with Boost's.");
            Modules.Language.Add(prefix + "SECONDARY_GUN_NAME", "Grapple");
            Modules.Language.Add(prefix + "SECONDARY_GUN_DESCRIPTION", $"Tether to an <style=cIsDamage>enemy</style> to zip in and strike for <style=cIsDamage>440% damage</style>, or to a <style=cIsUtility>surface</style> to be pulled straight to it. <style=cIsUtility>Kills refresh it.</style>");
            Modules.Language.Add(prefix + "UTILITY_ROLL_NAME", "Boost");
            Modules.Language.Add(prefix + "UTILITY_ROLL_DESCRIPTION", $"<style=cIsUtility>Burst forward</style> for <style=cIsDamage>250% damage</style> and a <style=cIsHealing>barrier</style>. For 3s, gain <style=cIsDamage>Amp</style>: <style=cIsDamage>+25% damage</style>, <style=cIsDamage>+40% attack speed</style> and <style=cIsUtility>+33% move speed</style>.");
            Modules.Language.Add(prefix + "SPECIAL_BOMB_NAME", "Needle");
            Modules.Language.Add(prefix + "SPECIAL_BOMB_DESCRIPTION", $"Leap onto the targeted enemy and stab for <style=cIsDamage>1500% damage</style>, <style=cIsDamage>x2</style> under 33% health. <style=cIsDamage>Attack speed</style> makes it hit harder. <style=cIsUtility>Kills refund it</style> (up to 3 in a row). After a <style=cIsDamage>Final Strike</style>, your next 5 Needles open with its <style=cIsDamage>flurry</style>.");
            
            // A second utility entry, registered next to Boost under its own UTILITY_GOOBOOST
            // suffix.
            Modules.Language.Add(prefix + "UTILITY_GOOBOOST_NAME", "Goo Boost");
            Modules.Language.Add(prefix + "UTILITY_GOOBOOST_DESCRIPTION", $"<style=cIsUtility>Hold</style> to burn goo and boost past your top speed, <style=cIsDamage>Amped</style> the whole time, with <style=cIsUtility>+30 armor</style>. Ram enemies for <style=cIsDamage>200%</style>. Goo fills from kills and skating.");

            // Final Strike's name and description are added in separate calls with Echo Rush's
            // pair between them. They are linked only by the shared SPECIAL_STRIKE suffix.
            Modules.Language.Add(prefix + "SPECIAL_STRIKE_NAME", "Final Strike");

            Modules.Language.Add(prefix + "SPECIAL_ECHO_NAME", "Echo Rush");
            // The echo timings and shares (7s, 0.2s at 35%, 0.4s and 0.6s at 20%) are descriptive
            // text and are not tied to any value in this method.
            Modules.Language.Add(prefix + "SPECIAL_ECHO_DESCRIPTION", $"For <style=cIsUtility>7s</style>, a hard-light echo follows <style=cIsUtility>0.2s</style> behind you and <style=cIsDamage>repeats everything you do</style>: every hit lands again for <style=cIsDamage>35%</style> of its damage. <style=cIsDamage>Final Strike</style> always sets it off for free, and your next 3 casts bring <style=cIsDamage>2 more echoes</style> (0.4s and 0.6s behind, 20% each).");
            Modules.Language.Add(prefix + "SPECIAL_STRIKE_DESCRIPTION", $"<style=cIsUtility>Tether</style> to the locked enemy and unleash a flurry of slashes, then plunge for <style=cIsDamage>3800% damage</style>. <style=cIsUtility>Resets your other skills.</style>");
        }
    }
}
