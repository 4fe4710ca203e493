/*
 * Turns the rules a subclass writes into a fresh ItemDisplayRuleSet and sets it on a
 * CharacterModel. SetItemDisplays calls SetItemDisplayRules once, then copies the collected list
 * into the set's array.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules.Characters
{
    // Where items show on the character: a subclass lists the rules, this builds the rule set.
    public abstract class ItemDisplaysBase
    {
        public void SetItemDisplays(CharacterModel characterModel)
        {
            List<ItemDisplayRuleSet.KeyAssetRuleGroup> rules = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            SetItemDisplayRules(rules);
            ItemDisplayRuleSet ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            // The set is named "idrs" plus the model's name; each call builds a new set and
            // replaces the one the model had.
            ruleSet.name = "idrs" + characterModel.name;
            ruleSet.keyAssetRuleGroups = rules.ToArray();
            characterModel.itemDisplayRuleSet = ruleSet;
        }

        protected abstract void SetItemDisplayRules(List<ItemDisplayRuleSet.KeyAssetRuleGroup> rules);

        // One item shown as a prefab parented to a child of the model.
        protected static ItemDisplayRuleSet.KeyAssetRuleGroup Rule(Object keyAsset, GameObject prefab, string childName, Vector3 position, Vector3 angles, Vector3 scale)
        {
            return new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                keyAsset = keyAsset,
                displayRuleGroup = new DisplayRuleGroup
                {
                    rules = new[]
                    {
                        new ItemDisplayRule
                        {
                            // ParentedPrefab puts a copy of the prefab under the named child, at
                            // the given local position, angles and scale.
                            ruleType = ItemDisplayRuleType.ParentedPrefab,
                            followerPrefab = prefab,
                            childName = childName,
                            localPos = position,
                            localAngles = angles,
                            localScale = scale
                        }
                    }
                }
            };
        }
    }
}
