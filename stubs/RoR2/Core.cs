// Stand-in for the game: the game's indices, teams, damage records, events and small utilities.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public enum ItemIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    public enum ItemTag { Any, Damage, Healing, Utility, WorldUnique, CannotCopy, Scrap }

    [Flags]
    public enum DamageType : uint { Generic = 0, BypassArmor = 2, Stun1s = 32, BypassOneShotProtection = 256, BypassBlock = 1024 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType type) => new() { damageType = type };
        public bool Has(DamageType flag) => (damageType & flag) != 0;
    }

    public struct ProcChainMask { public uint mask; }

    public struct TeamMask
    {
        public byte a;
        public bool HasTeam(TeamIndex team) => team >= 0 && (a & 1 << (int)team) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0) a |= (byte)(1 << (int)team); }
        /// <summary>The teams that the given team may hurt: all but itself.</summary>
        public static TeamMask GetUnprotectedTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) if (t != team) mask.AddTeam(t);
            return mask;
        }
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject obj) => obj && obj.GetComponent<TeamComponent>() is { } t ? t.teamIndex : TeamIndex.None;
    }

    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
            => victim && victim.body && victim.body.teamComponent.teamIndex != attackerTeam;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new() { value = 1 << intVal };
        public static readonly LayerIndex entityPrecise = new() { intVal = 10 }, world = new() { intVal = 11 };
    }

    public sealed class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    public sealed class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly TeamIndex attackerTeamIndex, victimTeamIndex;
        public readonly float damageDealt;
        public bool isFriendlyFire => attackerTeamIndex == victimTeamIndex && attackerTeamIndex != TeamIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim.gameObject);
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(damageInfo.attacker);
        }
    }

    public sealed class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;
        public static GlobalEventManager instance
        {
            get
            {
                if (!current) { var go = new GameObject("GlobalEventManager"); DontDestroyOnLoad(go); current = go.AddComponent<GlobalEventManager>(); }
                return current;
            }
        }
        public static event Action<DamageReport> onCharacterDeathGlobal, onServerDamageDealt;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        /// <summary>On-hit item effects; the stand-in's items have none.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;
            public string ConstructChatString() => Language.GetString(baseToken);
        }
        /// <summary>
        /// This stub only logs the text locally, unlike the game, which sends the message from the
        /// server to every client.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => Debug.Write("[Chat] " + message.ConstructChatString());
    }

    public static class Util
    {
        /// <summary>
        /// The effectOriginMaster is ignored, so luck gives no extra rolls here, unlike the game,
        /// which rerolls by the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
            => percentChance > 0 && UnityEngine.Random.value * 100f < percentChance;
        public static string GetBestBodyName(GameObject bodyObject)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? Language.GetString(body.baseNameToken) : "???";
        }
        /// <summary>The stand-in has no sound engine: nothing plays and no playing id is given.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
    }

    /// <summary>Effects are only drawn; the stand-in draws nothing.</summary>
    public static class EffectManager
    {
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) { }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition) => body.transform.position = targetFootPosition;
    }

    public sealed class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool isDebuff, canStack;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public sealed class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] defs = Array.Empty<ItemDef>();
        public static int itemCount => defs.Length;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Length).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodies = Array.Empty<GameObject>();
        public static BodyIndex FindBodyIndex(GameObject prefab) => (BodyIndex)Array.IndexOf(bodies, prefab);
        public static GameObject FindBodyPrefab(string name) => bodies.FirstOrDefault(b => b.name == name);
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    /// <summary>Drawn by the camera it sits on: outlines the renderers asked for while anyone requests it.</summary>
    public sealed class OutlineHighlight : MonoBehaviour
    {
        public struct HighlightInfo { public Renderer renderer; public Color color; }
        static readonly List<object> requests = new();
        public static event Action<OutlineHighlight> onPreRenderOutlineHighlight;
        public readonly List<HighlightInfo> highlightQueue = new();
        public static void AddPreRenderHighlightRequest(object requester) => requests.Add(requester);
        public static void ReleasePreRenderHighlightRequest(object requester) => requests.Remove(requester);
        public void AddHighlight(Renderer renderer, Color color) => highlightQueue.Add(new HighlightInfo { renderer = renderer, color = color });
        void OnPreRender()
        {
            highlightQueue.Clear();
            if (requests.Count > 0) onPreRenderOutlineHighlight?.Invoke(this);
        }
    }

    /// <summary>A boss fight: defeated once every member's master is gone or its body dead.</summary>
    public sealed class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;
        public readonly List<CharacterMaster> members = new();
        bool defeated;
        public void AddBossMember(CharacterMaster master) => members.Add(master);
        void FixedUpdate()
        {
            if (defeated || members.Count == 0 || members.Any(m => m && m.GetBody() && m.GetBody().healthComponent.alive)) return;
            defeated = true;
            if (UnityEngine.Networking.NetworkServer.active) onBossGroupDefeatedServer?.Invoke(this);
        }
    }
}
