/*
 * Builds an AI master for the given body, so the body can be driven without a player. It clones a
 * base-game monster master, loaded synchronously by address, and points the clone at the body. It
 * then swaps the clone's skill drivers for five configured through AddDriver and registers the
 * prefab with Content. Init does all of this in one call and needs nothing set up beforehand
 * except the body prefab.
 */
using EvriNia.Modules;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EvriNia.Survivors.Henry
{
    // The master that drives Rei when no player does (Vengeance, Goobo and the like).
    internal static class HenryAI
    {
        internal static void Init(GameObject bodyPrefab, string masterName)
        {
            // WaitForCompletion blocks until the template prefab is loaded, so the clone below is
            // made from a ready asset rather than a pending handle.
            GameObject template = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
            GameObject master = PrefabAPI.InstantiateClone(template, masterName, true);
            CharacterMaster characterMaster = master.GetComponent<CharacterMaster>();
            // Adds a CharacterMaster only when the clone has none, so the bodyPrefab assignment
            // below always has a component to write to.
            if (!characterMaster) characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = bodyPrefab;

            // Commando's drivers give way to Rei's, tried in this order each think.
            foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>())
                Object.DestroyImmediate(driver);
            // Distances are min and max to the current enemy. For example, at a distance of 10,
            // Needle's window of 0 to 15 fits. Grapple (12 to 45) and Combo (0 to 6) do not.
            AddDriver(master, "Needle", SkillSlot.Special, 0f, 15f, false);
            AddDriver(master, "Grapple", SkillSlot.Secondary, 12f, 45f, true);
            AddDriver(master, "Combo", SkillSlot.Primary, 0f, 6f, false);
            AddDriver(master, "Boost", SkillSlot.Utility, 8f, 30f, true);
            // Chase uses no skill and its range has no upper bound, so it fits any distance the
            // others leave. It is also the only driver without the line-of-sight requirement set
            // in AddDriver.
            AddDriver(master, "Chase", SkillSlot.None, 0f, float.PositiveInfinity, true);

            Content.AddMasterPrefab(master);
        }

        private static void AddDriver(GameObject master, string driverName, SkillSlot skillSlot, float minDistance, float maxDistance, bool sprint)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = driverName;
            driver.skillSlot = skillSlot;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            // Only drivers that fire a skill need the enemy in line of sight; the skill-less
            // driver stays selectable when the enemy is out of view.
            driver.selectionRequiresTargetLoS = skillSlot != SkillSlot.None;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.shouldSprint = sprint;
        }
    }
}
