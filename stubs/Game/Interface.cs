// Stand-in for the host game (run, HUD, select screen, text, audio settings), not its code: plain parts the plug-in reads and patches.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public sealed class Run : MonoBehaviour
    {
        public static Run instance;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public static class PauseManager
    {
        public static bool isPaused;
        public static bool pauseScreenOpen;
        public static bool PauseScreenIsOpen() => pauseScreenOpen;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        internal static void RaiseLoad() => onLoad?.Invoke();
    }

    /// <summary>The game's text for the current language.</summary>
    public static class Language
    {
        public static string currentLanguageName = "en";
        public static string GetString(string token) => R2API.LanguageAPI.Lookup(token, currentLanguageName);
    }

    public static class AudioManager
    {
        /// <summary>A volume setting as the game's console variables hold it: text, "100" meaning full.</summary>
        public sealed class VolumeVariable
        {
            public string value = "100";
            public string GetString() => value;
        }
        public static VolumeVariable cvVolumeMaster = new VolumeVariable(), cvVolumeSfx = new VolumeVariable();
    }

    public sealed class Loadout
    {
        public sealed class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex body) => skins.TryGetValue(body, out var skin) ? skin : 0u;
            public void SetSkinIndex(BodyIndex body, uint skin) => skins[body] = skin;
        }
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public event Action<int> onSkinApplied;
        public void ApplySkin(int skinIndex) => onSkinApplied?.Invoke(skinIndex);
    }

    /// <summary>Shows the body's renderers with their default materials and hangs item displays on the child locator's children.</summary>
    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool forceUpdate;
        [SerializeField] internal bool materialsDirty;
        [SerializeField] internal SkinnedMeshRenderer mainSkinnedMeshRenderer;
        readonly List<GameObject> itemDisplays = new List<GameObject>();
        public IReadOnlyList<GameObject> ItemDisplays => itemDisplays;

        void LateUpdate()
        {
            if (!materialsDirty && !forceUpdate) return;
            foreach (var info in baseRendererInfos)
                if (info.renderer) { info.renderer.sharedMaterial = info.defaultMaterial; info.renderer.shadowCastingMode = info.defaultShadowCastingMode; }
            materialsDirty = forceUpdate = false;
        }

        public void DisableAllItemDisplays()
        {
            foreach (var display in itemDisplays) Destroy(display);
            itemDisplays.Clear();
        }

        /// <summary>For each item held, its parented rules' prefabs under the named children.</summary>
        public void UpdateItemDisplay(Inventory inventory)
        {
            DisableAllItemDisplays();
            var locator = GetComponent<ChildLocator>();
            if (!itemDisplayRuleSet || !locator) return;
            foreach (var item in ItemCatalog.all)
            {
                if (inventory.GetItemCount(item.itemIndex) <= 0) continue;
                foreach (var rule in itemDisplayRuleSet.GetItemDisplayRuleGroup(item.itemIndex).rules ?? new ItemDisplayRule[0])
                {
                    var parent = locator.FindChild(rule.childName);
                    if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || !parent || !rule.followerPrefab) continue;
                    var display = Instantiate(rule.followerPrefab);
                    display.transform.SetParent(parent, false);
                    display.transform.localPosition = rule.localPos;
                    display.transform.localScale = rule.localScale;
                    itemDisplays.Add(display);
                }
            }
        }
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public sealed class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        readonly Dictionary<ItemIndex, DisplayRuleGroup> byItem = new Dictionary<ItemIndex, DisplayRuleGroup>();

        /// <summary>Builds the lookup by item from the groups.</summary>
        public void GenerateRuntimeValues()
        {
            byItem.Clear();
            foreach (var group in keyAssetRuleGroups)
                if (group.keyAsset is ItemDef item) byItem[item.itemIndex] = group.displayRuleGroup;
        }
        public DisplayRuleGroup GetItemDisplayRuleGroup(ItemIndex index)
        {
            if (byItem.Count == 0) GenerateRuntimeValues();
            return byItem.TryGetValue(index, out var group) ? group : new DisplayRuleGroup();
        }
        public void SetDisplayRuleGroup(UnityEngine.Object keyAsset, DisplayRuleGroup group)
        {
            int at = Array.FindIndex(keyAssetRuleGroups, g => g.keyAsset == keyAsset);
            if (at < 0) keyAssetRuleGroups = keyAssetRuleGroups.Append(new KeyAssetRuleGroup { keyAsset = keyAsset, displayRuleGroup = group }).ToArray();
            else keyAssetRuleGroups[at].displayRuleGroup = group;
        }
    }

    public static class Glyphs
    {
        static readonly Dictionary<string, string> bindings = new Dictionary<string, string>
        {
            ["PrimarySkill"] = "M1", ["SecondarySkill"] = "M2", ["UtilitySkill"] = "Shift", ["SpecialSkill"] = "R", ["Equipment"] = "Q", ["Jump"] = "Space"
        };
        /// <summary>The text of the key bound to the action.</summary>
        public static string GetGlyphString(MPEventSystem eventSystem, string actionName, Rewired.AxisRange axisRange) =>
            "[" + (bindings.TryGetValue(actionName, out var key) ? key : actionName) + "]";
    }
}

namespace RoR2.UI
{
    public sealed class MPEventSystem : UnityEngine.Object { }
    public sealed class MPEventSystemProvider : MonoBehaviour { public MPEventSystem eventSystem; }
    public sealed class MPButton : MonoBehaviour { }
    public class HGTextMeshProUGUI : TextMeshProUGUI { }
    /// <summary>Tracks world points on the HUD; the stand-in tracks none.</summary>
    public sealed class PointViewer : MonoBehaviour { }
    /// <summary>Marks weak points with the visualizer prefab; the stand-in keeps the prefab only.</summary>
    public sealed class SniperTargetViewer : MonoBehaviour { public GameObject visualizerPrefab; }

    public sealed class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new ReadOnlyCollection<HUD>(instances);
        public GameObject targetBodyObject, mainContainer;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public sealed class LoadoutPanelController : MonoBehaviour
    {
        /// <summary>A row of the loadout panel: one button per choice and a highlight over the chosen one.</summary>
        public sealed class Row
        {
            public RectTransform rowPanelTransform, buttonContainerTransform, choiceHighlightRect;

            /// <summary>The skin row: one MPButton per skin of the body's model, in a horizontal layout across the panel.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Row FromSkin(LoadoutPanelController owner, BodyIndex bodyIndex)
            {
                var row = new Row();
                row.rowPanelTransform = Rect("SkinRow", owner.transform);
                row.rowPanelTransform.anchorMin = new Vector2(0, 1); row.rowPanelTransform.anchorMax = Vector2.one;
                row.rowPanelTransform.sizeDelta = new Vector2(0, 48);
                row.buttonContainerTransform = Rect("ButtonContainer", row.rowPanelTransform);
                row.buttonContainerTransform.anchorMin = Vector2.zero; row.buttonContainerTransform.anchorMax = Vector2.one;
                row.buttonContainerTransform.sizeDelta = Vector2.zero;
                row.buttonContainerTransform.gameObject.AddComponent<HorizontalLayoutGroup>();
                row.choiceHighlightRect = Rect("ChoiceHighlight", row.rowPanelTransform);
                row.choiceHighlightRect.sizeDelta = new Vector2(48, 48);
                var model = BodyCatalog.GetBodyPrefab(bodyIndex)?.GetComponent<ModelLocator>()?.modelTransform;
                var skins = model ? model.GetComponent<ModelSkinController>()?.skins ?? new SkinDef[0] : new SkinDef[0];
                foreach (var skin in skins)
                {
                    var button = Rect("SkinButton_" + skin.name, row.buttonContainerTransform);
                    button.sizeDelta = new Vector2(48, 48);
                    button.gameObject.AddComponent<MPButton>();
                    button.gameObject.AddComponent<Image>().sprite = skin.icon;
                }
                return row;
            }

            static RectTransform Rect(string name, Transform parent)
            {
                var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                rect.SetParent(parent, false);
                return rect;
            }
        }
    }
}

namespace RoR2.SurvivorMannequins
{
    /// <summary>A select-screen slot: the survivor's display prefab stands in it as the mannequin, dressed in the loadout's skin.</summary>
    public sealed class SurvivorMannequinSlotController : MonoBehaviour
    {
        Transform mannequinInstanceTransform;
        Loadout currentLoadout;
        SurvivorDef currentSurvivorDef;
        public Transform Mannequin => mannequinInstanceTransform;

        public void Show(SurvivorDef survivor, Loadout loadout)
        {
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            var mannequin = Instantiate(survivor.displayPrefab);
            mannequin.transform.SetParent(transform, false);
            mannequinInstanceTransform = mannequin.transform;
            currentSurvivorDef = survivor;
            currentLoadout = loadout;
            ApplyLoadoutToMannequinInstance();
        }

        /// <summary>Applies the loadout's skin through the mannequin's skin controller, when it has one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ApplyLoadoutToMannequinInstance()
        {
            var skins = mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>();
            if (skins) skins.ApplySkin((int)currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(currentSurvivorDef.bodyPrefab.name)));
        }
    }
}

namespace Rewired
{
    public enum AxisRange { Full, Positive, Negative }
}

/// <summary>The sound engine's listener, on the game camera.</summary>
public sealed class AkAudioListener : UnityEngine.MonoBehaviour { }

namespace AK.Wwise
{
    // src names this namespace in a using directive; the stand-in has nothing of it.
    internal static class NamespaceMarker { }
}

namespace RoR2.Networking
{
    // src names this namespace in a using directive; the stand-in has nothing of it.
    internal static class NamespaceMarker { }
}

namespace RoR2.Projectile
{
    // src names this namespace in a using directive; the stand-in has nothing of it.
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Events
{
    // src names this namespace in a using directive; the stand-in has nothing of it.
    internal static class NamespaceMarker { }
}
