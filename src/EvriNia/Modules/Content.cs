/*
 * Holds static lists that setup code fills through the Add and CreateAndAdd methods; ContentPacks
 * copies each list into the content pack when the game asks. Nothing is removed, and only entity
 * states are checked for repeats, so any other object added twice is listed twice.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Modules
{
    // Everything the plug-in adds to the game, collected here until ContentPacks hands it over.
    internal static class Content
    {
        /// <summary>
        /// The lists are open to the whole assembly, so anything added to them directly also
        /// reaches the pack.
        /// </summary>
        internal static List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static List<GameObject> masterPrefabs = new List<GameObject>();
        internal static List<GameObject> projectilePrefabs = new List<GameObject>();
        internal static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static List<SkillDef> skillDefs = new List<SkillDef>();
        internal static List<Type> entityStates = new List<Type>();
        internal static List<BuffDef> buffDefs = new List<BuffDef>();
        internal static List<EffectDef> effectDefs = new List<EffectDef>();
        internal static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab) => bodyPrefabs.Add(bodyPrefab);
        internal static void AddMasterPrefab(GameObject masterPrefab) => masterPrefabs.Add(masterPrefab);
        internal static void AddProjectilePrefab(GameObject projectilePrefab) => projectilePrefabs.Add(projectilePrefab);
        internal static void AddSurvivorDef(SurvivorDef survivorDef) => survivorDefs.Add(survivorDef);
        internal static void AddSkillFamily(SkillFamily skillFamily) => skillFamilies.Add(skillFamily);
        internal static void AddSkillDef(SkillDef skillDef) => skillDefs.Add(skillDef);

        internal static void AddEntityState(Type entityState)
        {
            // HenrySurvivor lists every state once, but a repeat must not reach the catalog twice.
            if (!entityStates.Contains(entityState)) entityStates.Add(entityState);
        }

        /// <summary>
        /// Creates, fills and queues the BuffDef in one step; the caller keeps the returned def for
        /// applying the buff later.
        /// </summary>
        internal static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;
            buffDefs.Add(buffDef);
            return buffDef;
        }

        internal static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // An EffectDef is built with new around its prefab rather than through
            // ScriptableObject.CreateInstance.
            EffectDef effectDef = new EffectDef(effectPrefab);
            effectDefs.Add(effectDef);
            return effectDef;
        }

        internal static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef soundDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            soundDef.eventName = eventName;
            networkSoundEventDefs.Add(soundDef);
            return soundDef;
        }
    }
}
