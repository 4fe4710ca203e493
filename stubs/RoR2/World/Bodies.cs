// Stand-in for the game's body prefabs (not the real content): the game's art is not here, so a body key answers a
// plain body built with the game's usual body components, which the plug-in clones and the host spawns.
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class GameBodies
    {
        public static GameObject Build(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(HostLoop.PrefabHolder, false);
            go.AddComponent<NetworkIdentity>();
            go.layer = LayerMask.NameToLayer("Body"); // the body's hull: feet at the root
            go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            go.AddComponent<TeamComponent>();
            var body = go.AddComponent<CharacterBody>();
            var aim = new GameObject("AimOrigin");
            aim.transform.SetParent(go.transform, false);
            aim.transform.localPosition = new Vector3(0f, 1.5f, 0f);   // the eyes, where aim rays start
            body.aimOriginTransform = aim.transform;
            var health = go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<CameraTargetParams>();
            go.AddComponent<Interactor>();
            var machine = Machine(go, "Body", typeof(SpawnTeleporterState), typeof(GenericCharacterMain));
            var weapon = Machine(go, "Weapon", typeof(Idle), typeof(Idle));
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = machine;
            death.idleStateMachine = new[] { weapon };
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { machine, weapon };
            var locator = go.AddComponent<SkillLocator>();
            locator.primary = Skill(go, "Primary"); locator.secondary = Skill(go, "Secondary");
            locator.utility = Skill(go, "Utility"); locator.special = Skill(go, "Special");

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(go.transform, false);
            var model = new GameObject("mdl" + name.Replace("Body", ""));
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<Animator>();
            model.AddComponent<ChildLocator>();
            model.AddComponent<CharacterModel>().body = body;
            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelBaseTransform = modelBase.transform;
            modelLocator.modelTransform = model.transform;
            var hurt = new GameObject("MainHurtbox");
            hurt.transform.SetParent(model.transform, false);
            hurt.transform.localPosition = new Vector3(0f, 1f, 0f);
            hurt.layer = LayerIndex.entityPrecise.intVal;
            hurt.AddComponent<CapsuleCollider>();
            var box = hurt.AddComponent<HurtBox>();
            box.healthComponent = health;
            box.isBullseye = true;
            var group = model.AddComponent<HurtBoxGroup>();
            box.hurtBoxGroup = group;
            group.hurtBoxes = new[] { box };
            group.mainHurtBox = box;
            return go;
        }

        static EntityStateMachine Machine(GameObject go, string name, System.Type initial, System.Type main)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(initial);
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        static GenericSkill Skill(GameObject go, string name)
        {
            var s = go.AddComponent<GenericSkill>();
            s.skillName = name;
            return s;
        }
    }
}
