/*
 * Adds Rei's item display rules for three items, using Rule from ItemDisplaysBase. Each rule
 * places the item's own pickup model on a named child of her model, with a local position, a
 * rotation in degrees and a uniform scale.
 */
using System.Collections.Generic;
using EvriNia.Modules.Characters;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    // Items shown on Rei, on the children her model exposes (Chest, HandR).
    internal class HenryItemDisplays : ItemDisplaysBase
    {
        protected override void SetItemDisplayRules(List<ItemDisplayRuleSet.KeyAssetRuleGroup> rules)
        {
            rules.Add(Rule(RoR2Content.Items.Syringe, RoR2Content.Items.Syringe.pickupModelPrefab, "HandR",
                new Vector3(0f, 0.1f, 0.05f), new Vector3(0f, 0f, 90f), new Vector3(0.2f, 0.2f, 0.2f)));
            // Crowbar and JumpBoost share the Chest child and differ only by offset, rotation and
            // scale.
            rules.Add(Rule(RoR2Content.Items.Crowbar, RoR2Content.Items.Crowbar.pickupModelPrefab, "Chest",
                new Vector3(0f, 0.1f, -0.25f), new Vector3(0f, 90f, 45f), new Vector3(0.3f, 0.3f, 0.3f)));
            rules.Add(Rule(RoR2Content.Items.JumpBoost, RoR2Content.Items.JumpBoost.pickupModelPrefab, "Chest",
                new Vector3(0f, -0.2f, -0.2f), new Vector3(0f, 180f, 0f), new Vector3(0.4f, 0.4f, 0.4f)));
        }
    }
}
