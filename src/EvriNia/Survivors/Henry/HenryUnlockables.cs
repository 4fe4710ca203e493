using RoR2;

namespace EvriNia.Survivors.Henry
{
    internal static class HenryUnlockables
    {
        // Null unless an unlock is registered: Rei is playable from the start.
        internal static UnlockableDef characterUnlockableDef = null;
    }
}
