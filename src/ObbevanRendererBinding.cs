/*
 * Makes a CharacterModel draw this model's renderers, leaving out those listed in model.bike, and
 * keeps it that way. LateUpdate puts the list back whenever another component replaces the array.
 * A skin change first applies skin materials and then refreshes each default material. Restore
 * sets forceUpdate and, by reflection, the private materialsDirty flag so the CharacterModel
 * rebuilds its materials.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BravaRio
{
    public sealed class ObbevanRendererBinding : MonoBehaviour
    {
        static readonly FieldInfo Dirty = AccessTools.Field(typeof(CharacterModel), "materialsDirty");
        OriginalModel model;
        CharacterModel characterModel;
        ModelSkinController skinController;
        CharacterModel.RendererInfo[] renderers;
        public void Initialize(CharacterModel cm, OriginalModel model)
        {
            this.model = model;
            characterModel = cm;
            renderers = model.renderers.Where(r => !model.bike.Contains(r)).Select(r => new CharacterModel.RendererInfo { renderer = r,
                defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false }).ToArray();
            skinController = cm.GetComponent<ModelSkinController>();
            if (skinController) skinController.onSkinApplied += SkinApplied;
            Restore();
        }

        void Restore()
        {
            characterModel.baseRendererInfos = renderers;
            characterModel.forceUpdate = true;
            Dirty.SetValue(characterModel, true);
        }

        void SkinApplied(int index)
        {
            model.GetComponent<ObbevanSkinMaterials>().Apply(index);
            // Must run after Apply so the defaults capture the materials Apply just assigned.
            for (int i = 0; i < renderers.Length; i++) renderers[i].defaultMaterial = renderers[i].renderer.sharedMaterial;
            Restore();
        }

        void LateUpdate()
        {
            // Compares references rather than contents, so any replacement array triggers a
            // restore in the next LateUpdate.
            if (characterModel && renderers != null && !ReferenceEquals(characterModel.baseRendererInfos, renderers)) Restore();
        }
        void OnDestroy() { if (skinController) skinController.onSkinApplied -= SkinApplied; }
    }
}
