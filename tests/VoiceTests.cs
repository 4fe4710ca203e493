using System;
using System.IO;
using System.Linq;
using EvriNia.Survivors.Rei;
using Rei.Example;
using RoR2;
using Xunit;

namespace Rei.Tests
{
    public class VoiceTests
    {
        // Rei awake with the voice settings given (set as a config manager does), past her arrival line.
        static Host Awake(string freq = "10", string subtitles = "true", string lines = "true")
        {
            var host = World.Spawn();
            foreach (var c in new[] { "set VoiceFrequency " + freq, "set VoiceSubtitles " + subtitles, "set VoiceLines " + lines,
                "wait 360", "move 0 1", "wait 45", "move 0 0", "wait 420" }) host.Do(c);
            Chat.lines.Clear(); Util.playedSounds.Clear();
            return host;
        }

        // The settings back at their defaults (they are saved to the test run's .cfg file).
        static void Defaults(Host host)
        {
            foreach (var c in new[] { "set VoiceFrequency 1", "set VoiceSubtitles false", "set VoiceLines true", "set DamageLog true" }) host.Do(c);
            SceneCatalog.mostRecentSceneDef = null;
        }

        static void Run(Host host, string commands) { foreach (var c in commands.Split(';')) host.Do(c); }

        static string Said => Chat.lines.Select(l => l.Split("<i>")[1].Split("</i>")[0]).LastOrDefault();

        [Fact]
        public void TeleporterCharged_PlaysALine_WithItsSubtitle()
        {
            using var host = Awake();
            try
            {
                host.Do("event tpdone");
                var line = ReiLines.ByCue[(int)ReiCue.TeleDone].Single(l => l.text == Said);
                Assert.Contains(line.ev, Util.playedSounds);
            }
            finally { Defaults(host); }
        }

        // A Remnant Trial started by the plug-in's own timer (60-180 s in) has Rei say a line of the RushStart group.
        [Fact]
        public void TrialStart_PlaysARushStartLine_WithItsSubtitle()
        {
            using var host = Awake();
            try
            {
                TrialTests.WaitTrial(host);
                var line = ReiLines.ByCue[(int)ReiCue.RushStart].Single(l => l.text == Said);
                Assert.Contains(line.ev, Util.playedSounds);
            }
            finally { Defaults(host); }
        }

        // The group is the smallest one holding all the anchor lines, found from the lines themselves; the cue must
        // index that group, and the line the event played must be one of it.
        [Theory]
        [InlineData("event tpcharge", ReiCue.TeleStart, "Whoa there! Easy now.")]
        [InlineData("event boss", ReiCue.BossSpawn, "What the hell is that?")]
        [InlineData("target boss;wait 1;hit 60", ReiCue.BossHalf, "Guess I made it angry.")]
        [InlineData("event bossdead", ReiCue.BossKill, "Another barrier down.")]
        [InlineData("event tpdone", ReiCue.TeleDone, "Power's on!")]
        [InlineData("target elite;wait 1;hit 500", ReiCue.EliteKill, "One anomaly down.")]
        [InlineData("target champion;wait 1;hit 500", ReiCue.BigKill, "Ha! Size isn't everything.|Just stay down!")]
        [InlineData("target;wait 1;hit 500;target;wait 1;hit 500;target;wait 1;hit 500;target;wait 1;hit 500", ReiCue.MultiKill, "Phew! Not bad.")]
        [InlineData("event item VoiceRelic Tier3", ReiCue.GoodItem, "Fits pretty well.")]
        [InlineData("event item VoiceCure Lunar", ReiCue.LunarItem, "Hmmph, some cure.")]
        [InlineData("event interact chest", ReiCue.Chest, "Nice.")]
        [InlineData("event shrinefail", ReiCue.ShrineFail, "That's no good...")]
        [InlineData("hurt 50", ReiCue.BigHit, "Hey, watch it!")]
        [InlineData("hurt 25;wait 10;hurt 25;wait 10;hurt 25;wait 10;hurt 25", ReiCue.LowHealth, "Can't stay still on these things!")]
        [InlineData("hurt 999", ReiCue.Death, "Is it over?")]
        [InlineData("hurt 999;wait 60;event stage goolake;wait 600", ReiCue.Revive, "...ow.")]
        [InlineData("event stage goolake;wait 600", ReiCue.Stage, "Better get moving.")]
        [InlineData("event stage moon2;wait 600", ReiCue.Final, "This is it.")]
        [InlineData("wait 1500", ReiCue.Idle, "Still waiting...")]
        public void EachRaisedCue_ReachesALineOfItsOwnGroup(string commands, ReiCue cue, string anchors)
        {
            var group = ReiLines.ByCue.Where(g => anchors.Split('|').All(a => g.Any(l => l.text == a))).OrderBy(g => g.Length).First();
            Assert.Same(group, ReiLines.ByCue[(int)cue]);
            using var host = Awake();
            try
            {
                Run(host, commands);
                Assert.Contains(Said, group.Select(l => l.text));
            }
            finally { Defaults(host); }
        }

        // At frequency 3 the shrine line's 30 s cooldown is 10 s: 6 s on it stays silent while another cue speaks,
        // 13 s on it speaks again.
        [Fact]
        public void PerCueCooldown_HoldsItsCue_NotTheOthers()
        {
            using var host = Awake("3");
            try
            {
                Run(host, "move 0 1;wait 20;move 0 0;wait 120");
                Chat.lines.Clear();
                Run(host, "event shrinefail;wait 360;event shrinefail;event interact chest;wait 420;event shrinefail");
                var chest = ReiLines.ByCue[(int)ReiCue.Chest].Select(l => l.text);
                var said = Chat.lines.Select(l => l.Split("<i>")[1].Split("</i>")[0]).ToList();
                Assert.Equal(3, said.Count);
                Assert.Equal("That's no good...", said[0]);
                Assert.Contains(said[1], chest);
                Assert.Equal("That's no good...", said[2]);
            }
            finally { Defaults(host); }
        }

        // A cue with no group from a client is dropped by the server.
        [Fact]
        public void CueRequest_PastTheGroups_IsDropped()
        {
            using var host = Awake();
            try
            {
                Run(host, "cuereq Spawn;cuereq 200;wait 30");
                Assert.Empty(Chat.lines);
            }
            finally { Defaults(host); }
        }

        // Frequency 0 (or below) silences the lines without fault; VoiceLines off mutes them; subtitles only add chat.
        [Theory]
        [InlineData("0", "true", "true", false, false)]
        [InlineData("-1", "true", "true", false, false)]
        [InlineData("10", "false", "true", true, false)]
        [InlineData("10", "true", "false", false, false)]
        public void VoiceSettings_DecideSoundAndChat(string freq, string subtitles, string lines, bool sound, bool chat)
        {
            using var host = Awake(freq, subtitles, lines);
            try
            {
                Run(host, "event shrinefail;wait 30");
                Assert.Equal(sound, Util.playedSounds.Contains("Play_ReiLine_powerupfrayed_01"));
                Assert.Equal(chat, Chat.lines.Count > 0);
            }
            finally { Defaults(host); }
        }

        static string Logged(Host host, string commands)
        {
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { Run(host, commands); } finally { Console.SetOut(was); }
            return sw.ToString();
        }

        [Fact]
        public void DamageLog_LogsTheStageAndTheRun()
        {
            using var host = World.Spawn();
            Logged(host, "endrun;wait 1");
            var log = Logged(host, "hit 30;hit 10 ally;endstage");
            Assert.Matches(@"\[Rei damage\] Stage 1 \(.*\) - total 40", log);
            Assert.Contains("Player (Rei): 30 (75%)\n    items 30 (100%)\n  Ally: 10 (25%)", log.Replace("\r", ""));
            Assert.Contains("[Rei damage] Run total - total 40", Logged(host, "endrun"));
        }

        // The stage table empties at each stage's end and the run's sums all stages; with the setting off nothing is
        // counted or logged.
        [Fact]
        public void DamageLog_Sums_PerStageAndRun_AndOnlyWhileOn()
        {
            using var host = World.Spawn();
            try
            {
                Logged(host, "endrun;wait 1");
                Logged(host, "hit 20;hit 5 ally;endstage;set DamageLog false;hit 40");
                Assert.DoesNotContain("[Rei damage]", Logged(host, "endstage"));
                var log = Logged(host, "set DamageLog true;hit 15;endstage;endrun").Replace("\r", "");
                Assert.Contains(") - total 15\n  Player (Rei): 15 (100%)", log);
                Assert.Contains("Run total - total 40\n  Player (Rei): 35 (88%)\n    items 35 (100%)\n  Ally: 5 (13%)", log);
            }
            finally { Defaults(host); }
        }
    }
}
