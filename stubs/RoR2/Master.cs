// Stand-in for the game: a character's master (the part that outlives its body), its items,
// money, loadout and owner, and summoning.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instances = new();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => instances;
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool destroyOnBodyDeath = true;
        public uint money;
        [NonSerialized] public Loadout loadout = new();
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        public CharacterBody GetBody() => body ? body : null;
        public GameObject GetBodyObject() => body ? body.gameObject : null;
        public void GiveMoney(uint amount) => money += amount;

        /// <summary>A body from the prefab at the given feet position, on this master's team, with the loadout's skills.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var bodyObject = Instantiate(bodyPrefab, position, rotation);
            body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            var index = BodyCatalog.FindBodyIndex(bodyPrefab);
            var slots = bodyObject.GetComponent<SkillLocator>();
            if (slots)
                for (var slot = 0; slot < 4; slot++)
                {
                    var skill = slots.GetSkill((SkillSlot)slot);
                    var variant = loadout.bodyLoadoutManager.GetSkillVariant(index, slot);
                    if (skill && skill.skillFamily && variant < skill.skillFamily.variants.Length)
                        skill.AssignSkill(skill.skillFamily.variants[variant].skillDef);
                }
            body.RecalculateStats();
            body.healthComponent.health = body.healthComponent.fullHealth;
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) DestroyImmediate(body.gameObject);
            return SpawnBody(footPosition, rotation);
        }

        internal void OnBodyDeath()
        {
            if (destroyOnBodyDeath) Destroy(gameObject);
        }
    }

    public sealed class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;
        public float beadAppliedHealth, beadAppliedShield, beadAppliedDamage, beadAppliedRegen;
        readonly Dictionary<ItemIndex, int> items = new();

        public int GetItemCountPermanent(ItemIndex index) => items.TryGetValue(index, out var n) ? n : 0;
        /// <summary>Permanent and temporary stacks; the stand-in has permanent ones only.</summary>
        public int GetItemCountEffective(ItemIndex index) => On.RoR2.Inventory.Chain((self, i) => self.GetItemCountPermanent(i))(this, index);
        public void GiveItemPermanent(ItemIndex index, int count = 1) => Change(index, count);
        public void RemoveItemPermanent(ItemIndex index, int count = 1) => Change(index, -Math.Min(count, GetItemCountPermanent(index)));

        void Change(ItemIndex index, int delta)
        {
            if (index < 0 || delta == 0) return;
            items[index] = GetItemCountPermanent(index) + delta;
            var body = GetComponent<CharacterMaster>()?.GetBody();
            if (body) body.MarkAllStatsDirty();
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public sealed class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster owner) => ownerMaster = owner;
    }

    /// <summary>A player's master: each frame it hands the player's buttons to the body.</summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        readonly bool[] pressed = new bool[4];
        /// <summary>Holds the skill's button down for the next frame.</summary>
        public void Press(SkillSlot slot) => pressed[(int)slot] = true;

        void FixedUpdate()
        {
            var body = GetComponent<CharacterMaster>().GetBody();
            if (!body) return;
            var input = body.inputBank;
            input.skill1.PushState(pressed[0]); input.skill2.PushState(pressed[1]);
            input.skill3.PushState(pressed[2]); input.skill4.PushState(pressed[3]);
            Array.Clear(pressed, 0, 4);
        }
    }

    public sealed class Loadout
    {
        public sealed class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> variants = new();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => variants.TryGetValue((bodyIndex, skillSlot), out var v) ? v : 0;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) => variants[(bodyIndex, skillSlot)] = variant;
        }
        public readonly BodyLoadoutManager bodyLoadoutManager = new();
    }

    public sealed class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit, useAmbientLevel, propogateMinionOwnership;
        public Vector3 position;
        public Quaternion rotation;
        public Inventory inventoryToCopy;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>A new master, owned by the summoner's master, with its body at the position.</summary>
        public CharacterMaster Perform()
        {
            // ignoreTeamMemberLimit and useAmbientLevel are never read in this stub, so a summon
            // always succeeds at the prefab's level; the game can refuse a summon when the team is
            // at its member limit, and it raises the level to the run's ambient level when
            // useAmbientLevel is set.
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            master.teamIndex = teamIndexOverride ?? (summoner ? summoner.teamComponent.teamIndex : master.teamIndex);
            var owner = summoner ? summoner.master : null;
            if (propogateMinionOwnership && owner && owner.minionOwnership.ownerMaster) owner = owner.minionOwnership.ownerMaster;
            if (owner) master.minionOwnership.SetOwner(owner);
            if (inventoryToCopy)
                foreach (var item in ItemCatalog.allItems) master.inventory.GiveItemPermanent(item, inventoryToCopy.GetItemCountPermanent(item));
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}
