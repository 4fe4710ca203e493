/*
 * Rewires a cloned body's entity state machines and adds hitbox groups to a model.
 * ClearEntityStateMachines comes first: it destroys the old machines and empties the three arrays
 * that name them. After that, each AddMainEntityStateMachine or AddEntityStateMachine call creates
 * a machine, lists it in NetworkStateMachine and links it into death and stun handling. Those
 * arrays are replaced with new ones, not edited in place.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    // Building blocks for the body prefab: hitbox groups and entity state machines.
    internal static class Prefabs
    {
        // Groups the named children of the model (each gets a HitBox) under one hitbox group.
        internal static void SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, params string[] hitboxChildNames)
        {
            ChildLocator childLocator = modelPrefab.GetComponent<ChildLocator>();
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (string childName in hitboxChildNames)
            {
                // With no ChildLocator, every name is reported missing.
                Transform child = childLocator ? childLocator.FindChild(childName) : null;
                // A missing child is logged and skipped, so the group holds only the children
                // found, and it is added even when empty.
                if (!child) { Log.Error("[Rei] hitbox " + childName + " not found on " + modelPrefab.name); continue; }
                HitBox hitBox = child.GetComponent<HitBox>();
                // An existing HitBox is reused rather than doubled.
                hitBoxes.Add(hitBox ? hitBox : child.gameObject.AddComponent<HitBox>());
            }
            // AddComponent runs on every call, so two calls with one group name add two groups of
            // that name.
            HitBoxGroup hitBoxGroup = modelPrefab.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = hitBoxGroupName;
            hitBoxGroup.hitBoxes = hitBoxes.ToArray();
        }

        // Removes the state machines the cloned body came with, and every reference to them.
        internal static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(machine);
            NetworkStateMachine networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            // Emptied rather than left naming the destroyed machines.
            if (networkMachine) networkMachine.stateMachines = new EntityStateMachine[0];
            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.idleStateMachine = new EntityStateMachine[0];
            SetStateOnHurt stateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (stateOnHurt) stateOnHurt.idleStateMachine = new EntityStateMachine[0];
        }

        // The main machine is also the one death and stun put their states on.
        internal static EntityStateMachine AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType, initialStateType);
            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.deathStateMachine = machine;
            SetStateOnHurt stateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (stateOnHurt) stateOnHurt.targetStateMachine = machine;
            return machine;
        }

        // A side machine; null states mean Idle. Added to the hurt and death idle lists as asked,
        // so a stun or death sets it back to Idle.
        internal static EntityStateMachine AddEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType = null, Type initialStateType = null, bool addToHurt = true, bool addToDeath = true)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType ?? typeof(Idle), initialStateType ?? typeof(Idle));
            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            // A machine added with the defaults joins both idle lists; passing addToHurt false
            // keeps it out of the stun's list only.
            if (addToDeath && deathBehavior) deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);
            SetStateOnHurt stateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (addToHurt && stateOnHurt) stateOnHurt.idleStateMachine = Append(stateOnHurt.idleStateMachine, machine);
            return machine;
        }

        private static EntityStateMachine AddMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType);
            machine.initialStateType = new SerializableEntityStateType(initialStateType);
            NetworkStateMachine networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            // Every machine, main or side, goes into NetworkStateMachine's list when the body has
            // one.
            if (networkMachine) networkMachine.stateMachines = Append(networkMachine.stateMachines, machine);
            return machine;
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            // A null array counts as empty; the machine goes on the end of a new array.
            List<EntityStateMachine> list = new List<EntityStateMachine>(machines ?? new EntityStateMachine[0]) { machine };
            return list.ToArray();
        }
    }
}
