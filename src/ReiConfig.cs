/*
 * Holds the mod's tunable settings as static BepInEx config entries, grouped under the sections
 * Rei Movement, Rei Debug, Rei Animation and Rei Voice. Init binds each field to the given
 * ConfigFile: an entry missing from the file is created with the default and description shown,
 * and an existing one keeps its stored value. Every field stays null until Init runs, so Init must
 * be called before any code reads an entry's Value.
 */
using BepInEx.Configuration;

namespace EvriNia.Survivors.Rei
{
    /// <summary>
    /// Static, so the entries are shared by all code that reads them; nothing here resets them
    /// after Init.
    /// </summary>
    public static class ReiConfig
    {
        public static ConfigEntry<float> MaxMomentumBonus;  // extra speed cap at full momentum (+50% by default)
        /// <summary>
        /// Default 0.2 per second; by its description that fills momentum on flat ground in 1 / 0.2
        /// = 5 seconds.
        /// </summary>
        public static ConfigEntry<float> MomentumBuildRate;
        public static ConfigEntry<float> MomentumStopRate;
        public static ConfigEntry<float> AirControl;
        public static ConfigEntry<float> FallGravityBonus;
        public static ConfigEntry<float> HiJumpBoost;
        public static ConfigEntry<float> DashSpeed;
        public static ConfigEntry<float> SpeedFov;
        public static ConfigEntry<float> BoostImpulse;
        /// <summary>
        /// Works with BoostOverdriveTime: the +15% default fades over that many seconds while she
        /// keeps skating.
        /// </summary>
        public static ConfigEntry<float> BoostOverdrive;
        public static ConfigEntry<float> BoostOverdriveTime;
        public static ConfigEntry<float> SlopeBoost;
        public static ConfigEntry<float> SlopeDrag;
        /// <summary>
        /// Toggles follow; each defaults as bound in Init (AnimDebug off, DamageLog on, VoiceLines
        /// on, VoiceSubtitles off, WallSlidePose off).
        /// </summary>
        public static ConfigEntry<bool> AnimDebug;
        public static ConfigEntry<bool> DamageLog;
        public static ConfigEntry<bool> VoiceLines;
        public static ConfigEntry<bool> VoiceSubtitles;
        public static ConfigEntry<bool> WallSlidePose;
        public static ConfigEntry<float> VoiceFrequency;
        /// <summary>
        /// Degrees. The 135 default turns her back to the wall, per its description.
        /// </summary>
        public static ConfigEntry<float> WallPoseTurn;
        public static ConfigEntry<float> ItemSpeedEffect;
        public static ConfigEntry<float> WaxQuailEffect;
        public static ConfigEntry<float> GrindPoseTurn;
        public static ConfigEntry<float> GrindLean;

        /// <summary>
        /// Each entry is found by its section and key text, not by the field name. Editing a key
        /// string, such as the "v5" in "Max Momentum Bonus v5", makes BepInEx bind a new entry at
        /// its default and leave the old saved value unread.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            MaxMomentumBonus = c.Bind("Rei Movement", "Max Momentum Bonus v5", 0.5f, "Extra move speed at full momentum (0.5 = +50%). Downhill can push past this.");
            MomentumBuildRate = c.Bind("Rei Movement", "Momentum Build Rate v4", 0.2f, "Momentum gained per second of skating on flat ground (0.2 = ~5s to full speed).");
            SlopeBoost = c.Bind("Rei Movement", "Slope Boost v2", 1.2f, "How hard going downhill builds speed (and pushes past the normal cap).");
            SlopeDrag = c.Bind("Rei Movement", "Slope Drag", 1.0f, "How hard going uphill drains speed.");
            MomentumStopRate = c.Bind("Rei Movement", "Momentum Stop Rate", 4.5f, "How fast momentum drains when you stop skating on the ground.");
            // 0.6 by default, against the game's 0.25 that the description quotes.
            AirControl = c.Bind("Rei Movement", "Air Control", 0.6f, "Air steering (RoR2 default is 0.25).");
            FallGravityBonus = c.Bind("Rei Movement", "Fall Gravity Bonus", 0.15f, "Extra gravity while falling (Solar Ash falls 15% harder than she rises).");
            HiJumpBoost = c.Bind("Rei Movement", "Hi Jump Boost", 5f, "Extra jump speed when jumping at full momentum.");
            DashSpeed = c.Bind("Rei Movement", "Boost Dash Speed", 26f, "Boost Dash burst speed (m/s).");
            // Added on top of her current speed, while DashSpeed is the dash's own burst speed in
            // m/s.
            BoostImpulse = c.Bind("Rei Movement", "Boost Impulse", 18.75f, "Speed added on top of your current speed by Boost (Solar Ash DashBoostImpulse = 18.75 m/s).");
            BoostOverdrive = c.Bind("Rei Movement", "Boost Overdrive v4", 0.15f, "Extra move speed right after a Boost (0.15 = +15%), fading out while you keep skating. Boost also gives +33% move speed for 3s.");
            BoostOverdriveTime = c.Bind("Rei Movement", "Boost Overdrive Time", 2.4f, "Seconds the Boost speed takes to fade while skating (fades fast if you stop).");
            AnimDebug = c.Bind("Rei Debug", "Log Animation State v2", false, "Writes Rei's locomotion animation state to the log every few seconds while moving (for troubleshooting).");
            // Defaults to true, unlike AnimDebug, so the damage breakdown is written unless a user
            // turns it off.
            DamageLog = c.Bind("Rei Debug", "Damage Log", true, "Host only: writes a damage breakdown to the log (LogOutput.log) after every stage and at the end of a run - each player's total, and where Rei's damage comes from.");
            WallSlidePose = c.Bind("Rei Animation", "Solar Ash Wall Slide Pose", false, "Use Solar Ash's wall-slide pose while wall riding instead of her skating lean (off = the original wall skate).");
            GrindPoseTurn = c.Bind("Rei Animation", "Grind Pose Turn", 0f, "Turns her model while grinding a rail (degrees), if Solar Ash's grind stance doesn't line up with the rail.");
            GrindLean = c.Bind("Rei Animation", "Grind Lean", 22f, "How far she leans into a rail's curves (degrees).");
            WallPoseTurn = c.Bind("Rei Animation", "Wall Ride Pose Turn", 135f, "How far her model turns to fit Solar Ash's wall-slide pose while wall riding (degrees). 135 = back to the wall, hand trailing on it. Try 45 or 0 if you prefer her facing forward.");
            // A fraction of item and buff move speed. At 0.5 she gets half of that bonus, and her
            // own momentum and Boost speed are left out.
            ItemSpeedEffect = c.Bind("Rei Movement", "Item Move Speed Effect", 0.5f, "How much of the move speed from items and buffs (Goat Hoof, Energy Drink, Red Whip, Mocha...) Rei gets (0.5 = half). Her own momentum and Boost speed aren't affected.");
            WaxQuailEffect = c.Bind("Rei Movement", "Wax Quail Effect", 0.25f, "How much of Wax Quail's forward launch Rei gets (0.25 = a quarter).");
            VoiceLines = c.Bind("Rei Voice", "Voice Lines", true, "Rei's voiced quips from Solar Ash (stage start, teleporter, bosses, low health, idling...). Her grunts and battle cries are separate.");
            // Scales how often she speaks: 2 is twice as often, 0 silences her, and the host's
            // value decides.
            VoiceFrequency = c.Bind("Rei Voice", "Voice Line Frequency", 1f, "How chatty she is (host decides). 1 = occasional, 2 = twice as often, 0 = never.");
            VoiceSubtitles = c.Bind("Rei Voice", "Subtitles In Chat", false, "Also print her lines in your chat box.");
            // A value of 0 turns the FOV widening off.
            SpeedFov = c.Bind("Rei Movement", "Speed FOV Kick", 12f, "Camera FOV widening at full momentum (0 to disable).");
        }
    }
}
