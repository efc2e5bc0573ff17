// Stand-in for the game: loading, the run and its stages, and the game's own content (the
// Commando assets, an enemy, the items) with the catalogs built from it and from the plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;
        /// <summary>The end of the game's loading: the catalogs are built, then onLoad is raised.</summary>
        public static void FinishLoading()
        {
            GameAssets.BuildCatalogs();
            onLoad?.Invoke();
        }
    }

    public sealed class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageComplete;
        public bool completed;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        internal void Complete() { completed = true; onServerStageComplete?.Invoke(this); }
    }

    /// <summary>A hosted run with one player; it lives across stages.</summary>
    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public CharacterMaster player { get; private set; }
        HashSet<GameObject> before;

        void Awake() => instance = this;
        void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        /// <summary>Starts a run with the survivor as the player; loadout gives the variant of each skill slot in order, e.g. "1010".</summary>
        public static Run Begin(SurvivorDef survivor, string loadout)
        {
            var before = new HashSet<GameObject>(Loop.objects);
            NetworkServer.active = true;
            var runObject = new GameObject("Run");
            DontDestroyOnLoad(runObject);
            var run = runObject.AddComponent<Run>();
            run.before = before;
            var camera = new GameObject("SceneCamera");
            DontDestroyOnLoad(camera);
            camera.AddComponent<Camera>();
            camera.AddComponent<OutlineHighlight>();
            var masterObject = new GameObject("PlayerMaster");
            DontDestroyOnLoad(masterObject);
            run.player = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<MinionOwnership>();
            masterObject.AddComponent<PlayerCharacterMasterController>();
            run.player.teamIndex = TeamIndex.Player;
            run.player.destroyOnBodyDeath = false;
            run.player.bodyPrefab = survivor.bodyPrefab;
            var body = BodyCatalog.FindBodyIndex(survivor.bodyPrefab);
            for (var slot = 0; slot < (loadout ?? "").Length; slot++)
                run.player.loadout.bodyLoadoutManager.SetSkillVariant(body, slot, (uint)(loadout[slot] - '0'));
            onRunStartGlobal?.Invoke(run);
            run.BeginStage();
            return run;
        }

        void BeginStage()
        {
            new GameObject("Stage").AddComponent<Stage>();
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0, -.5f, 0); box.size = new Vector3(2000, 1, 2000);
            player.SpawnBody(Vector3.zero, Quaternion.identity);
        }

        /// <summary>The stage is completed, the scene unloads (all but what is kept on load) and the next stage starts with the players respawned.</summary>
        public void AdvanceStage()
        {
            Stage.instance.Complete();
            Loop.UnloadScene();
            BeginStage();
        }

        /// <summary>Ends the run and unloads everything it made.</summary>
        public void End()
        {
            DestroyImmediate(gameObject);
            foreach (var o in Loop.objects.ToArray()) if (o && !o.transform.parent && !o.asset && !before.Contains(o)) DestroyImmediate(o);
            NetworkServer.active = false;
        }

        /// <summary>A spot on the ground at a random bearing between the two distances from the destination.</summary>
        public Vector3 FindSafeTeleportPosition(CharacterBody characterBody, Transform targetDestination, float idealMinDistance, float idealMaxDistance)
        {
            // The characterBody argument is ignored in this stub, which casts straight down from a
            // random point and returns that point unchanged, even in mid-air, when the ray hits no
            // ground; the game instead picks its spot from the stage's ground nodes.
            var spot = targetDestination.position + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * UnityEngine.Random.Range(idealMinDistance, idealMaxDistance);
            return Physics.Raycast(spot + Vector3.up * 10, Vector3.down, out var hit, 40, LayerIndex.world.mask) ? hit.point : spot;
        }
    }

    /// <summary>The game's own assets, by address, and its catalogs.</summary>
    public static class GameAssets
    {
        static Dictionary<string, UnityEngine.Object> assets;
        internal static bool catalogsBuilt;
        public static GameObject[] masters = Array.Empty<GameObject>();
        public static SurvivorDef[] survivors = Array.Empty<SurvivorDef>();
        public static BuffDef[] buffs = Array.Empty<BuffDef>();
        public static SkillDef[] skills = Array.Empty<SkillDef>();
        public static SkillFamily[] families = Array.Empty<SkillFamily>();
        public static Type[] states = Array.Empty<Type>();

        public static UnityEngine.Object Find(string address)
        {
            assets ??= Build();
            return address != null && assets.TryGetValue(address, out var asset) ? asset : null;
        }

        internal static void BuildCatalogs()
        {
            if (catalogsBuilt) return;
            Find("");
            ItemCatalog.defs = Items();
            for (var i = 0; i < ItemCatalog.defs.Length; i++) ItemCatalog.defs[i].itemIndex = (ItemIndex)i;
            BodyCatalog.bodies = new[] { "CommandoBody", "BeetleBody" }.Select(n => (GameObject)assets[Base(n) + ".prefab"]).Concat(ContentAddition.bodies).ToArray();
            masters = new[] { "CommandoMonsterMaster", "BeetleMaster" }.Select(n => (GameObject)assets[Base(n) + ".prefab"]).Concat(ContentAddition.masters).ToArray();
            survivors = new[] { (SurvivorDef)assets["RoR2/Base/Commando/Commando.asset"] }.Concat(ContentAddition.survivors).ToArray();
            for (var i = 0; i < survivors.Length; i++) survivors[i].survivorIndex = (SurvivorIndex)i;
            buffs = ContentAddition.buffs.ToArray();
            for (var i = 0; i < buffs.Length; i++) buffs[i].buffIndex = (BuffIndex)i;
            skills = ContentAddition.skills.ToArray();
            for (var i = 0; i < skills.Length; i++) skills[i].skillIndex = i;
            families = ContentAddition.families.ToArray();
            states = ContentAddition.states.ToArray();
            catalogsBuilt = true;
        }

        static string Base(string name) => name.StartsWith("Beetle") ? "RoR2/Base/Beetle/" + name : "RoR2/Base/Commando/" + name;

        static ItemDef[] Items()
        {
            ItemDef Item(string name, ItemTier tier, params ItemTag[] tags)
            {
                var def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name; def.tier = tier; def.tags = tags; def.hidden = tier == ItemTier.NoTier;
                return def;
            }
            return new[]
            {
                Item("Syringe", ItemTier.Tier1, ItemTag.Damage), Item("Crowbar", ItemTier.Tier1, ItemTag.Damage),
                Item("Medkit", ItemTier.Tier1, ItemTag.Healing), Item("Hoof", ItemTier.Tier1, ItemTag.Utility),
                Item("Feather", ItemTier.Tier2, ItemTag.Utility), Item("Seed", ItemTier.Tier2, ItemTag.Healing),
                Item("Behemoth", ItemTier.Tier3, ItemTag.Damage), Item("ExtraLife", ItemTier.Tier3, ItemTag.Healing, ItemTag.CannotCopy),
                Item("Knurl", ItemTier.Boss, ItemTag.Healing, ItemTag.Utility), Item("TreasureCache", ItemTier.Tier1, ItemTag.Utility),
                Item("ScrapWhite", ItemTier.Tier1, ItemTag.WorldUnique, ItemTag.Scrap), Item("ScrapGreen", ItemTier.Tier2, ItemTag.WorldUnique, ItemTag.Scrap),
                Item("ScrapRed", ItemTier.Tier3, ItemTag.WorldUnique, ItemTag.Scrap), Item("ScrapYellow", ItemTier.Boss, ItemTag.WorldUnique, ItemTag.Scrap),
                Item("BoostHp", ItemTier.NoTier)
            };
        }

        static Dictionary<string, UnityEngine.Object> Build()
        {
            var shader = new Shader { name = "HGStandard" };
            var material = new Material(shader) { name = "matCommandoDualies" };
            var commando = Body("CommandoBody", material, true);
            var beetle = Body("BeetleBody", material, false);
            beetle.GetComponent<CharacterBody>().baseNameToken = "BEETLE_BODY_NAME";
            var display = GameObject.Asset("CommandoDisplay");
            Skeleton(display.transform, material, null);
            var pistols = GameObject.Asset("mdlCommandoDualies");
            foreach (var side in new[] { "l", "r" }) Pistol(pistols.transform, side, material);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Commando"; survivor.bodyPrefab = commando; survivor.displayPrefab = display;
            Language.strings["COMMANDO_BODY_NAME"] = "Commando";
            Language.strings["BEETLE_BODY_NAME"] = "Beetle";
            return new Dictionary<string, UnityEngine.Object>
            {
                ["RoR2/Base/Shaders/HGStandard.shader"] = shader,
                ["RoR2/Base/Commando/matCommandoDualies.mat"] = material,
                ["RoR2/Base/Commando/mdlCommandoDualies.fbx"] = pistols,
                ["RoR2/Base/Commando/Commando.asset"] = survivor,
                ["RoR2/Base/Commando/CommandoBody.prefab"] = commando,
                ["RoR2/Base/Commando/CommandoMonsterMaster.prefab"] = Master("CommandoMonsterMaster", commando),
                ["RoR2/Base/Beetle/BeetleBody.prefab"] = beetle,
                ["RoR2/Base/Beetle/BeetleMaster.prefab"] = Master("BeetleMaster", beetle),
            };
        }

        static GameObject Master(string name, GameObject body)
        {
            var go = GameObject.Asset(name);
            go.AddComponent<CharacterMaster>().bodyPrefab = body;
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            go.AddComponent<BaseAI>().skillDrivers = new[] { chase };
            return go;
        }

        static GameObject Body(string name, Material material, bool skills)
        {
            var go = GameObject.Asset(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name == "CommandoBody" ? "COMMANDO_BODY_NAME" : name;
            var health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            foreach (var machine in new[] { "Body", "Weapon" })
            {
                var m = go.AddComponent<EntityStateMachine>();
                m.customName = machine;
                m.mainStateType = m.initialStateType = new SerializableEntityStateType(machine == "Body" ? typeof(GenericCharacterMain) : typeof(Idle));
            }
            var locator = go.AddComponent<SkillLocator>();
            if (skills)
            {
                locator.primary = Skill(go, "FirePistol", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "Weapon");
                locator.secondary = Skill(go, "FireFMJ", typeof(Idle), "Weapon");
                locator.utility = Skill(go, "Roll", typeof(Idle), "Body");
                locator.special = Skill(go, "Barrage", typeof(Idle), "Weapon");
            }
            var hurtBox = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurtBox.transform.SetParent(go.transform, false);
            hurtBox.transform.localPosition = Vector3.up;
            hurtBox.AddComponent<SphereCollider>().radius = .6f;
            hurtBox.AddComponent<HurtBox>().healthComponent = health;
            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(go.transform, false);
            var model = Skeleton(modelBase.transform, material, name);
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            return go;
        }

        static GenericSkill Skill(GameObject body, string name, Type state, string machine)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = "Commando" + name;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Commando" + name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = name;
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(skill, family);
            return skill;
        }

        /// <summary>The Commando's model: its skeleton in meters, facing +z, a skinned mesh and two pistols; a body's model also gets its skin.</summary>
        static GameObject Skeleton(Transform parent, Material material, string body)
        {
            var model = new GameObject("mdlCommandoDualies");
            model.transform.SetParent(parent, false);
            var bones = new Dictionary<string, Transform>();
            void Bone(string name, string parentBone, float x, float y, float z)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parentBone == null ? model.transform : bones[parentBone], false);
                t.localPosition = new Vector3(x, y, z);
                bones[name] = t;
            }
            Bone("pelvis", null, 0, .95f, 0); Bone("stomach", "pelvis", 0, .15f, 0); Bone("chest", "stomach", 0, .25f, 0); Bone("head", "chest", 0, .3f, 0);
            foreach (var (side, s) in new[] { ("l", -1f), ("r", 1f) })
            {
                Bone("upper_arm." + side, "chest", .2f * s, .15f, 0); Bone("lower_arm." + side, "upper_arm." + side, .28f * s, 0, 0);
                Bone("hand." + side, "lower_arm." + side, .25f * s, 0, 0); Bone("gun." + side, "hand." + side, 0, 0, .1f);
                Bone("thigh." + side, "pelvis", .1f * s, -.05f, 0); Bone("calf." + side, "thigh." + side, 0, -.42f, 0);
                Bone("foot." + side, "calf." + side, 0, -.42f, 0); Bone("toe." + side, "foot." + side, 0, -.06f, .12f);
            }
            var meshObject = new GameObject("CommandoMesh");
            meshObject.transform.SetParent(model.transform, false);
            var skinned = meshObject.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = new Mesh { name = "CommandoMesh", vertices = new[] { Vector3.zero, Vector3.up, Vector3.forward } };
            skinned.sharedMaterial = material;
            skinned.bones = bones.Values.ToArray();
            var renderers = new List<Renderer> { skinned };
            foreach (var side in new[] { "l", "r" }) renderers.Add(Pistol(bones["gun." + side], side, material).GetComponent<Renderer>());
            var infos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On }).ToArray();
            model.AddComponent<CharacterModel>().baseRendererInfos = infos;
            model.AddComponent<Animator>();
            if (body == null) return model;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCommandoDefault";
            skin.nameToken = "COMMANDO_DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = infos;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        static GameObject Pistol(Transform parent, string side, Material material)
        {
            var gun = new GameObject(parent.name == "gun." + side ? "GunMesh." + side : "gun." + side);
            gun.transform.SetParent(parent, false);
            gun.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "CommandoGun", vertices = new[] { Vector3.zero, Vector3.forward * .2f, Vector3.up * .1f } };
            gun.AddComponent<MeshRenderer>().sharedMaterial = material;
            return gun;
        }
    }
}
