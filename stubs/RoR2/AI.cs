// Stand-in for the game: the AI of a master, which picks among its skill drivers and steers and
// presses its body's input as the chosen driver says; and the attacks that find bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public sealed class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader }
        public enum AimType { None, MoveDirection, AtMoveTarget, AtCurrentEnemy }
        public enum MovementType { Stop, ChaseMoveTarget }
        public enum ButtonPressType { Hold, Abstain }
        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        /// <summary>
        /// shouldSprint is never read in this stub, so the AI never sprints, while the game's AI
        /// holds the sprint input for a driver that sets it.
        /// </summary>
        public bool requireSkillReady, selectionRequiresTargetLoS, selectionRequiresAimTarget, activationRequiresTargetLoS,
            activationRequiresAimTargetLoS, activationRequiresAimConfirmation, shouldSprint;
        public float minDistance, maxDistance = float.PositiveInfinity, driverUpdateTimerOverride = -1;
        public float minUserHealthFraction = float.NegativeInfinity, maxUserHealthFraction = float.PositiveInfinity;
        public TargetType moveTargetType;
        public AimType aimType = AimType.AtMoveTarget;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public ButtonPressType buttonPressType = ButtonPressType.Hold;
        public int maxTimesSelected = -1, timesSelected;
    }

    public class BaseAI : MonoBehaviour
    {
        public sealed class Target
        {
            GameObject target;
            public GameObject gameObject { get => target ? target : null; set { target = value; Update(); } }
            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public void Update()
            {
                characterBody = target ? target.GetComponent<CharacterBody>() : null;
                healthComponent = characterBody ? characterBody.healthComponent : null;
            }
            public void Reset() => gameObject = null;
            internal Vector3? Position => characterBody ? characterBody.corePosition : target ? target.transform.position : null;
        }

        public readonly Target currentEnemy = new(), leader = new();
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        /// <summary>
        /// copyLeaderTarget, neverRetaliateFriendlies and prioritizePlayers are not read in this
        /// stub, so a new enemy is always the nearest living one in vision; the game's AI uses them
        /// to take the leader's target, ignore hits from allies and prefer players.
        /// </summary>
        public bool copyLeaderTarget, neverRetaliateFriendlies, fullVision, prioritizePlayers;
        public float aimVectorDampTime, aimVectorMaxSpeed, enemyAttention, enemyAttentionDuration = 5, visionDistance = 100;
        public SerializableEntityStateType scanState;
        public AISkillDriver selectedDriver { get; private set; }
        float driverTimer;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        void Awake() { if (skillDrivers.Length == 0) skillDrivers = GetComponents<AISkillDriver>(); }

        public void ReplaceSkillDrivers(AISkillDriver[] drivers) => skillDrivers = drivers;
        public bool HasLOS(Vector3 point) => body && !Physics.Linecast(body.corePosition, point, LayerIndex.world.mask);

        public void ForceAcquireNearestEnemyIfNoCurrentEnemy()
        {
            if (!currentEnemy.gameObject) AcquireNearestEnemy();
        }

        void AcquireNearestEnemy()
        {
            var self = body;
            var teams = TeamMask.GetUnprotectedTeams(master.teamIndex);
            currentEnemy.gameObject = CharacterBody.readOnlyInstancesList
                .Where(b => b && b != self && b.healthComponent.alive && teams.HasTeam(b.teamComponent.teamIndex)
                    && (b.corePosition - self.corePosition).magnitude <= visionDistance && (fullVision || HasLOS(b.corePosition)))
                .OrderBy(b => (b.corePosition - self.corePosition).sqrMagnitude).FirstOrDefault()?.gameObject;
            if (currentEnemy.gameObject) enemyAttention = enemyAttentionDuration;
        }

        void FixedUpdate()
        {
            var self = body;
            if (!self || !self.healthComponent.alive) return;
            var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            if (!leader.gameObject && owner) leader.gameObject = owner.GetBodyObject();
            enemyAttention -= Time.fixedDeltaTime;
            if (currentEnemy.healthComponent && !currentEnemy.healthComponent.alive) currentEnemy.Reset();
            if (!currentEnemy.gameObject || enemyAttention <= 0) AcquireNearestEnemy();
            driverTimer -= Time.fixedDeltaTime;
            if (driverTimer <= 0)
            {
                selectedDriver = skillDrivers.FirstOrDefault(d => d && d.enabled && Selectable(d, self));
                if (selectedDriver) selectedDriver.timesSelected++;
                driverTimer = selectedDriver && selectedDriver.driverUpdateTimerOverride >= 0 ? selectedDriver.driverUpdateTimerOverride : .2f;
            }
            Steer(self);
        }

        Target MoveTarget(AISkillDriver d) => d.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;
        Target AimTarget(AISkillDriver d) => d.aimType switch
        {
            AISkillDriver.AimType.AtMoveTarget => MoveTarget(d),
            AISkillDriver.AimType.AtCurrentEnemy => currentEnemy,
            _ => null
        };

        /// <summary>In order: a ready skill, the times selected, the health fraction, an aim target, the distance (none counts as infinite), line of sight.</summary>
        bool Selectable(AISkillDriver d, CharacterBody self)
        {
            var skill = self.skillLocator ? self.skillLocator.GetSkill(d.skillSlot) : null;
            if (d.requireSkillReady && (!skill || !skill.IsReady())) return false;
            if (d.maxTimesSelected >= 0 && d.timesSelected >= d.maxTimesSelected) return false;
            var fraction = self.healthComponent.combinedHealthFraction;
            if (fraction < d.minUserHealthFraction || fraction > d.maxUserHealthFraction) return false;
            if (d.selectionRequiresAimTarget && AimTarget(d)?.gameObject == null) return false;
            var move = MoveTarget(d).Position;
            var distance = move.HasValue ? (move.Value - self.corePosition).magnitude : float.PositiveInfinity;
            if (distance < d.minDistance || distance > d.maxDistance) return false;
            return !d.selectionRequiresTargetLoS || move.HasValue && HasLOS(move.Value);
        }

        void Steer(CharacterBody self)
        {
            var input = self.inputBank;
            var d = selectedDriver;
            var move = d ? MoveTarget(d).Position : null;
            var aim = d ? AimTarget(d)?.Position : null;
            var toMove = move.HasValue ? move.Value - self.corePosition : Vector3.zero;
            toMove.y = 0;
            input.moveVector = d && move.HasValue && toMove.sqrMagnitude >= 1 && d.movementType == AISkillDriver.MovementType.ChaseMoveTarget ? toMove.normalized : Vector3.zero;
            // The aim turns onto the target in one step here; aimVectorDampTime and
            // aimVectorMaxSpeed are not read, while the game's AI turns its aim gradually by them.
            if (aim.HasValue) input.aimDirection = (aim.Value - self.corePosition).normalized;
            else if (d && d.aimType == AISkillDriver.AimType.MoveDirection && input.moveVector != Vector3.zero) input.aimDirection = input.moveVector;
            var press = d && d.buttonPressType != AISkillDriver.ButtonPressType.Abstain
                && (!d.activationRequiresTargetLoS || move.HasValue && HasLOS(move.Value))
                && (!d.activationRequiresAimTargetLoS || aim.HasValue && HasLOS(aim.Value))
                && (!d.activationRequiresAimConfirmation || aim.HasValue && Vector3.Angle(input.aimDirection, aim.Value - self.corePosition) < 10);
            input.skill1.PushState(press && d.skillSlot == SkillSlot.Primary);
            input.skill2.PushState(press && d.skillSlot == SkillSlot.Secondary);
            input.skill3.PushState(press && d.skillSlot == SkillSlot.Utility);
            input.skill4.PushState(press && d.skillSlot == SkillSlot.Special);
        }
    }
}

namespace RoR2
{
    public sealed class BulletAttack
    {
        /// <summary>
        /// tracerEffectPrefab, hitEffectPrefab, muzzleName, smartCollision and
        /// trajectoryAimAssistMultiplier are never read by Fire in this stub, so no tracer or hit
        /// effect is spawned, unlike the game's BulletAttack.
        /// </summary>
        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float damage, force, minSpread, maxSpread, radius, procCoefficient = 1, maxDistance = 200, trajectoryAimAssistMultiplier;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public string muzzleName;
        public DamageTypeCombo damageType;

        /// <summary>Each bullet flies along the aim, spread within the angles, through its owner and allies, and stops at the world or the first enemy it hits.</summary>
        public void Fire()
        {
            var team = TeamComponent.GetObjectTeam(owner);
            for (var n = 0; n < bulletCount; n++)
            {
                var spread = UnityEngine.Random.Range(minSpread, maxSpread);
                var axis = Vector3.Cross(aimVector, Vector3.up);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
                var direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aimVector) * (Quaternion.AngleAxis(spread, axis) * aimVector);
                foreach (var hit in Physics.RaycastAll(new Ray(origin, direction), maxDistance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask))
                {
                    if (hit.collider.gameObject.layer == LayerIndex.world.intVal) break;
                    var health = hit.collider.GetComponent<HurtBox>()?.healthComponent;
                    if (!health || health.gameObject == owner || !health.alive || !FriendlyFireManager.ShouldDirectHitProceed(health, team)) continue;
                    var info = new DamageInfo
                    {
                        attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, position = hit.point,
                        force = direction * force, procCoefficient = procCoefficient, damageType = damageType
                    };
                    health.TakeDamage(info);
                    GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                    break;
                }
            }
        }
    }

    public sealed class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180;
        public bool filterByLoS = true, filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        public TeamMask teamMaskFilter;
        List<HurtBox> candidates = new();

        /// <summary>The living bodies' hurt boxes on the teams asked for, inside the distance and the cone, in sight.</summary>
        public void RefreshCandidates()
        {
            // Every hurt box under each body is a candidate here and viewer is not read, whereas
            // the game's search takes only hurt boxes flagged as bullseyes and uses the viewer to
            // leave out bodies it cannot see, such as cloaked ones.
            candidates = CharacterBody.readOnlyInstancesList
                .Where(b => b && b.healthComponent.alive && teamMaskFilter.HasTeam(b.teamComponent.teamIndex))
                .SelectMany(b => b.GetComponentsInChildren<HurtBox>())
                .Where(h =>
                {
                    var offset = h.transform.position - searchOrigin;
                    return offset.magnitude >= minDistanceFilter && offset.magnitude <= maxDistanceFilter
                        && Vector3.Angle(searchDirection, offset) <= maxAngleFilter
                        && (!filterByLoS || !Physics.Linecast(searchOrigin, h.transform.position, LayerIndex.world.mask));
                }).ToList();
            if (filterByDistinctEntity) candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
            if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(h => Vector3.Angle(searchDirection, h.transform.position - searchOrigin)).ToList();
            else if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(h => (h.transform.position - searchOrigin).sqrMagnitude).ToList();
        }

        public void FilterOutGameObject(GameObject obj) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == obj);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
