using EntityStates;
using RoR2;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // The opening arrival: in the first five seconds of the first stage you get the wake-up
    // sequence; every other spawn gets the plain teleporter intro.
    public class ReiArrival : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var run = RoR2.Run.instance;
            // The wake-up needs a run, no stage cleared, and under 5 s on the run stopwatch. With
            // no run instance it falls to the teleporter intro.
            bool arrival = run && run.stageClearCount == 0 && run.GetRunStopwatch() < 5f;
            outer.SetNextState(arrival ? new ReiWakeUp() : (EntityState)new EntityStates.SpawnTeleporterState());
        }
    }
}
