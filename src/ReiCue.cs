namespace EvriNia.Survivors.Rei
{
    // What Rei reacts to. The value indexes ReiLines.ByCue, so each cue with lines sits at its
    // group's index; cues without a group come after the last group.
    public enum ReiCue : byte
    {
        StageFirst, Stage, Loop, TeleStart, BossSpawn, Final, BossHalf, BossKill, TeleDone, EliteKill,
        RushStart, RushLow, RushFail, RushFinale, Fast,
        BigHit, LowHealth, Recovered, Revive, Death, Idle, Chest, ShrineFail, MultiKill, BigKill, GoodItem, LunarItem,
        Spawn, Heal, Parry, Finisher, Whiff
    }

    // Rei's effect palette: the colour ramps ReiFX builds its toon materials from.
    public enum Pal { Cyan, Magenta, Red, Blue, Pale, Pink, Mono, Warn }
}
