// Stand-in for the game: a character's body, its health, movement, input and model.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, Mechanical = 1, ImmuneToExecutes = 2 }
        static readonly List<CharacterBody> instances = new();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 110, levelMaxHealth = 33, baseRegen = 1, levelRegen = .2f, baseMoveSpeed = 7, levelMoveSpeed;
        public float baseDamage = 12, levelDamage = 2.4f, baseAttackSpeed = 1, levelAttackSpeed, baseArmor, levelArmor, baseCrit = 1, levelCrit;
        public float baseMaxShield, levelMaxShield, baseJumpPower = 15, levelJumpPower;
        public float level = 1;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float maxShield { get; private set; }
        public float jumpPower { get; private set; }
        public float spreadBloomAngle { get; private set; }
        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        int[] buffs = Array.Empty<int>();
        readonly List<(BuffIndex index, float end)> timedBuffs = new();
        bool statsDirty = true;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        void FixedUpdate()
        {
            for (var i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].end <= Time.fixedTime) { SetBuffCount(timedBuffs[i].index, GetBuffCount(timedBuffs[i].index) - 1); timedBuffs.RemoveAt(i); }
            if (statsDirty) RecalculateStats();
            spreadBloomAngle = Mathf.Max(0, spreadBloomAngle - 10 * Time.fixedDeltaTime);
        }

        public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;
        int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if (buffs.Length <= (int)index) Array.Resize(ref buffs, (int)index + 1);
            if (buffs[(int)index] == Math.Max(0, count)) return;
            buffs[(int)index] = Math.Max(0, count);
            statsDirty = true;
        }
        /// <summary>A stacking buff gains a stack with its own timer; any other buff has one, whose timer starts again.</summary>
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff.canStack && HasBuff(buff)) { timedBuffs.RemoveAll(t => t.index == buff.buffIndex); SetBuffCount(buff.buffIndex, GetBuffCount(buff) - 1); }
            SetBuffCount(buff.buffIndex, GetBuffCount(buff) + 1);
            timedBuffs.Add((buff.buffIndex, Time.fixedTime + duration));
        }
        public void AddTimedBuffDontRefreshDuration(BuffDef buff, float duration, int maxStacks)
        {
            if (GetBuffCount(buff) >= maxStacks || !buff.canStack && HasBuff(buff)) return;
            SetBuffCount(buff.buffIndex, GetBuffCount(buff) + 1);
            timedBuffs.Add((buff.buffIndex, Time.fixedTime + duration));
        }

        public void AddSpreadBloom(float value) => spreadBloomAngle = Mathf.Min(spreadBloomAngle + value, 5);
        public void MarkAllStatsDirty() => statsDirty = true;

        public void RecalculateStats() => On.RoR2.CharacterBody.Chain(self => self.RecalculateStatsNow())(this);

        /// <summary>Base and level stats, then the items, then what RecalculateStatsAPI's handlers add.</summary>
        void RecalculateStatsNow()
        {
            statsDirty = false;
            var levels = level - 1;
            var inv = inventory;
            int Count(string item) => inv ? inv.GetItemCountEffective(ItemCatalog.FindItemIndex(item)) : 0;
            var args = RecalculateStatsAPI.Collect(this);
            var oldMax = maxHealth;
            // Only Knurl, BoostHp, Hoof and Syringe are counted in this stub, while the game reads
            // many more items when it works out stats.
            maxHealth = (baseMaxHealth + levelMaxHealth * levels + args.baseHealthAdd + 40 * Count("Knurl")) * (1 + .1f * Count("BoostHp"));
            maxShield = baseMaxShield + levelMaxShield * levels + args.baseShieldAdd;
            regen = baseRegen + levelRegen * levels + args.baseRegenAdd;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels + args.baseMoveSpeedAdd) * (1 + .14f * Count("Hoof")) * args.moveSpeedTotalMult;
            damage = baseDamage + levelDamage * levels + args.baseDamageAdd;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * levels + args.baseAttackSpeedAdd) * (1 + .15f * Count("Syringe"));
            armor = baseArmor + levelArmor * levels + args.armorAdd;
            crit = baseCrit + levelCrit * levels + args.critAdd;
            jumpPower = baseJumpPower + levelJumpPower * levels + args.baseJumpPowerAdd;
            var health = healthComponent;
            if (health && health.alive && maxHealth > oldMax) health.health += maxHealth - oldMax;
            if (health && health.health > maxHealth) health.health = maxHealth;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        bool dead;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => !dead;
        public float fullHealth => body.maxHealth;
        public float fullCombinedHealth => body.maxHealth + body.maxShield;
        public float combinedHealthFraction => fullCombinedHealth > 0 ? (health + barrier) / fullCombinedHealth : 0;
        public float Networkhealth { get => health; set => health = value; }

        void FixedUpdate()
        {
            if (!alive) return;
            barrier = Mathf.Max(0, barrier - fullCombinedHealth / 30f * Time.fixedDeltaTime);
            health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Chain((self, info) => self.TakeDamageNow(info))(this, damageInfo);

        void TakeDamageNow(DamageInfo info)
        {
            if (!alive || info.rejected) return;
            // Crits simply double the damage here. Shields never absorb any of it, and there is no
            // block or one-shot protection, unlike the game, which applies all of these.
            var amount = info.damage * (info.crit ? 2 : 1);
            var armor = body.armor;
            if (!info.damageType.Has(DamageType.BypassArmor)) amount *= armor >= 0 ? 100 / (100 + armor) : 2 - 100 / (100 - armor);
            var fromBarrier = Mathf.Min(barrier, amount);
            barrier -= fromBarrier;
            health -= amount - fromBarrier;
            var motor = body.characterMotor;
            if (motor) motor.velocity += info.force / 100f;
            if (info.damageType.Has(DamageType.Stun1s) && health > 0)
                EntityStateMachine.FindByCustomName(gameObject, "Body")?.SetInterruptState(new EntityStates.StunState(), EntityStates.InterruptPriority.Pain);
            var report = new DamageReport(info, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0 && alive) Die(report);
        }

        void Die(DamageReport report)
        {
            dead = true;
            health = 0;
            GlobalEventManager.CharacterDeath(report);
            if (body.master) body.master.OnBodyDeath();
            // The body object is destroyed at once in this stub, while the game first runs the
            // body's death state.
            Destroy(gameObject);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = health, damageType = damageType }, this, health));
        }

        public float Heal(float amount, ProcChainMask procChainMask)
        {
            // The procChainMask is ignored and no item raises the amount, unlike the game, where
            // healing items scale it.
            if (!alive || amount <= 0) return 0;
            var before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(fullCombinedHealth, barrier + value); }
    }

    /// <summary>The collider that attacks find a body by.</summary>
    public sealed class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, rootMotion, moveDirection;
        public float acceleration = 80, gravity = 30;

        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            if (!body || !body.healthComponent.alive) return;
            var wanted = moveDirection * body.moveSpeed;
            var change = new Vector3(wanted.x - velocity.x, 0, wanted.z - velocity.z);
            var step = acceleration * Time.fixedDeltaTime;
            if (change.magnitude > step) change = change.normalized * step;
            velocity += change + Vector3.down * gravity * Time.fixedDeltaTime;
            var position = transform.position + velocity * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
            if (Physics.Raycast(position + Vector3.up * 2, Vector3.down, out var ground, 2, LayerIndex.world.mask))
            {
                position.y = ground.point.y;
                velocity.y = Mathf.Max(0, velocity.y);
            }
            transform.position = position;
        }
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            /// <summary>A held press starts a must-key-press skill once; letting go renews it.</summary>
            public bool pressUsed;
            public void PushState(bool newState) { down = newState; pressUsed &= newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4;
        public Vector3 moveVector, aimDirection = Vector3.forward;
        public Vector3 aimOrigin => GetComponent<CharacterBody>().corePosition;
        public Ray GetAimRay() => new(aimOrigin, aimDirection);
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
    }

    public sealed class UnlockableDef : ScriptableObject { }

    public sealed class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken, unlockableName;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress, optimizedSkinDefParamsAddress;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        object _runtimeSkin;

        /// <summary>Gives each renderer of the model the material the skin names for the same path under its root.</summary>
        public void Apply(GameObject model)
        {
            // This stub applies only materials and shadow modes, while the game's skins also swap
            // meshes and turn objects on or off.
            _runtimeSkin ??= (optimizedSkinDefParams ?? skinDefParams)?.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            foreach (var info in (CharacterModel.RendererInfo[])_runtimeSkin)
            {
                var path = PathUnder(info.renderer ? info.renderer.transform : null, rootObject ? rootObject.transform : null);
                var target = path == null ? null : path.Aggregate(model.transform, (t, name) => t ? t.Find(name) : null);
                var renderer = target ? target.GetComponent<Renderer>() : null;
                if (renderer) { renderer.sharedMaterial = info.defaultMaterial; renderer.shadowCastingMode = info.defaultShadowCastingMode; }
            }
        }
        static List<string> PathUnder(Transform t, Transform root)
        {
            var path = new List<string>();
            for (; t && t != root; t = t.parent) path.Insert(0, t.name);
            return t ? path : null;
        }
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;
        void Start() { if (skins.Length > 0) ApplySkin(0); }
        public void ApplySkin(int skinIndex)
        {
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
