// Stand-in for the game: skills, skill families, state machines and the base entity states.
using System;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public sealed class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill GetSkill(SkillSlot slot) => slot switch
        {
            SkillSlot.Primary => primary, SkillSlot.Secondary => secondary, SkillSlot.Utility => utility, SkillSlot.Special => special, _ => null
        };
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        [SerializeField] Skills.SkillFamily _skillFamily;
        public string skillName;
        public Skills.SkillFamily skillFamily => _skillFamily;
        public Skills.SkillDef skillDef { get; private set; }
        public Skills.SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int stock;
        public float rechargeStopwatch;
        /// <summary>
        /// The game adds the stock that the body's items grant to the def's maximum; this stub has
        /// no such bonus and uses only baseMaxStock.
        /// </summary>
        public int maxStock => skillDef ? Math.Max(1, skillDef.baseMaxStock) : 1;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        void Awake()
        {
            if (skillFamily && skillFamily.variants.Length > 0) AssignSkill(skillFamily.variants[skillFamily.defaultVariantIndex].skillDef);
        }

        internal void AssignSkill(Skills.SkillDef def)
        {
            skillDef = def;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            skillInstanceData = def.OnAssigned(this);
            rechargeStopwatch = 0;
            if (def.fullRestockOnAssign) stock = maxStock;
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            // The stub waits the def's full base interval every time; in the game the interval is
            // scaled by the body's cooldown reduction.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch -= skillDef.baseRechargeInterval;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject obj, string name)
            => obj.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);

        void Awake() => SetState(EntityStateCatalog.Instantiate(initialStateType.stateType ?? mainStateType.stateType));

        public void SetNextState(EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.Instantiate(mainStateType.stateType));
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state) is not { } current || current.GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            if (newState == null) return;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();
        void OnDestroy() => state?.OnExit();
    }

    /// <summary>The entity states the game knows; ContentAddition.AddEntityState adds to it.</summary>
    public static class EntityStateCatalog
    {
        /// <summary>
        /// The stub creates the state directly from its type. In the game, each new state also gets
        /// the field values that the catalog's state configurations set for that type.
        /// </summary>
        public static EntityState Instantiate(Type type) => type == null ? null : (EntityState)Activator.CreateInstance(type);
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd, cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress;
        public int skillIndex { get; internal set; } = -1;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot) && skillSlot.stateMachine
            && !skillSlot.stateMachine.HasPendingState() && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            // The stub never reads cancelSprintingOnActivation, isCombatSkill or
            // beginSkillCooldownOnSkillEnd; in the game, OnExecute also stops sprinting when that
            // flag is set and reports the activation to the body.
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            skillSlot.stock -= stockToConsume;
        }
        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot) => EntityStateCatalog.Instantiate(activationState.stateType);
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public int stepCount = 2;
        public float stepGraceDuration = .1f;
        sealed class InstanceData : BaseSkillInstanceData { public int step; public float lastExecution = float.NegativeInfinity; }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();
        /// <summary>The state gets the slot's step, which then moves on; a pause longer than the grace starts again at 0.</summary>
        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            var data = (InstanceData)skillSlot.skillInstanceData;
            if (Time.fixedTime - data.lastExecution > stepGraceDuration) data.step = 0;
            if (state is IStepSetter setter) setter.SetStep(data.step);
            data.step = (data.step + 1) % Math.Max(1, stepCount);
            data.lastExecution = Time.fixedTime;
            return state;
        }
    }

    public sealed class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; set; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected RoR2.CharacterBody characterBody => outer.GetComponent<RoR2.CharacterBody>();
        protected RoR2.HealthComponent healthComponent => outer.GetComponent<RoR2.HealthComponent>();
        protected RoR2.InputBankTest inputBank => outer.GetComponent<RoR2.InputBankTest>();
        protected RoR2.CharacterMotor characterMotor => outer.GetComponent<RoR2.CharacterMotor>();
        protected RoR2.SkillLocator skillLocator => outer.GetComponent<RoR2.SkillLocator>();
        /// <summary>The stand-in hosts every run, so it has authority over every object.</summary>
        protected bool isAuthority => true;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        /// <summary>Animations are only drawn; the stand-in has no animator to play them.</summary>
        protected void PlayAnimation(string layerName, string animationStateName) { }
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition) { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, moveSpeedStat, critStat;
        public override void OnEnter()
        {
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; moveSpeedStat = body.moveSpeed; critStat = body.crit;
        }
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        /// <summary>Turns the body to face along the aim.</summary>
        protected void StartAimMode(Ray aimRay, float duration = 2, bool snap = false)
        {
            // The duration and snap arguments are ignored, so the body only turns once; the game
            // also keeps the body in aim mode for the given duration through its aim timer.
            var flat = new Vector3(aimRay.direction.x, 0, aimRay.direction.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
        /// <summary>Recoil moves the player's camera; the stand-in has none.</summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
        protected bool RollCrit() => characterBody && RoR2.Util.CheckRoll(critStat, characterBody.master);
        protected RoR2.TeamIndex GetTeam() => RoR2.TeamComponent.GetObjectTeam(gameObject);
    }

    public class Idle : EntityState { }

    /// <summary>The body's own state: it moves as the input says and uses the skills whose buttons are pressed.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank; var slots = skillLocator;
            if (!input) return;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            if (!slots) return;
            Use(slots.primary, ref input.skill1); Use(slots.secondary, ref input.skill2);
            Use(slots.utility, ref input.skill3); Use(slots.special, ref input.skill4);
        }
        static void Use(RoR2.GenericSkill skill, ref RoR2.InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || skill.mustKeyPress && button.pressUsed) return;
            if (skill.ExecuteIfReady() && skill.mustKeyPress) button.pressUsed = true;
        }
    }

    public class StunState : BaseState
    {
        public float duration = 1;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace EntityStates.AI.Walker
{
    public class LookBusy : EntityState { }
}

namespace EntityStates.Commando.CommandoWeapon
{
    /// <summary>The Commando's pistol shot; the plug-in reads its tuning.</summary>
    public class FirePistol2 : BaseState
    {
        public static float baseDuration = .2f, damageCoefficient = 1, force = 200, recoilAmplitude = 1.5f, spreadBloomValue = .3f, trajectoryAimAssistMultiplier = .75f;
        public static string firePistolSoundString = "Play_commando_M1";
        public static GameObject muzzleEffectPrefab, tracerEffectPrefab, hitEffectPrefab;
    }
}
