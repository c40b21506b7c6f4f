// Stand-in for the host game (content loading, catalogs, text, prefab helpers), not its code: the load sequence and the game assets the plug-in asks for, built plainly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public sealed class LoadStaticContentAsyncArgs
    {
        public float Progress { get; private set; }
        public void ReportProgress(float progress) => Progress = progress;
    }
    public sealed class GetContentPackAsyncArgs { public ContentPack output; }
    public sealed class FinalizeAsyncArgs { }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] items) => assets.AddRange(items);
        public int Length => assets.Count;
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        string _identifier;
        public string identifier => _identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(),
            masterPrefabs = new NamedAssetCollection<GameObject>(), networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        internal ContentPack Named(string name) { _identifier = name; return this; }

        public static void Copy(ContentPack from, ContentPack to)
        {
            to._identifier = from._identifier;
            to.bodyPrefabs.Add(from.bodyPrefabs.ToArray()); to.masterPrefabs.Add(from.masterPrefabs.ToArray());
            to.networkedObjectPrefabs.Add(from.networkedObjectPrefabs.ToArray()); to.skillDefs.Add(from.skillDefs.ToArray());
            to.skillFamilies.Add(from.skillFamilies.ToArray()); to.buffDefs.Add(from.buffDefs.ToArray());
            to.equipmentDefs.Add(from.equipmentDefs.ToArray()); to.itemDefs.Add(from.itemDefs.ToArray());
            to.survivorDefs.Add(from.survivorDefs.ToArray()); to.effectDefs.Add(from.effectDefs.ToArray());
            to.entityStateTypes.Add(from.entityStateTypes.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        /// <summary>The packs of the last load, the game's own first.</summary>
        public static readonly List<ContentPack> Loaded = new List<ContentPack>();

        /// <summary>The providers the collect event hands out.</summary>
        public static List<IContentPackProvider> CollectProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            return providers;
        }

        /// <summary>Collect, load, generate, fill the catalogs, finalize, then raise onLoad.</summary>
        public static void LoadContent()
        {
            // Every provider step runs to the end at once, inside this single call, unlike the
            // game, which loads content over several frames.
            Loaded.Clear();
            Loaded.Add(GameAssets.GamePack());
            var providers = CollectProviders();
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Run(provider.GenerateContentPackAsync(args));
                Loaded.Add(args.output);
            }
            Catalogs.Fill(Loaded);
            foreach (var provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            RoR2Application.RaiseLoad();
        }

        /// <summary>
        /// Nested enumerators are drained in place, and any yielded value that is not an enumerator
        /// is skipped, so waits and yielded instructions take no time here.
        /// </summary>
        static void Run(IEnumerator routine)
        {
            while (routine.MoveNext()) if (routine.Current is IEnumerator nested) Run(nested);
        }
    }
}

namespace RoR2
{
    public sealed class BuffDef : ScriptableObject
    {
        public bool canStack, isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public sealed class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public sealed class EquipmentDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public Sprite pickupIconSprite;
        public float cooldown;
        public bool canDrop = true, enigmaCompatible = true, canBeRandomlyTriggered = true, appearsInSinglePlayer = true, appearsInMultiPlayer = true;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;

        /// <summary>Puts the pickup's equipment in the body's best slot; the pickup is then taken and announced.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AttemptGrant(ref PickupDef.GrantContext context)
        {
            var inventory = context.body.inventory;
            var query = Inventory.EquipmentLocationQueryArgs.defaultPickup;
            var location = inventory.FindBestEquipmentLocationOrCurrent(ref query);
            inventory.SetEquipmentIndex(context.controller.equipment.equipmentIndex, ref location);
            context.shouldDestroy = context.shouldNotify = true;
        }
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public SkinDefParams skinDefParams;
    }

    /// <summary>The game's catalogs: each def gets its index when content loads.</summary>
    public static class Catalogs
    {
        internal static void Fill(List<ContentPack> packs)
        {
            BodyCatalog.bodies = packs.SelectMany(p => p.bodyPrefabs).ToList();
            ItemCatalog.all = packs.SelectMany(p => p.itemDefs).ToList();
            EquipmentCatalog.all = packs.SelectMany(p => p.equipmentDefs).ToList();
            var buffs = packs.SelectMany(p => p.buffDefs).ToList();
            for (int i = 0; i < buffs.Count; i++) buffs[i].buffIndex = (BuffIndex)i;
            for (int i = 0; i < ItemCatalog.all.Count; i++) ItemCatalog.all[i].itemIndex = (ItemIndex)i;
            for (int i = 0; i < EquipmentCatalog.all.Count; i++) EquipmentCatalog.all[i].equipmentIndex = (EquipmentIndex)i;
            var effects = packs.SelectMany(p => p.effectDefs).ToList();
            for (int i = 0; i < effects.Count; i++)
            {
                effects[i].index = (EffectIndex)i;
                var component = effects[i].prefab.GetComponent<EffectComponent>();
                if (component) component.effectIndex = (EffectIndex)i;
            }
        }
    }

    public static class BodyCatalog
    {
        internal static List<GameObject> bodies = new List<GameObject>();
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodies.FindIndex(b => b.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodies.Count ? bodies[(int)index] : null;
    }

    public static class ItemCatalog
    {
        internal static List<ItemDef> all = new List<ItemDef>();
        public static ItemIndex FindItemIndex(string itemName) => (ItemIndex)all.FindIndex(i => i.name == itemName);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < all.Count ? all[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        internal static List<EquipmentDef> all = new List<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < all.Count ? all[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string equipmentName) => (EquipmentIndex)all.FindIndex(e => e.name == equipmentName);
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the paths listed in GameAssets.Build return an asset, and any other path gives null
        /// in this stub, unlike the game, which loads the asset stored at that path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => GameAssets.Load(path) as T;
    }

    /// <summary>The game's own assets that the plug-in loads, each built once, plainly, with the parts the plug-in touches.</summary>
    public static class GameAssets
    {
        static readonly Dictionary<string, Object> built = new Dictionary<string, Object>();
        static Transform holder;

        public static readonly Shader Standard = new Shader("Hopoo Games/Deferred/Standard",
            P("_Color", ShaderPropertyType.Color), P("_MainTex", ShaderPropertyType.Texture), P("_EmPower", ShaderPropertyType.Float),
            P("_EmColor", ShaderPropertyType.Color), P("_EmTex", ShaderPropertyType.Texture), P("_NormalStrength", ShaderPropertyType.Float),
            P("_DiffuseBoost", ShaderPropertyType.Float), P("_RimStrength", ShaderPropertyType.Float), P("_SpecularStrength", ShaderPropertyType.Float),
            P("_SpecularExponent", ShaderPropertyType.Float), P("_SpecularColor", ShaderPropertyType.Color),
            P("_EnableCutout", ShaderPropertyType.Float, "Toggle(CUTOUT)"), P("_DecalLayer", ShaderPropertyType.Float));
        public static readonly Shader CloudRemap = new Shader("Hopoo Games/FX/Cloud Remap",
            P("_TintColor", ShaderPropertyType.Color), P("_MainTex", ShaderPropertyType.Texture), P("_SrcBlend", ShaderPropertyType.Float),
            P("_DstBlend", ShaderPropertyType.Float), P("_ZWrite", ShaderPropertyType.Float), P("_Cull", ShaderPropertyType.Float),
            P("_RemapTex", ShaderPropertyType.Texture), P("_InvFade", ShaderPropertyType.Float), P("_DisableRemapOn", ShaderPropertyType.Float));
        public static readonly Shader EnergyShield = new Shader("Hopoo Games/FX/Energy Shield",
            P("_TintColor", ShaderPropertyType.Color), P("_Color", ShaderPropertyType.Color), P("_MainTex", ShaderPropertyType.Texture),
            P("_Boost", ShaderPropertyType.Float), P("_ExternalAlpha", ShaderPropertyType.Float), P("_OffsetAmount", ShaderPropertyType.Float),
            P("_FresnelPower", ShaderPropertyType.Float), P("_ZWrite", ShaderPropertyType.Float), P("_ColorRamp", ShaderPropertyType.Texture),
            P("_RemapTex", ShaderPropertyType.Texture));
        static Shader.Property P(string name, ShaderPropertyType type, params string[] attributes) => new Shader.Property(name, type, attributes);

        public static Object Load(string key)
        {
            if (!built.TryGetValue(key, out var asset)) built[key] = asset = Build(key);
            return asset;
        }

        static Object Build(string key) => key switch
        {
            "Prefabs/CharacterBodies/CommandoBody" => CommandoBody(),
            "Prefabs/CharacterMasters/CommandoMonsterMaster" => MonsterMaster(),
            "Prefabs/Effects/ImpactEffects/HitsparkCommando" => Hitspark(),
            "Prefabs/Crosshair/StandardCrosshair" => Crosshair(),
            "RoR2/Base/Common/VFX/matTracer.mat" => new Material(CloudRemap) { name = "matTracer" },
            "RoR2/Base/Bandit2/matBandit2Explosion.mat" => new Material(CloudRemap) { name = "matBandit2Explosion" },
            "RoR2/DLC3/Items/ShieldBooster/matEnergyShield2.mat" => EnergyShieldMaterial(),
            "RoR2/DLC1/Railgunner/RailgunnerSniperTargetVisualizerLight.prefab" => SniperVisualizer(),
            "Prefabs/DisplayItem" => Prefab("DisplayItem"),
            _ => null
        };

        /// <summary>Prefabs stay under an inactive holder that outlives scene changes.</summary>
        internal static Transform Holder
        {
            get
            {
                if (!holder)
                {
                    var go = new GameObject("Prefabs");
                    go.SetActive(false);
                    Object.DontDestroyOnLoad(go);
                    holder = go.transform;
                }
                return holder;
            }
        }

        static GameObject Prefab(string name, params Type[] types)
        {
            var go = new GameObject(name, types);
            go.transform.SetParent(Holder, false);
            return go;
        }

        static GameObject Child(GameObject parent, string name, Vector3 position, params Type[] types)
        {
            var go = new GameObject(name, types);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            return go;
        }

        /// <summary>The game's own items and second equipment, with the Commando body and master.</summary>
        internal static ContentPack GamePack()
        {
            var pack = new ContentPack().Named("RoR2.BaseContent");
            pack.itemDefs.Add(new[] { "IncreasePrimaryDamage", "SecondarySkillMagazine", "Hoof" }.Select(Item).ToArray());
            var equipment = ScriptableObject.CreateInstance<EquipmentDef>();
            equipment.name = "Fruit"; equipment.nameToken = "EQUIPMENT_FRUIT_NAME"; equipment.cooldown = 45f;
            pack.equipmentDefs.Add(new[] { equipment });
            pack.bodyPrefabs.Add(new[] { (GameObject)Load("Prefabs/CharacterBodies/CommandoBody") });
            pack.masterPrefabs.Add(new[] { (GameObject)Load("Prefabs/CharacterMasters/CommandoMonsterMaster") });
            pack.effectDefs.Add(new[] { new EffectDef((GameObject)Load("Prefabs/Effects/ImpactEffects/HitsparkCommando")) });
            return pack;
        }

        static ItemDef Item(string name)
        {
            if (built.TryGetValue("Items/" + name, out var existing)) return (ItemDef)existing;
            var item = ScriptableObject.CreateInstance<ItemDef>();
            item.name = name;
            built["Items/" + name] = item;
            return item;
        }

        static readonly (string name, Vector3 position)[] Skeleton =
        {
            ("Base", Vector3.zero), ("Pelvis", new Vector3(0, 0.95f, 0)), ("Stomach", new Vector3(0, 1.1f, 0)), ("Chest", new Vector3(0, 1.35f, 0)),
            ("Head", new Vector3(0, 1.65f, 0)), ("UpperArmR", new Vector3(0.2f, 1.45f, 0)), ("LowerArmR", new Vector3(0.45f, 1.45f, 0)),
            ("HandR", new Vector3(0.7f, 1.45f, 0)), ("UpperArmL", new Vector3(-0.2f, 1.45f, 0)), ("LowerArmL", new Vector3(-0.45f, 1.45f, 0)),
            ("HandL", new Vector3(-0.7f, 1.45f, 0)), ("ThighR", new Vector3(0.12f, 0.9f, 0)), ("CalfR", new Vector3(0.12f, 0.5f, 0)),
            ("FootR", new Vector3(0.12f, 0.08f, 0)), ("ThighL", new Vector3(-0.12f, 0.9f, 0)), ("CalfL", new Vector3(-0.12f, 0.5f, 0)),
            ("FootL", new Vector3(-0.12f, 0.08f, 0)), ("Finger22R", new Vector3(0.78f, 1.45f, 0.02f)), ("Finger42R", new Vector3(0.78f, 1.45f, -0.02f)),
            ("GunR", new Vector3(0.75f, 1.45f, 0.2f)), ("GunL", new Vector3(-0.75f, 1.45f, 0.2f)), ("LeftJet", new Vector3(-0.15f, 1.35f, -0.2f))
        };

        static GameObject CommandoBody()
        {
            var body = Prefab("CommandoBody");
            body.AddComponent<NetworkIdentity>();
            var character = body.AddComponent<CharacterBody>();
            character.baseNameToken = "COMMANDO_BODY_NAME"; character.baseMaxHealth = 110; character.levelMaxHealth = 33;
            character.baseDamage = 12; character.levelDamage = 2.4f; character.baseMoveSpeed = 7;
            character.defaultCrosshairPrefab = (GameObject)Load("Prefabs/Crosshair/StandardCrosshair");
            var health = body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterMotor>();
            var direction = body.AddComponent<CharacterDirection>();
            var skills = body.AddComponent<SkillLocator>();
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            var shoot = ScriptableObject.CreateInstance<SkillDef>();
            shoot.name = "CommandoWeaponSkill"; shoot.activationStateMachineName = "Weapon"; shoot.activationState = new SerializableEntityStateType(typeof(Idle));
            family.variants = new[] { new SkillFamily.Variant { skillDef = shoot } };
            GenericSkill Skill()
            {
                var skill = body.AddComponent<GenericSkill>();
                typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(skill, family);
                return skill;
            }
            skills.primary = Skill(); skills.secondary = Skill(); skills.utility = Skill(); skills.special = Skill();
            foreach (var (name, main) in new[] { ("Body", typeof(CharacterMain)), ("Weapon", typeof(Idle)) })
            {
                var machine = body.AddComponent<EntityStateMachine>();
                machine.customName = name;
                machine.mainStateType = machine.initialStateType = new SerializableEntityStateType(main);
            }
            body.AddComponent<EquipmentSlot>();

            var hurtBox = Child(body, "HurtBox", Vector3.zero);
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            hurtBox.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            hurtBox.AddComponent<HurtBox>().healthComponent = health;

            var modelBase = Child(body, "ModelBase", Vector3.down * CharacterBody.HalfHeight);
            var model = Child(modelBase, "mdlCommandoDualies", Vector3.zero);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            direction.targetTransform = modelBase.transform;
            var locator = model.AddComponent<ChildLocator>();
            foreach (var (name, position) in Skeleton) locator.AddChild(name, Child(model, name, position).transform);
            model.AddComponent<LODGroup>();
            var texture = new Texture2D(4, 4) { name = "texCommandoDiffuse" };
            var material = new Material(Standard) { name = "matCommandoDualies", mainTexture = texture };
            var mesh = new Mesh { name = "meshCommando", vertices = new[] { new Vector3(-0.3f, 0, 0), new Vector3(0.3f, 0, 0), new Vector3(0, 1.8f, 0) }, triangles = new[] { 0, 1, 2 } };
            var renderer = Child(model, "CommandoMesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh; renderer.sharedMaterial = material;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = character;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On } };
            characterModel.mainSkinnedMeshRenderer = renderer;
            characterModel.itemDisplayRuleSet = ItemDisplays();
            return body;
        }

        static ItemDisplayRuleSet ItemDisplays()
        {
            var display = (GameObject)Load("Prefabs/DisplayItem");
            ItemDisplayRuleSet.KeyAssetRuleGroup Group(string item, params string[] children) => new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                keyAsset = Item(item),
                displayRuleGroup = new DisplayRuleGroup
                {
                    rules = children.Select(child => new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = display, childName = child,
                        localPos = new Vector3(0, 0.2f, 0.1f), localScale = Vector3.one * 0.3f
                    }).ToArray()
                }
            };
            var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            set.name = "idrsCommando";
            set.keyAssetRuleGroups = new[] { Group("IncreasePrimaryDamage", "Head"), Group("SecondarySkillMagazine", "GunR", "GunL"), Group("Hoof", "ThighR", "ThighL", "CalfL") };
            return set;
        }

        static GameObject Crosshair()
        {
            var crosshair = Prefab("StandardCrosshair", typeof(RectTransform));
            foreach (var (name, size) in new[] { ("BarUp", new Vector2(4, 16)), ("BarDown", new Vector2(4, 16)), ("BarLeft", new Vector2(16, 4)), ("BarRight", new Vector2(16, 4)), ("Dot", new Vector2(4, 4)) })
            {
                var bar = Child(crosshair, name, Vector3.zero, typeof(RectTransform));
                ((RectTransform)bar.transform).sizeDelta = size;
                bar.AddComponent<Image>();
            }
            return crosshair;
        }

        static GameObject MonsterMaster()
        {
            var master = Prefab("CommandoMonsterMaster");
            master.AddComponent<CharacterMaster>().bodyPrefab = (GameObject)Load("Prefabs/CharacterBodies/CommandoBody");
            master.AddComponent<Inventory>();
            return master;
        }

        static GameObject Hitspark()
        {
            var effect = Prefab("HitsparkCommando");
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<EffectManagerHelper>();
            var sparks = Child(effect, "Sparks", Vector3.zero).AddComponent<ParticleSystem>();
            var fade = sparks.colorOverLifetime; fade.enabled = true;
            var speed = sparks.colorBySpeed; speed.enabled = true;
            sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(CloudRemap) { name = "matHitspark" };
            return effect;
        }

        static Material EnergyShieldMaterial()
        {
            var material = new Material(EnergyShield) { name = "matEnergyShield2" };
            material.SetTexture("_ColorRamp", new Texture2D(16, 1) { name = "texRampShield" });
            material.SetTexture("_RemapTex", new Texture2D(16, 1) { name = "texRampShieldRemap" });
            return material;
        }

        static GameObject SniperVisualizer()
        {
            var visualizer = Prefab("RailgunnerSniperTargetVisualizerLight", typeof(RectTransform));
            foreach (var name in new[] { "texUIHologramFaded", "texUIWeakPointMarker" })
                Child(visualizer, name, Vector3.zero, typeof(RectTransform)).AddComponent<Image>().sprite =
                    Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero).Named(name);
            return visualizer;
        }

        static Sprite Named(this Sprite sprite, string name) { sprite.name = name; return sprite; }
    }
}

namespace R2API
{
    /// <summary>
    /// InstantiateClone ignores registerNetwork in this stub, unlike R2API, which registers the
    /// clone as a network prefab when it is true.
    /// </summary>
    public static class PrefabAPI
    {
        /// <summary>A clone kept out of the scene, under an inactive holder, until the game instantiates it.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true) =>
            StandIn.Cloning.Hierarchy(original, name, RoR2.GameAssets.Holder);
    }

    public static class LanguageAPI
    {
        static readonly Dictionary<(string, string), string> texts = new Dictionary<(string, string), string>();
        public static void Add(string token, string text) => texts[(token, "")] = text;
        public static void Add(string token, string text, string language) => texts[(token, language)] = text;
        /// <summary>The language's text, else the untagged one, else the token itself.</summary>
        internal static string Lookup(string token, string language) =>
            texts.TryGetValue((token, language), out var text) || texts.TryGetValue((token, ""), out text) ? text : token;
    }
}
