// Stand-in for the game: the R2API helper libraries (content, language, prefabs, stats, networking).
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A copy of the prefab that stays a prefab: nothing on it runs until it is instantiated.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            // registerNetwork is ignored here, whereas R2API registers the clone as a network
            // prefab when it is true.
            var clone = (GameObject)original.CloneObject(null);
            clone.asset = true;
            clone.name = name;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string token, string text) => Language.strings[token] = text;
    }

    /// <summary>Content handed in before the catalogs are built; GameAssets.BuildCatalogs takes it.</summary>
    public static class ContentAddition
    {
        internal static readonly List<GameObject> bodies = new(), masters = new();
        internal static readonly List<SurvivorDef> survivors = new();
        internal static readonly List<BuffDef> buffs = new();
        internal static readonly List<SkillDef> skills = new();
        internal static readonly List<SkillFamily> families = new();
        internal static readonly List<Type> states = new();
        public static bool AddBody(GameObject body) => Add(bodies, body);
        public static bool AddMaster(GameObject master) => Add(masters, master);
        public static bool AddSurvivorDef(SurvivorDef survivor) => Add(survivors, survivor);
        public static bool AddBuffDef(BuffDef buff) => Add(buffs, buff);
        public static bool AddSkillDef(SkillDef skill) => Add(skills, skill);
        public static bool AddSkillFamily(SkillFamily family) => Add(families, family);
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = Add(states, typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }
        static bool Add<T>(List<T> list, T item)
        {
            if (GameAssets.catalogsBuilt || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        public sealed class StatHookEventArgs
        {
            public float baseHealthAdd, baseShieldAdd, baseDamageAdd, baseRegenAdd, baseMoveSpeedAdd, baseAttackSpeedAdd, baseJumpPowerAdd;
            public float armorAdd, critAdd;
            public float moveSpeedTotalMult = 1;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel level = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness strictness = VersionStrictness.EveryoneNeedSameModVersion)
        { CompatibilityLevel = level; VersionStrictness = strictness; }
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        static readonly Dictionary<string, Type> messages = new();
        public static bool RegisterMessageType<T>() where T : Interfaces.INetMessage, new()
        {
            if (messages.ContainsKey(typeof(T).FullName)) return false;
            messages[typeof(T).FullName] = typeof(T);
            return true;
        }

        /// <summary>Writes the message and hands the bytes to a new instance on the receiving side: this host is server and only client.</summary>
        internal static void Send(Interfaces.INetMessage message, NetworkDestination destination)
        {
            if (!messages.TryGetValue(message.GetType().FullName, out var type))
                throw new InvalidOperationException("Message type is not registered: " + message.GetType().FullName);
            var writer = new NetworkWriter();
            message.Serialize(writer);
            // destination is ignored: the message is rebuilt from its bytes and received once,
            // right away, on this host, while R2API sends it over the network to the clients or
            // the server that destination names.
            var received = (Interfaces.INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }

    public static class NetMessageExtensions
    {
        public static void Send(this Interfaces.INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}
