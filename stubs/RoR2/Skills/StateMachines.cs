// Stand-in for the game's state machines (not the real library): only what the plug-in calls, written from its calls.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    // Runs one EntityState at a time; a next state set during a frame takes over at the next
    // FixedUpdate or Update (the old state's OnExit still sees it as nextState).
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState;
        public bool destroying;

        // Stand-in hook for the host: every state entered, with its machine.
        public static event Action<EntityStateMachine, EntityState> onStateEntered;

        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public InputBankTest inputBank;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;
            public ModelLocator modelLocator;
            public TeamComponent teamComponent;
        }
        CommonComponentCache cache;
        bool cached;
        public CommonComponentCache commonComponents
        {
            get
            {
                if (!cached)
                {
                    cached = true;
                    cache = new CommonComponentCache
                    {
                        characterBody = GetComponent<CharacterBody>(), characterMotor = GetComponent<CharacterMotor>(),
                        characterDirection = GetComponent<CharacterDirection>(), inputBank = GetComponent<InputBankTest>(),
                        healthComponent = GetComponent<HealthComponent>(), skillLocator = GetComponent<SkillLocator>(),
                        modelLocator = GetComponent<ModelLocator>(), teamComponent = GetComponent<TeamComponent>(),
                    };
                }
                return cache;
            }
        }

        void Awake() { cached = false; state = new Uninitialized { outer = this }; }

        void Start()
        {
            cached = false;
            if (nextState == null && state is Uninitialized)
                SetState(initialStateType.Create() ?? mainStateType.Create() ?? new Idle());
        }

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            if (!go) return null;
            foreach (var m in go.GetComponents<EntityStateMachine>()) if (m.customName == name) return m;
            return null;
        }

        public void SetNextState(EntityState s) { s.outer = this; nextState = s; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Create() ?? new Idle());
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState s, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(s);
            return true;
        }

        public void SetState(EntityState s)
        {
            s.outer = this;
            nextState = s;
            state?.OnExit();
            if (nextState == s) nextState = null;
            state = s;
            onStateEntered?.Invoke(this, s);
            s.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
            state = null;
        }
    }

    // Keeps the list of machines that the network syncs; one process, so nothing is sent.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    // On death: the death machine enters the death state, the idle machines go idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(deathState.Create() ?? new GenericCharacterDeath());
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    /// <summary>
    /// Only fields here: this stub never stuns, shocks or freezes the target machine when the body
    /// is hurt, unlike the game's class, which reacts to damage by setting such states.
    /// </summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
    }
}
