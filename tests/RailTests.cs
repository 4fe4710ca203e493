/*
 * Tests grind rails from ReiRails as placed by the host's rail command. They cover a rail's tube
 * and bead meshes, boarding by grapple, travel along the rail at its speed, a boost and leaving by
 * jump. They also cover ride speed on flat, downhill and uphill rails, and catching a jumping body
 * onto a rail. Speed reads the current grind speed through Grinding.TryGetGrind, ignoring its
 * result and other outputs.
 */
using System.Globalization;
using System.Linq;
using EvriNia.Survivors.Rei;
using ReiRails;
using Xunit;

namespace Rei.Tests
{
    public class RailTests
    {
        static float Speed(RoR2.CharacterMotor m) { Grinding.TryGetGrind(m, out _, out float speed, out _); return speed; }

        [Fact]
        public void APlacedRail_IsDrawn_GrappledOnto_Ridden_Boosted_AndLeftByAJump()
        {
            using var host = World.SpawnAwake();
            var skate = host.Rei.GetComponent<ReiSkateController>(); var m = host.Rei.characterMotor;
            // The rail is a 300 m straight line at height 10, 30 m ahead, and it must be the only
            // one in GrindRail.All.
            host.Do("rail -150,10,30 150,10,30");
            var rail = GrindRail.All.Single();
            Assert.Equal(120, rail.transform.Find("Tube").GetComponent<UnityEngine.MeshFilter>().sharedMesh.vertexCount);   // 15 rings of 8
            Assert.Equal(32, rail.GetComponentsInChildren<UnityEngine.MeshRenderer>().Count(r => r.name == "Bead"));      // one each 9 m
            // The aim runs from the body to the rail's midpoint and is formatted with the
            // invariant culture, so the numbers reach the aim command with a period as the decimal
            // separator.
            var to = new UnityEngine.Vector3(0f, 10f, 30f) - host.Rei.transform.position;
            host.Do(string.Format(CultureInfo.InvariantCulture, "aim {0} {1} {2}", to.x, to.y, to.z));
            host.Do("press 2"); host.Do("wait 90");
            Assert.True(skate.grinding);
            // Closest returns the foot-to-rail distance and the position s along the rail; under
            // 0.5 m and at or above minSpeed means she is riding it.
            float at0 = rail.Closest(host.Rei.footPosition, out float s0, out _), speed = Speed(m);
            Assert.True(at0 < 0.5f && speed >= rail.minSpeed);
            host.Do("wait 30");
            // 30 frames is half a second, so the travel |s1 − s0| must be within 2 m of half the
            // speed; at 20 m/s that is 8 to 12 m.
            rail.Closest(host.Rei.footPosition, out float s1, out _);
            Assert.InRange(System.Math.Abs(s1 - s0), speed * 0.5f - 2f, speed * 0.5f + 2f);   // half a second along it at its speed
            speed = Speed(m);
            host.Do("press 3"); host.Do("wait 40");                    // a push (Boost Dash) boosts along the rail
            Assert.True(Speed(m) > speed + 4f);
            // A jump must end the grind within three frames and leave an upward velocity.
            host.Do("press jump"); host.Do("wait 3");
            Assert.False(skate.grinding);
            Assert.True(m.velocity.y > 0f);
        }

        // Cruise on the flat, faster downhill, slower uphill but never under minSpeed.
        [Theory]
        [InlineData(1, 1, 19.5f, 20.5f)]
        [InlineData(101, 1, 40f, 60f)]
        [InlineData(1, 101, 12f, 12f)]
        public void RideSpeed_FollowsTheSlope(int y0, int y1, float min, float max)
        {
            using var host = World.SpawnAwake();
            // Each rail runs 100 m along z; the rows give flat (y 1 to 1), downhill (101 to 1) and
            // uphill (1 to 101).
            host.Do($"rail 0,{y0},10 0,{y1},110");
            var rail = GrindRail.All.Single();
            host.Do($"tp 0 {y0} 10");
            // The motor is attached at s 0 with a speed of 20, and after 180 frames (3 s) it must
            // still be grinding with a speed in the row's range.
            Grinding.AttachTo(host.Rei.characterMotor, rail, 0f, 20f);
            host.Do("wait 180");
            Assert.True(Grinding.IsGrinding(host.Rei.characterMotor));
            Assert.InRange(Speed(host.Rei.characterMotor), min, max);
        }

        // The PreMove hook takes an airborne motor that comes near a rail; a rail of a single point is never ridden.
        [Theory]
        [InlineData("rail 0,0.5,5 0,0.5,200", true)]
        [InlineData("rail 0,0.5,20", false)]
        public void AJumpOntoARail_IsCaught_UnlessTheRailIsOnePoint(string rail, bool rides)
        {
            using var host = World.SpawnAwake();
            // The body skates forward for half a second, jumps and has 150 frames to land; the
            // second row's rail is a single point and must not be ridden.
            foreach (var c in new[] { rail, "move 0 1", "wait 30", "press jump", "wait 150" }) host.Do(c);
            Assert.Equal(rides, host.Rei.GetComponent<ReiSkateController>().grinding);
            Assert.Equal(rides, Grinding.IsGrinding(host.Rei.characterMotor));
        }
    }
}
