using EntityStates;
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Henry
{
    public class HenrySurvivor : SurvivorBase<HenrySurvivor>
    {
        /// <summary>
        /// Some tokens in this file spell this prefix out literally instead of
        /// building on it, so changing the value here means changing those strings as well.
        /// </summary>
        public const string HENRY_PREFIX = "TORTAZO_REI_";

        //used when building your character using the prefab you authored and the CustomRendererInfos you define
        public override string assetBundleName => "reibundle"; //name of your assetbundle file found in Resources/assetbundle/ where your character prefab + assets are expected to be

        //the name of the prefab we will create for you. make sure this does not conflict with other prefab names
        public override string bodyName => "ReiBody";

        //name of the ai master for vengeance and goobo. dont worry about this if you dont know what it is
        public override string masterName => "ReiMonsterMaster";

        //the names of the prefabs you set up in unity that we will use to build your character
        public override string modelPrefabName => "mdlRei";
        public override string displayPrefabName => "ReiDisplay";

        //name of the survivor token (NOT the human readable name. that is in the tokens). cannot contain any special characters.
        public override string survivorTokenPrefix => HENRY_PREFIX;

        //basic info defined for your survivor, such as their health, damage, speed, etc
        //unique things are the assigned color, the character model portrait, sort position in the lobby, and the crosshair
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = "TORTAZO_REI_NAME",
            subtitleNameToken = "TORTAZO_REI_SUBTITLE",
            //load the portrait by name; if it's missing, fall back to Henry's icon
            characterPortrait = (ReiIcons.Tex("texReiIcon")
                ?? assetBundle.LoadAsset<Texture>("texHenryIcon")),
            bodyColor = new Color(0.00f, 0.85f, 1.00f), // electric cyan
            sortPosition = 100, //where he appears in the lobby scrollers

            //please use asset.LoadCrosshair for the crosshair instead of unity's LoadAsset - it will be significantly easier to use any mod crosshairs
            crosshair = Asset.LoadCrosshair("Standard"),

            //if you do not want to use the same crosshair all the time, you can write your own code to decide which crosshair to assign in ModifyPrefab()

            podPrefab = null, //the pod the character spawns in

            //tweak these if you want
            maxHealth = 110f,
            healthRegen = 1.5f,
            armor = 10f,
            moveSpeed = 5.8f,
            jumpCount = 2
        };

        //list of the renderers on the model, found by child name
        public override CustomRendererInfo[] customRendererInfos => new CustomRendererInfo[]
        {
            new CustomRendererInfo
            {
                // Each childName must match a child the model exposes under that name, so renaming
                // a mesh in the prefab means renaming it here.
                childName = "ReiBody"
            },
            new CustomRendererInfo
            {
                childName = "ReiHead"
            },
            new CustomRendererInfo
            {
                childName ="ReiHair"
            },
            new CustomRendererInfo
            {
                childName = "ReiCape"
            },
            new CustomRendererInfo
            {
                childName = "ReiSuitLights"
            },
            new CustomRendererInfo
            {
                childName="ReiEnergy"
            },
            new CustomRendererInfo
            {
                childName = "ReiMultitoolStatic"
            }
        };

        public override UnlockableDef characterUnlockableDef => HenryUnlockables.characterUnlockableDef;

        public override ItemDisplaysBase itemDisplays => new HenryItemDisplays();

        //set in base class
        public override AssetBundle assetBundle { get; protected set; }
        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void InitializeCharacter()
        {
            // Runs before base.InitializeCharacter, so the config entries are bound before any of
            // the character setup below runs.
            ReiConfig.Init(HenryPlugin.instance.Config);

            base.InitializeCharacter();

            HenryTokens.Init();

            // Must follow base.InitializeCharacter, which is where assetBundle is assigned. It
            // must also precede AdditionalBodySetup, which reads ReiAssets.trackingIndicator.
            ReiAssets.Init(assetBundle);

            // A failure here is logged instead of thrown, so the skills, skins and hooks below are
            // still set up.
            try { ReiGlint.InitVisual(); }
            catch (System.Exception e) { Log.Error("[Rei] glint visual failed: " + e); }

            // This list covers every state referenced in this file: the Body machine's main and
            // initial states, the death state, and each skill's activation state. A state newly
            // used there needs a line here too.
            Content.AddEntityState(typeof(ReiMain));
            Content.AddEntityState(typeof(ReiArrival));
            Content.AddEntityState(typeof(ReiWakeUp));
            Content.AddEntityState(typeof(ReiWakeRecover));
            Content.AddEntityState(typeof(ReiDeath));
            Content.AddEntityState(typeof(ReiCombo));
            Content.AddEntityState(typeof(ReiFireHook));
            Content.AddEntityState(typeof(ReiGrapple));
            Content.AddEntityState(typeof(NeedleStab));
            Content.AddEntityState(typeof(BoostDash));
            Content.AddEntityState(typeof(ReiVolley));
            Content.AddEntityState(typeof(ReiCrescentWave));
            Content.AddEntityState(typeof(ReiCrescentWaveThrow));
            Content.AddEntityState(typeof(GooBoost));
            Content.AddEntityState(typeof(RemnantFinale));
            Content.AddEntityState(typeof(EchoRush));
            Content.AddEntityState(typeof(NeedleFlurry));
            Content.AddEntityState(typeof(RemnantZip));

            // Order matters: the state machines must exist before the skills, whose defs name
            // "Body", "Weapon", "Weapon2" and "GooBoost" as activation machines. Skins follow
            // skills, and hooks come last, once the prefab is complete.
            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();

            AdditionalBodySetup();

            AddHooks();
        }

        private void AdditionalBodySetup()
        {
            AddHitboxes();
            bodyPrefab.AddComponent<ReiSkateController>();

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // The death state is replaced only when the cloned body has a death behaviour. Without
            // one, ReiDeath is never used on death.
            if (deathBehavior)
            {
                deathBehavior.deathState = new EntityStates.SerializableEntityStateType(typeof(ReiDeath));
            }
            // OR keeps whatever flags the body already had and only adds fall damage immunity.
            bodyPrefab.GetComponent<CharacterBody>().bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;

            bodyPrefab.AddComponent<ReiReactions>();
            bodyPrefab.AddComponent<ReiChatter>();
            bodyPrefab.AddComponent<ReiKills>();
            bodyPrefab.AddComponent<ReiGoo>();
            bodyPrefab.AddComponent<ReiRemnantRush>();
            bodyPrefab.AddComponent<ReiEcho>();

            HuntressTracker tracker = bodyPrefab.AddComponent<HuntressTracker>();
            // The tracker picks targets within 50 m and 25° of aim. At a frequency of 10, it
            // re-picks every 0.1 s.
            tracker.maxTrackingDistance = 50f;
            tracker.maxTrackingAngle = 25f;
            tracker.trackerUpdateFrequency = 10f;
            // Falls back to the stock Huntress indicator when the bundle did not provide one.
            tracker.trackingPrefab = ReiAssets.trackingIndicator
                ? ReiAssets.trackingIndicator
                : LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");

            prefabCharacterModel.gameObject.AddComponent<ReiSmokeHair>();
            prefabCharacterModel.gameObject.AddComponent<ReiBlade>();
            // Added only when the model has an Animator on the same object.
            if (prefabCharacterModel.GetComponent<Animator>())
                prefabCharacterModel.gameObject.AddComponent<ReiRootMotionSink>();
            prefabCharacterModel.gameObject.AddComponent<ReiCapePhysics>();

            // The display prefab gets only the hair and cape effects, and only when a display
            // prefab was built.
            if (displayPrefab) displayPrefab.AddComponent<ReiSmokeHair>();
            if (displayPrefab) displayPrefab.AddComponent<ReiCapePhysics>();
        }

        //set up the hitbox group used by the melee attacks
        public void AddHitboxes()
        {
            Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", "SwordHitbox");
        }

        public override void InitializeEntityStateMachines()
        {
            //clear existing state machines from your cloned body (probably commando)
            //omit all this if you want to just keep theirs
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            //the main "Body" state machine has some special properties
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(ReiMain), typeof(ReiArrival));
            // Kept in step with the initial state passed to the Body machine on the line above, so
            // a freshly spawned body starts in ReiArrival.
            bodyPrefab.GetComponent<CharacterBody>().preferredInitialStateType = new EntityStates.SerializableEntityStateType(typeof(ReiArrival));

            // These names must match activationStateMachineName in the skill defs below. Both
            // primaries use "Weapon". Crescent Wave and Echo Rush share "Weapon2", so one of them
            // replaces the other when activated. The grapple, dash, needle and remnant strike all
            // run on "Body".
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2", null, null, true, true);
            Prefabs.AddEntityStateMachine(bodyPrefab, "Hook", null, null, true, true);
            // GooBoost gets a machine of its own so it can run alongside whatever state "Body" is
            // in, such as a dash.
            Prefabs.AddEntityStateMachine(bodyPrefab, "GooBoost", null, null, true, true);
        }

        #region skills
        //set up all of your skills
        public override void InitializeSkills()
        {
            // Clears the skill slots inherited from the cloned body before adding this character's
            // own slots.
            Skills.ClearGenericSkills(bodyPrefab);
            //add our own
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "TORTAZO_REI_PASSIVE_NAME",
                skillDescriptionToken = "TORTAZO_REI_PASSIVE_DESCRIPTION",

                icon = ReiIcons.Sprite("texReiPassive", assetBundle.LoadAsset<Sprite>("texPassiveIcon")),
            };
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();
        }

        private void AddPassiveSkill()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "TORTAZO_REI_PASSIVE_NAME",
                skillDescriptionToken = "TORTAZO_REI_PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_STUNNING",

                icon = assetBundle.LoadAsset<Sprite>("texPassiveIcon"),
            };
            GenericSkill passiveSkill = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "PassiveSkill", false);
            SkillDef passiveSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HenryPassive",
                skillNameToken = HENRY_PREFIX + "PASSIVE_NAME",

                skillDescriptionToken = HENRY_PREFIX + "PASSIVE_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },

                skillIcon = assetBundle.LoadAsset<Sprite>("texPassiveIcon"),
            });
            Skills.AddSkillsToFamily(passiveSkill.skillFamily, passiveSkillDef);
        }

        //skillslot is what slot it goes into
        //the first skilldef in a family is the default, the rest are its variants
        private void AddPrimarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary, false);

            // DEFAULT primary: a 3-hit nunchaku combo.
            SteppedSkillDef slashSkillDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            (
                "ReiCombo",
                HENRY_PREFIX + "PRIMARY_SLASH_NAME",
                HENRY_PREFIX + "PRIMARY_SLASH_DESCRIPTION",
                ReiIcons.Sprite("texReiPrimary", assetBundle.LoadAsset<Sprite>("texPrimaryIcon")),
                new EntityStates.SerializableEntityStateType(typeof(ReiCombo)),
                "Weapon",
                true
            ));
            // Three steps cycle 0, 1, 2. If the skill is not used again within 0.25 s of a step
            // ending, the next use starts back at step 0.
            slashSkillDef.stepCount = 3;
            slashSkillDef.stepGraceDuration = 0.25f;

            // ALT primary: the volley, also in 3 steps.
            SteppedSkillDef volleySkillDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            (
                "ReiVolley",
                HENRY_PREFIX + "PRIMARY_VOLLEY_NAME",
                HENRY_PREFIX + "PRIMARY_VOLLEY_DESCRIPTION",
                ReiIcons.Sprite("texReiPrimaryAlt", ReiIcons.Sprite("texReiPrimary", assetBundle.LoadAsset<Sprite>("texPrimaryIcon"))),
                new EntityStates.SerializableEntityStateType(typeof(ReiVolley)),
                "Weapon",
                true
            ));
            volleySkillDef.stepCount = 3;
            // The volley allows 0.4 s between shots before its sequence resets, more than the 0.25
            // s of the combo.
            volleySkillDef.stepGraceDuration = 0.4f;

            // The first def passed is the default, and the second is its variant.
            Skills.AddPrimarySkills(bodyPrefab, slashSkillDef, volleySkillDef);
        }

        // Secondary slot: the grapple (default) and the alt Crescent Wave
        private void AddSecondarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary, false);

            // DEFAULT secondary: the grapple.
            SkillDef grappleSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiGrapple",
                skillNameToken = HENRY_PREFIX + "SECONDARY_GUN_NAME",
                skillDescriptionToken = HENRY_PREFIX + "SECONDARY_GUN_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiSecondary", assetBundle.LoadAsset<Sprite>("texSecondaryIcon")),
                activationState = new EntityStates.SerializableEntityStateType(typeof(ReiGrapple)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                baseRechargeInterval = 7f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            // ALT secondary: the Crescent Wave, on a 5 s cooldown.
            SkillDef waveSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiCrescentWave",
                skillNameToken = HENRY_PREFIX + "SECONDARY_WAVE_NAME",
                skillDescriptionToken = HENRY_PREFIX + "SECONDARY_WAVE_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiSecondaryAlt", ReiIcons.Sprite("texReiSecondary", assetBundle.LoadAsset<Sprite>("texSecondaryIcon"))),
                activationState = new EntityStates.SerializableEntityStateType(typeof(ReiCrescentWave)),
                activationStateMachineName = "Weapon2",
                interruptPriority = EntityStates.InterruptPriority.Skill,
                baseRechargeInterval = 5f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                fullRestockOnAssign = true,
                mustKeyPress = true,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            Skills.AddSecondarySkills(bodyPrefab, grappleSkillDef, waveSkillDef);
        }

        // Utility slot: BOOST DASH (default) + GooBoost (alt)
        private void AddUtilitySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility, false);

            // Dash: 3 stocks. forceSprintDuringState makes it a true dash.
            SkillDef boostSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiBoostDash",
                skillNameToken = HENRY_PREFIX + "UTILITY_ROLL_NAME",
                skillDescriptionToken = HENRY_PREFIX + "UTILITY_ROLL_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiUtility", assetBundle.LoadAsset<Sprite>("texUtilityIcon")),
                activationState = new EntityStates.SerializableEntityStateType(typeof(BoostDash)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                baseRechargeInterval = 7f,
                baseMaxStock = 3,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = true,
            });

            // ALT utility: GooBoost, on its own state machine and at no stock cost.
            SkillDef gooBoostSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiGooBoost",
                skillNameToken = HENRY_PREFIX + "UTILITY_GOOBOOST_NAME",
                skillDescriptionToken = HENRY_PREFIX + "UTILITY_GOOBOOST_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiUtilityAlt", ReiIcons.Sprite("texReiUtility", assetBundle.LoadAsset<Sprite>("texUtilityIcon"))),
                activationState = new EntityStates.SerializableEntityStateType(typeof(GooBoost)),
                activationStateMachineName = "GooBoost",
                interruptPriority = EntityStates.InterruptPriority.Any,
                baseRechargeInterval = 0.5f,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 0,
                stockToConsume = 0,
                fullRestockOnAssign = true,
                mustKeyPress = true,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = true
            });

            // boostSkillDef first so the default is the DASH; the GooBoost is its variant.
            Skills.AddUtilitySkills(bodyPrefab, boostSkillDef, gooBoostSkillDef);
        }

        // Special slot: the needle (default) + the Echo Rush (alt)
        private void AddSpecialSkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special, false);

            // DEFAULT special: the needle stab, on a 9 s cooldown.
            SkillDef stabSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiNeedle",
                skillNameToken = "TORTAZO_REI_SPECIAL_BOMB_NAME",
                skillDescriptionToken = "TORTAZO_REI_SPECIAL_BOMB_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiSpecial", assetBundle.LoadAsset<Sprite>("texSpecialIcon")),
                activationState = new EntityStates.SerializableEntityStateType(typeof(NeedleStab)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                baseMaxStock = 1,
                baseRechargeInterval = 9f,
                isCombatSkill = true,
                mustKeyPress = false,
                cancelSprintingOnActivation = false,
            });

            // the remnant strike: its skilldef is stored on ReiRemnantRush.strikeSkillDef
            // so that component can hand it out; it is not added to any family here.
            ReiRemnantRush.strikeSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiRemnantStrike",
                skillNameToken = HENRY_PREFIX + "SPECIAL_STRIKE_NAME",
                skillDescriptionToken = HENRY_PREFIX + "SPECIAL_STRIKE_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiSpecialStrike", ReiIcons.Sprite("texReiSpecial", assetBundle.LoadAsset<Sprite>("texSpecialIcon"))),
                activationState = new EntityStates.SerializableEntityStateType(typeof(RemnantZip)),
                activationStateMachineName = "Body",
                interruptPriority = EntityStates.InterruptPriority.PrioritySkill,
                baseMaxStock = 1,
                baseRechargeInterval = 0.5f,
                isCombatSkill = true,
                mustKeyPress = true,
                fullRestockOnAssign = true,
                cancelSprintingOnActivation = false,
                canceledFromSprinting = false,
            });

            // ALT special: the ECHO RUSH — a 16 s-cooldown special.
            SkillDef echoSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "ReiEchoRush",
                skillNameToken = HENRY_PREFIX + "SPECIAL_ECHO_NAME",
                skillDescriptionToken = HENRY_PREFIX + "SPECIAL_ECHO_DESCRIPTION",
                skillIcon = ReiIcons.Sprite("texReiSpecialEcho", ReiIcons.Sprite("texReiSpecial", assetBundle.LoadAsset<Sprite>("texSpecialIcon"))),
                activationState = new EntityStates.SerializableEntityStateType(typeof(EchoRush)),
                activationStateMachineName = "Weapon2",
                interruptPriority = EntityStates.InterruptPriority.Any,
                baseMaxStock = 1,
                baseRechargeInterval = ReiEcho.Cooldown,
                isCombatSkill = false,
                mustKeyPress = true,
                cancelSprintingOnActivation = false,
                canceledFromSprinting = false,
            });

            Skills.AddSpecialSkills(bodyPrefab, stabSkillDef, echoSkillDef);
        }
        #endregion skills

        #region skins
        //use this to define each skin the prefab will have, as well as how they should look
        public override void InitializeSkins()
        {
            ModelSkinController skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            ChildLocator childLocator = prefabCharacterModel.GetComponent<ChildLocator>();

            CharacterModel.RendererInfo[] defaultRendererinfos = prefabCharacterModel.baseRendererInfos;

            List<SkinDef> skins = new List<SkinDef>();

            // Created first so it sits at index 0, the skin used when no other is chosen.
            SkinDef defaultSkin = Skins.CreateSkinDef(
                "DEFAULT_SKIN", ReiSkins.Icon("Default"),
                defaultRendererinfos, prefabCharacterModel.gameObject);
            skins.Add(defaultSkin);

            #region Mastery
            // Additional skins are added by ReiSkins.Add.
            try { ReiSkins.Add(skins, prefabCharacterModel, childLocator, defaultSkin); }
            catch (System.Exception e) { Log.Error("[Rei] skins failed: " + e); }

            // Runs outside the try, so the skin tokens are registered even when ReiSkins.Add threw
            // partway.
            ReiSkins.Tokens();
            #endregion

            // Assigned only after every skin has been added, because the list is copied to an
            // array here.
            skinController.skins = skins.ToArray();

            // Display prefab needs its own ModelSkinController so the same
            // skin set appears in the character-select viewport. Its
            // baseRendererInfos are remapped by name against the display's renderers.
            if (displayPrefab)
            {
                var displayCM = displayPrefab.GetComponent<CharacterModel>();
                if (displayCM)
                {
                    // The true argument includes inactive children, so renderers hidden by default
                    // can still be matched.
                    var displayRenderers = displayPrefab.GetComponentsInChildren<Renderer>(true);
                    var srcInfos = displayCM.baseRendererInfos;
                    // Each base renderer is re-pointed to the display renderer with the same name.
                    // Array.Find takes the first match when names repeat. Entries with no
                    // renderer, or with no match, keep what they had.
                    for (int i = 0; i < srcInfos.Length; i++)
                    {
                        string n = srcInfos[i].renderer ? srcInfos[i].renderer.name : null;
                        var match = n == null ? null : System.Array.Find(displayRenderers, r => r.name == n);
                        if (match) srcInfos[i].renderer = match;
                    }
                    // RendererInfo is a struct, so the edits above went into the array elements.
                    // Assigning the array back makes sure the model holds the edited copy.
                    displayCM.baseRendererInfos = srcInfos;
                }
                var displayskinController = displayPrefab.GetComponent<ModelSkinController>();
                if (!displayskinController) displayskinController = displayPrefab.AddComponent<ModelSkinController>();
                // The display uses the very same SkinDef array as the body, so a lobby skin index
                // picks the matching in-game skin.
                displayskinController.skins = skinController.skins;
            }
        }
        #endregion skins

        //character master is what governs the AI of your character when it is not controlled by a player (artifact of vengeance, goobo, misc.)
        public override void InitializeCharacterMaster()
        {
            HenryAI.Init(bodyPrefab, masterName);
        }

        //add hooks for how your character interacts with the rest of the game and regarding your character specifically
        private void AddHooks()
        {
            // Subscribed once per InitializeCharacter call. A second call would add the stat
            // bonuses twice.
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            ReiSkateController.HookStats();
            ReiReactions.Hook();
            ReiChatter.Hook();
            ReiKills.Hook();
            ReiGlint.Hook();
            ReiGoo.Hook();
            ReiEcho.Hook();
            ReiAnimGuard.Hook();
            ReiDamageLog.Hook();
            ReiRails.Grinding.Hook();
        }

        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // This hook runs for every body, not just this one, so every read is guarded by the
            // null check on skate. Bodies without the controller get no change.
            var skate = sender.GetComponent<ReiSkateController>();
            if (skate) args.moveSpeedMultAdd += skate.Bonus;      // skate running pace bonus
            // attack speed +40% per amp stack, move speed +33% while amped
            if (skate && skate.Amped)
            {
                // Example: 3 amp stacks add 1.2, meaning +120% attack speed. The +0.33 move speed
                // below is flat, whatever the stack count.
                args.attackSpeedMultAdd += ReiSkateController.AmpAttackSpeed * skate.AmpStacks;
                args.moveSpeedMultAdd += ReiSkateController.AmpMoveSpeed;
            }
            // armor +30 while a goo boost is on
            if (skate && skate.gooBoosting)
            {
                // Added on top of the base armor of 10, giving 40 while boosting.
                args.armorAdd += GooBoost.Armor;
            }
        }
    }
}
