/*
 * Builds one survivor in a fixed order. It loads the bundle, clones the game's CommandoBody prefab
 * and copies the BodyInfo stats onto it. It then swaps in the bundle's model with its renderers
 * and hurtboxes, copies the bare model for the lobby, attaches item displays, and queues a
 * SurvivorDef and the body in Content. Initialize records the subclass as the static instance
 * before any of this, so code reached during setup can already find it.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace EvriNia.Modules.Characters
{
    // Builds a survivor from the game's body and the model in the asset bundle. The subclass
    // names the parts, and sets up the state machines, skills, skins and AI itself.
    public abstract class SurvivorBase<T> where T : SurvivorBase<T>
    {
        /// <summary>
        /// Each closed generic type has its own static, so there is one instance per subclass; a
        /// second Initialize overwrites it.
        /// </summary>
        public static T instance { get; private set; }

        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }
        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }
        public abstract ItemDisplaysBase itemDisplays { get; }

        /// <summary>
        /// These are set by InitializeCharacter, so they stay null until it has run.
        /// </summary>
        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }
        public abstract GameObject displayPrefab { get; protected set; }

        public virtual void Initialize()
        {
            instance = this as T;
            InitializeCharacter();
        }

        public virtual void InitializeCharacter()
        {
            // The bundle first: bodyInfo reads assets from it.
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            BodyInfo info = bodyInfo;

            // WaitForCompletion blocks until the template has loaded, so the whole build runs
            // within one call.
            GameObject template = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            // true registers the clone for networking under bodyName, which a spawnable body
            // prefab needs.
            bodyPrefab = PrefabAPI.InstantiateClone(template, bodyName, true);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            ApplyBodyInfo(prefabCharacterBody, info);

            // The cloned body's own model gives way to ours, under the same model base.
            GameObject modelPrefab = assetBundle.LoadAsset<GameObject>(modelPrefabName);
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // DestroyImmediate removes the old model at once, so it is gone before the new one is
            // parented in its place; a plain Destroy would wait for the frame's end.
            if (modelLocator.modelTransform) Object.DestroyImmediate(modelLocator.modelTransform.gameObject);
            characterModelObject = Object.Instantiate(modelPrefab);
            characterModelObject.name = modelPrefabName;
            // The model falls back to the body root when there is no model base; false keeps the
            // model's local position instead of its world one.
            characterModelObject.transform.SetParent(modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : bodyPrefab.transform, false);
            modelLocator.modelTransform = characterModelObject.transform;
            prefabCharacterModel = SetupCharacterModel(characterModelObject);
            prefabCharacterModel.body = prefabCharacterBody;
            // This must follow SetupCharacterModel, which ensures the ChildLocator that
            // SetupHurtBoxes uses to find MainHurtbox.
            SetupHurtBoxes(characterModelObject, bodyPrefab.GetComponent<HealthComponent>());

            // The lobby shows a copy of the bare model.
            displayPrefab = PrefabAPI.InstantiateClone(modelPrefab, displayPrefabName, false);
            SetupCharacterModel(displayPrefab);

            // Item displays go on the body's model only; the lobby copy gets none.
            if (itemDisplays != null) itemDisplays.SetItemDisplays(prefabCharacterModel);

            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.cachedName = bodyName;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = info.bodyColor;
            // Each token is the prefix plus a fixed suffix: prefix X_ gives X_NAME, X_DESCRIPTION,
            // X_OUTRO_FLAVOR and X_OUTRO_FAILURE, and each needs text added through Language.
            survivorDef.displayNameToken = survivorTokenPrefix + "NAME";
            survivorDef.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = info.sortPosition;
            survivorDef.unlockableDef = characterUnlockableDef;

            // These are only queued here; the game receives them when ContentPacks builds the
            // pack.
            Content.AddCharacterBodyPrefab(bodyPrefab);
            Content.AddSurvivorDef(survivorDef);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();

        private static void ApplyBodyInfo(CharacterBody body, BodyInfo info)
        {
            body.baseNameToken = info.bodyNameToken;
            body.subtitleNameToken = info.subtitleNameToken;
            body.portraitIcon = info.characterPortrait;
            body.bodyColor = info.bodyColor;
            body.defaultCrosshairPrefab = info.crosshair;
            body.preferredPodPrefab = info.podPrefab;

            body.baseMaxHealth = info.maxHealth;
            // The per-level gain is a share of the base: 100 health with growth 0.3 gains 30 per
            // level.
            body.levelMaxHealth = info.maxHealth * info.healthGrowth;
            body.baseRegen = info.healthRegen;
            body.levelRegen = info.healthRegen * info.regenGrowth;
            body.baseArmor = info.armor;
            body.baseDamage = info.damage;
            body.levelDamage = info.damage * info.damageGrowth;
            body.baseAttackSpeed = info.attackSpeed;
            body.baseCrit = info.crit;
            body.baseMoveSpeed = info.moveSpeed;
            body.baseAcceleration = info.acceleration;
            body.baseJumpPower = info.jumpPower;
            body.baseJumpCount = info.jumpCount;
        }

        // A CharacterModel (and ChildLocator) on the model, its renderers found by child name.
        private CharacterModel SetupCharacterModel(GameObject model)
        {
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            // Found or added, so a bundle model that already carries these keeps its own settings.
            if (!childLocator) childLocator = model.AddComponent<ChildLocator>();
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = model.AddComponent<CharacterModel>();

            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (CustomRendererInfo custom in customRendererInfos)
            {
                // A missing child or renderer is only warned about and skipped, so the model still
                // builds with fewer renderers.
                Transform child = childLocator.FindChild(custom.childName);
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer) { Log.Warning("[Rei] no renderer at child " + custom.childName + " of " + model.name); continue; }
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = Materials.ConvertDefaultShaderToHopoo(renderer.sharedMaterial),
                    defaultShadowCastingMode = ShadowCastingMode.On
                });
            }
            // This replaces any renderer list the model came with.
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return characterModel;
        }

        // The model's hurtboxes (or its MainHurtbox child) become one group that damages the body.
        private static void SetupHurtBoxes(GameObject model, HealthComponent healthComponent)
        {
            List<HurtBox> hurtBoxes = new List<HurtBox>(model.GetComponentsInChildren<HurtBox>(true));
            Transform main = model.GetComponent<ChildLocator>().FindChild("MainHurtbox");
            // The MainHurtbox child is used only when the model has no HurtBox at all, inactive
            // ones included.
            if (hurtBoxes.Count == 0 && main) hurtBoxes.Add(main.gameObject.AddComponent<HurtBox>());
            if (hurtBoxes.Count == 0) { Log.Error("[Rei] " + model.name + " has no hurtbox"); return; }

            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            if (!group) group = model.AddComponent<HurtBoxGroup>();
            for (int i = 0; i < hurtBoxes.Count; i++)
            {
                hurtBoxes[i].healthComponent = healthComponent;
                hurtBoxes[i].hurtBoxGroup = group;
                // The first hurtbox is both bullseye and main; for hurtboxes already on the model,
                // that is the first one GetComponentsInChildren returned.
                hurtBoxes[i].isBullseye = i == 0;
            }
            group.hurtBoxes = hurtBoxes.ToArray();
            group.mainHurtBox = hurtBoxes[0];
        }
    }
}
