/*
 * Defines eight skins. Create builds SkinDefs with localized names, generated swatch icons and
 * empty parameters, while ObbevanSkinMaterials makes the visible change when Apply receives a skin
 * index. Skins 1 to 4 swap textures per renderer through MaterialFor, which reads a materials.txt
 * listing. Skins 5 and up load a whole variant model whose meshes, bones and materials replace the
 * base renderers', and the variant's bones copy the base pose every LateUpdate. Skin 7 also adds
 * overlay layers. A Harmony postfix passes the mannequin loadout's skin to its appearance
 * component.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.SurvivorMannequins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BravaRio
{
    internal static class ObbevanSkins
    {
        /// <summary>
        /// Names, English and MainColors are indexed in parallel by skin index; Names.Length sets
        /// the skin count of eight.
        /// </summary>
        static readonly string[] Names = { "守望先锋", "嗔恚盖", "掉举盖", "惛眠盖", "欲爱盖", "赛博车手", "科技女巫", "裁决者" };
        static readonly string[] English = { "Overwatch", "Ill Will", "Restlessness", "Sloth", "Desire", "Cyber Rider", "Tech Witch", "Adjudicator" };
        static readonly Color[] MainColors =
        {
            new Color(.84f,.86f,.86f),      new Color(.12f,.43f,.66f),
            new Color(.96f,.69f,.08f),      new Color(.43f,.80f,.06f),
            new Color(.65f,.18f,.60f),      new Color(.12f,.16f,.22f),
            new Color(.26f,.12f,.40f),      new Color(.84f,.68f,.39f)
        };
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// The two diagonals split the icon into four triangles. With y counting up from the bottom
        /// row, top gets the main color, left dark grey and right light grey. Bottom gets red for
        /// skin 0, otherwise the main color lightened 30% toward white. A 3-pixel border is drawn
        /// over all of it, so pixel (10, 50) falls in the left, dark triangle.
        /// </summary>
        static Sprite Swatch(int index)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "ObbevanSkinSwatch" + index };
            var pixels = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                var color = y > x ? (y > 63 - x ? MainColors[index] : new Color(.16f, .18f, .22f))
                    : (y > 63 - x ? new Color(.72f, .74f, .78f) : (index == 0 ? new Color(.70f, .06f, .09f) : Color.Lerp(MainColors[index], Color.white, .30f)));
                if (x < 3 || y < 3 || x > 60 || y > 60) color = new Color(.85f, .87f, .90f);
                pixels[y * 64 + x] = color;
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        }
        public static SkinDef[] Create(GameObject root)
        {
            var result = new SkinDef[Names.Length];
            for (int i = 0; i < result.Length; i++)
            {
                string token = "OBBEVAN_SKIN_" + i;
                // The same English text goes under the default and "en" languages; Names supplies
                // the "zh-CN" text.
                LanguageAPI.Add(token, English[i]);
                LanguageAPI.Add(token, English[i], "en");
                LanguageAPI.Add(token, Names[i], "zh-CN");
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "ObbevanSkin" + i;
                skin.nameToken = token;
                skin.rootObject = root;
                // Skins carry empty parameters; the visible changes are applied by
                // ObbevanSkinMaterials when a skin is selected.
                skin.baseSkins = new SkinDef[0];
                skin.icon = Swatch(i);
                skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams.rendererInfos = new CharacterModel.RendererInfo[0];
                skin.skinDefParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[0];
                skin.skinDefParams.meshReplacements = new SkinDefParams.MeshReplacement[0];
                result[i] = skin;
            }
            return result;
        }

        /// <summary>
        /// Results are cached per source material instance and skin, misses included, so each
        /// materials.txt is read at most once per material and skin. Each line is "part|file", the
        /// first line whose part matches wins, and loaded textures are shared across materials by
        /// path.
        /// </summary>
        public static Material MaterialFor(Material source, int part, int skin)
        {
            // Out-of-range indices clamp to an end value: -1 becomes 0 and 9 becomes 7, and both
            // of those return the source.
            skin = Mathf.Clamp(skin, 0, Names.Length - 1);
            // Skin 0 is the base look; skins 5 and up bring their own materials through variant
            // models.
            if (skin == 0 || skin >= 5) return source;
            string key = source.GetInstanceID() + ":" + skin;
            if (Materials.TryGetValue(key, out var replacement)) return replacement;
            string folder = Path.Combine(Plugin.Assets, "skins/" + skin);
            foreach (var line in File.ReadAllLines(Path.Combine(folder, "materials.txt")))
            {
                var fields = line.Split('|');
                if (fields.Length != 2 || fields[0] != part.ToString()) continue;
                string path = Path.Combine(folder, fields[1]);
                if (!Textures.TryGetValue(path, out var texture))
                {
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // decoded image.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    texture.LoadImage(File.ReadAllBytes(path));
                    texture.name = "ObbevanSkin" + skin + "_" + fields[1];
                    Textures.Add(path, texture);
                }
                replacement = new Material(source) { name = source.name + "_Skin" + skin, mainTexture = texture };
                if (part == 1) OriginalModel.ConfigureDecal(replacement, Plugin.Assets);
                Materials.Add(key, replacement);
                return replacement;
            }
            // Caches the miss so a part absent from materials.txt does not trigger another file
            // read.
            Materials.Add(key, source);
            return source;
        }
    }

    /// <summary>
    /// Unity runs a higher execution order later in the frame, so this LateUpdate copies bones
    /// after components with lower order values have moved the base skeleton.
    /// </summary>
    [DefaultExecutionOrder(12010)]
    public sealed class ObbevanSkinMaterials : MonoBehaviour
    {
        OriginalModel model, activeVariant;
        JudgeSkinReaction reaction;
        readonly List<SkinnedMeshRenderer> extras = new List<SkinnedMeshRenderer>();
        readonly Dictionary<int, OriginalModel> variants = new Dictionary<int, OriginalModel>();
        readonly Dictionary<int, VariantBraids> braidVariants = new Dictionary<int, VariantBraids>();
        /// <summary>
        /// These snapshots of each base renderer's material, mesh and bones are index-aligned with
        /// model.renderers and restore the base look when a non-variant skin is chosen.
        /// </summary>
        Material[] originals;
        Mesh[] meshes;
        Transform[][] bones;
        Transform[] sourceBones, targetBones;
        VariantBraids activeBraids;
        /// <summary>
        /// Starting at -1 makes the first Apply run; calling again with the current index does
        /// nothing.
        /// </summary>
        int selected = -1;
        public void Initialize(OriginalModel value)
        {
            model = value;
            reaction = gameObject.AddComponent<JudgeSkinReaction>();
            reaction.Initialize(model);
            originals = model.renderers.Select(r => r.sharedMaterial).ToArray();
            meshes = model.renderers.Select(r => r.sharedMesh).ToArray();
            bones = model.renderers.Select(r => r.bones).ToArray();
        }
        public void Apply(int skin)
        {
            if (selected == skin) return;
            selected = skin;
            reaction.Select(skin);
            activeVariant = null;
            activeBraids = null;
            // Layers other than 20 own the material made for them, so it goes with the layer.
            foreach (var extra in extras) if (extra) { if (extra.name != "JudgeLayer20") Destroy(extra.sharedMaterial); Destroy(extra.gameObject); }
            extras.Clear();
            if (skin >= 5)
            {
                // Each variant loads once, on first use, and stays inactive; only its bones are
                // driven, and its meshes and materials are borrowed.
                if (!variants.TryGetValue(skin, out activeVariant))
                {
                    activeVariant = OriginalModel.Load(model.transform, Path.Combine(Plugin.Assets, "skins/" + skin), originals[0].shader);
                    activeVariant.gameObject.name = "ObbevanVariant" + skin;
                    activeVariant.gameObject.SetActive(false);
                    variants.Add(skin, activeVariant);
                    braidVariants.Add(skin, new VariantBraids(activeVariant, skin));
                }
                activeBraids = braidVariants[skin];
                var lookup = model.bones.ToDictionary(b => b.name);
                // Matches "bone_" bones by name in both models and sorts them parents first,
                // because setting a parent's world pose after its child would move the child
                // again.
                targetBones = activeVariant.bones.Where(b => b.name.StartsWith("bone_") && lookup.ContainsKey(b.name)).OrderBy(b => Depth(b)).ToArray();
                sourceBones = targetBones.Select(b => lookup[b.name]).ToArray();
            }
            for (int i = 0; i < originals.Length; i++)
            {
                var renderer = model.renderers[i];
                // Renderer names are expected to be "ObbevanPart" followed by a number.
                int part = int.Parse(renderer.name.Substring("ObbevanPart".Length));
                if (activeVariant)
                {
                    // First throws if the variant has no renderer with the same name.
                    var variantRenderer = activeVariant.renderers.First(v => v.name == renderer.name);
                    renderer.sharedMesh = variantRenderer.sharedMesh;
                    renderer.bones = variantRenderer.bones;
                    renderer.sharedMaterial = variantRenderer.sharedMaterial;
                }
                else
                {
                    renderer.sharedMesh = meshes[i];
                    renderer.bones = bones[i];
                    renderer.sharedMaterial = ObbevanSkins.MaterialFor(originals[i], part, skin);
                }
            }
            // Variant parts numbered 20 and up become overlay layers: 20 on part 8, 21 on part 5,
            // all others on part 12. Layer 20 keeps the variant material and is shown only once
            // reaction.Evolved is set. Other layers get their own tinted copy of the trail
            // material, which Apply destroys together with the layer.
            if (skin == 7)
            {
                foreach (var source in activeVariant.renderers.Where(r => int.Parse(r.name.Substring("ObbevanPart".Length)) >= 20))
                {
                    int part = int.Parse(source.name.Substring("ObbevanPart".Length));
                    var target = model.renderers.First(r => r.name == "ObbevanPart" + (part == 20 ? 8 : part == 21 ? 5 : 12));
                    var layer = SurfaceEnergy.Overlay(target, source.sharedMaterial, "JudgeLayer" + part);
                    layer.sharedMesh = source.sharedMesh;
                    layer.bones = source.bones;
                    layer.rootBone = source.rootBone;
                    if (part != 20)
                    {
                        ObbevanVfx.Warmup();
                        var material = new Material(ObbevanVfx.TrailMaterial);
                        material.mainTexture = source.sharedMaterial.mainTexture;
                        material.SetColor("_TintColor", new Color(1f, .64f, .24f, .55f));
                        layer.sharedMaterial = material;
                    }
                    extras.Add(layer);
                }
            }
            // Running LateUpdate at once syncs bones, braids and layer visibility in the same
            // frame as the skin change.
            LateUpdate();
        }
        /// <summary>
        /// Counts ancestors, so a root transform has depth 0.
        /// </summary>
        static int Depth(Transform t) { int depth = 0; while (t.parent) { depth++; t = t.parent; } return depth; }
        void LateUpdate()
        {
            // Each layer is shown only while the renderer on its parent transform is enabled.
            foreach (var extra in extras) if (extra) extra.enabled = extra.transform.parent.GetComponent<SkinnedMeshRenderer>().enabled &&
                (extra.name != "JudgeLayer20" || reaction.Evolved);
            if (activeVariant)
                for (int i = 0; i < targetBones.Length; i++)
                {
                    // Copies world position and rotation but local scale.
                    targetBones[i].position = sourceBones[i].position;
                    targetBones[i].rotation = sourceBones[i].rotation;
                    targetBones[i].localScale = sourceBones[i].localScale;
                }
            if (activeBraids != null) activeBraids.Apply();
        }
    }

    [HarmonyPatch(typeof(SurvivorMannequinSlotController), "ApplyLoadoutToMannequinInstance")]
    internal static class ObbevanMannequinSkin
    {
        /// <summary>
        /// Reads the controller's private fields by name through reflection and acts only on
        /// mannequins carrying ObbevanAppearance, passing the loadout's skin index for ObbevanBody.
        /// </summary>
        static void Postfix(SurvivorMannequinSlotController __instance)
        {
            var instance = AccessTools.Field(__instance.GetType(), "mannequinInstanceTransform").GetValue(__instance) as Transform;
            if (!instance) return;
            var appearance = instance.GetComponent<ObbevanAppearance>();
            if (!appearance) return;
            var loadout = AccessTools.Field(__instance.GetType(), "currentLoadout").GetValue(__instance) as Loadout;
            if (loadout != null) appearance.SelectSkin((int)loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex("ObbevanBody")));
        }
    }
}
