/*
 * Boots the game with the plug-in loaded, checks that the ReiBody survivor, its name, its primary
 * skill's name and its config file exist, then spawns Rei and follows her Body state machine from
 * the wake-up state into the main state. The assembly attribute below turns off parallel test
 * runs, so the test classes run one at a time.
 */
using System.Linq;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rei.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsAndRei_WakesIntoMain()
        {
            World.Boot();
            var survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.cachedName == "ReiBody");
            Assert.Equal("Rei", Language.GetString(survivor.displayNameToken));
            Assert.Equal("Multitool Combo", Language.GetString(survivor.bodyPrefab.GetComponent<SkillLocator>().primary.skillDef.skillNameToken));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(World.ConfigDir, "com.Friend.ReiSolarAsh.cfg")));

            using var host = World.Spawn();
            var body = EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body");
            host.Do("wait 30");
            Assert.IsType<ReiWakeUp>(body.state);
            // The 330-frame wait and a forward move let the wake-up end; the main state is checked
            // 60 frames after the move.
            host.Do("wait 330");
            host.Do("move 0 1");
            host.Do("wait 60");
            Assert.IsType<ReiMain>(body.state);
        }
    }
}
