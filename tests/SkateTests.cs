using System.IO;
using BepInEx.Configuration;
using EvriNia.Survivors.Rei;
using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace Rei.Tests
{
    public class SkateTests
    {
        static ReiSkateController Skate(CharacterBody b) => b.GetComponent<ReiSkateController>();

        [Fact]
        public void Skating_BuildsMomentumIntoStats_AmpsRidesWallsAndSyncs()
        {
            using var host = World.SpawnAwake();
            var rei = host.Rei; var s = Skate(rei);
            foreach (var c in new[] { "peer", "move 0 1", "wait 330" }) host.Do(c);
            Assert.Equal(1f, s.momentum, 2);
            Assert.True(rei.isSprinting);   // auto-sprint from momentum
            rei.RecalculateStats();
            Assert.Equal(rei.baseMoveSpeed * 1.5f * 1.45f, rei.moveSpeed, 2);
            Assert.Equal(72f, rei.GetComponent<CameraTargetParams>().fovOverride, 1);
            Assert.Equal(0.6f, rei.characterMotor.airControl, 3);
            Assert.Equal(1f, Skate(host.Peer).momentum, 1);     // the other machine's copy applied the SkateMsg

            host.Do("press 3"); host.Do("wait 5");            // Boost Dash: Amp
            Assert.Equal(1.4f, rei.attackSpeed, 3);
            Assert.True(Skate(host.Peer).Amped);

            float z = rei.transform.position.z;
            host.Do($"wall 2 3 {z + 60} 1 8 100"); host.Do("wait 60"); host.Do("press jump"); host.Do("wait 20");
            Assert.True(s.wallrunning);
            Assert.True(Skate(host.Peer).wallrunning);

            float health = rei.healthComponent.health;
            host.Do("tp 0 80 0"); host.Do("wait 300");         // a 80 m drop: no fall damage
            Assert.True(rei.characterMotor.isGrounded);
            Assert.Equal(health, rei.healthComponent.health);
        }

        // Momentum builds at MomentumBuildRate a second while skating, and drains to nothing once stopped.
        [Theory]
        [InlineData(0.2f)]
        [InlineData(0.4f)]
        public void Momentum_BuildsAtTheRate_AndDrainsOnStopping(float rate)
        {
            using var host = World.SpawnAwake();
            var s = Skate(host.Rei);
            ReiConfig.MomentumBuildRate.Value = rate;
            try
            {
                host.Do("move 0 1"); host.Do("wait 30");
                float m0 = s.momentum;
                host.Do("wait 60");
                Assert.Equal(rate, s.momentum - m0, 2);
            }
            finally { ReiConfig.MomentumBuildRate.Value = 0.2f; }
            host.Do("move 0 0"); host.Do("wait 240");
            Assert.Equal(0f, s.momentum);
        }

        // The stat hooks' sums: momentum bonus, Amp (+40% attack speed a stack, +33% move speed), Goo Boost
        // (+30% move speed, +30 armor), item speed at ItemSpeedEffect, clamped to 0-1 when the file says otherwise.
        [Theory]
        [InlineData(1f, 0, false, 0, "0.5", 1.5f, 1f, 0f)]
        [InlineData(1f, 2, true, 0, "0.5", 2.13f, 1.8f, 30f)]
        [InlineData(0f, 1, false, 0, "0.5", 1.33f, 1.4f, 0f)]
        [InlineData(0f, 0, false, 3, "0.5", 1.21f, 1f, 0f)]
        [InlineData(0f, 0, false, 3, "3", 1.42f, 1f, 0f)]
        [InlineData(0f, 0, false, 3, "-2", 1f, 1f, 0f)]
        public void StatHooks_AddUp(float momentum, int amp, bool goo, int hoofs, string itemEffect, float move, float attack, float armor)
        {
            using var host = World.SpawnAwake();
            var rei = host.Rei; var s = Skate(rei);
            string file = Path.Combine(World.ConfigDir, "edited.cfg");
            File.WriteAllText(file, "[Rei Movement]\nItem Move Speed Effect = " + itemEffect + "\n");
            ReiConfig.Init(new ConfigFile(file, true));   // the plug-in reads the edited file
            try
            {
                if (hoofs > 0) host.Do("item Hoof " + hoofs);
                rei.isSprinting = false;
                s.momentum = momentum; s.overdrive = 0f; s.gooBoosting = goo;
                s.ampTimer = amp > 0 ? 5f : 0f; s.ampWaveTimer = amp > 1 ? 5f : 0f;
                rei.RecalculateStats();
            }
            finally { ReiConfig.Init(Rei.Example.Host.Plugin.Config); }
            Assert.Equal(rei.baseMoveSpeed * move, rei.moveSpeed, 2);
            Assert.Equal(attack, rei.attackSpeed, 3);
            Assert.Equal(rei.baseArmor + armor, rei.armor, 3);
        }

        [Fact]
        public void SkateMsg_ReadsBackFieldForField_AndOnlyANonAuthorityCopyAppliesIt()
        {
            var sent = new ReiNet.SkateMsg { body = new NetworkInstanceId(7), momentum = 200, overdrive = 9, flags = 13, events = 130, turn = -64,
                wallNormal = new UnityEngine.Vector3(1, 0, 0), wallPoint = new UnityEngine.Vector3(3, 4, 5), relayed = true };
            var w = new NetworkWriter(); sent.Serialize(w);
            var got = new ReiNet.SkateMsg(); got.Deserialize(new NetworkReader(w.ToArray()));
            Assert.Equal((sent.body.Value, sent.momentum, sent.overdrive, sent.flags, sent.events, sent.turn, sent.wallNormal, sent.wallPoint, sent.relayed),
                (got.body.Value, got.momentum, got.overdrive, got.flags, got.events, got.turn, got.wallNormal, got.wallPoint, got.relayed));

            using var host = World.SpawnAwake();
            host.Do("peer");
            var s = Skate(host.Rei); var copy = Skate(host.Peer);
            host.Do("move 0 0"); host.Do("wait 60");
            s.momentum = 1.2f; s.overdrive = 0.5f; s.turn = -0.5f; s.wallrunning = true; s.ampTimer = 0f; s.ampWaveTimer = 2f; s.grinding = true;
            ReiNet.SendSkate(s, host.Rei);
            Assert.Equal(1.2f, copy.momentum, 2);
            Assert.Equal(0.5f, copy.overdrive, 2);
            Assert.Equal(-0.5f, copy.turn, 2);
            Assert.Equal((true, true, 0f, 0.35f), (copy.wallrunning, copy.grinding, copy.ampTimer, copy.ampWaveTimer));
            Assert.Equal(1.2f, s.momentum);   // the sender's own copy is left alone
        }
    }
}
