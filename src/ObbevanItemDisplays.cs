/*
 * Copies a character model's item display rule set and points its parented-prefab rules at anchor
 * transforms placed on this model's own bones, in place of the reference body's child names.
 * Prepare must run on the body prefab first: it creates one empty anchor per Bones key and
 * registers it in the model's ChildLocator. Bind then moves each anchor once onto the bone named
 * "bone_" plus the mapped suffix and orients it from the reference body's matching child. It also
 * rescales rule offsets and scales, gives two items a second pass with their own offsets, and
 * installs the copy on the CharacterModel. The copy lives only as long as this component.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BravaRio
{
    public sealed class ObbevanItemDisplays : MonoBehaviour
    {
        /// <summary>
        /// Instantiate makes a separate copy of the rule set, so the edits below leave the
        /// CharacterModel's original set untouched; OnDestroy destroys this copy.
        /// </summary>
        ItemDisplayRuleSet owned;
        /// <summary>
        /// Bind adds to both counters and never resets them, so a second Bind adds on top of the
        /// first totals.
        /// </summary>
        public int BoundAnchors { get; private set; }
        public int BoundRules { get; private set; }
        /// <summary>
        /// Keys are child names from the reference body's rules; the bone looked up is "bone_" plus
        /// the value. Some keys share a value (Pelvis and Base, HandR and GunR, HandL and GunL,
        /// Chest and LeftJet), so their anchors sit on the same bone but remain separate
        /// transforms.
        /// </summary>
        static readonly Dictionary<string, string> Bones = new Dictionary<string, string> {
            { "Chest", "0005" }, { "Stomach", "0003" }, { "Pelvis", "0002" }, { "Base", "0002" }, { "Head", "0011" },
            { "UpperArmR", "000D" }, { "LowerArmR", "000E" }, { "HandR", "001C" }, { "UpperArmL", "0036" },
            { "LowerArmL", "0037" }, { "HandL", "003A" }, { "ThighR", "0055" }, { "CalfR", "0059" }, { "FootR", "005A" },
            { "ThighL", "005F" }, { "CalfL", "0063" }, { "FootL", "0064" },
            { "Finger22R", "0021" }, { "Finger42R", "0027" }, { "GunR", "001C" }, { "GunL", "003A" }, { "LeftJet", "0005" }
        };
        /// <summary>
        /// Must run before Bind, which looks the anchors up by the "ObbevanItem_" names registered
        /// here.
        /// </summary>
        public static void Prepare(GameObject body)
        {
            // The anchors are parented to the model root with worldPositionStays false, so they
            // start at the model origin until Bind moves them.
            var model = body.GetComponent<ModelLocator>().modelTransform;
            var locator = model.GetComponent<ChildLocator>();
            foreach (var pair in Bones)
            {
                var name = "ObbevanItem_" + pair.Key;
                var obj = new GameObject(name).transform;
                obj.SetParent(model, false);
                locator.AddChild(name, obj);
            }
        }

        public void Bind(CharacterModel cm, OriginalModel model)
        {
            // Rules were written against the reference body, so its model root and ChildLocator
            // supply the original attachment points that each anchor's pose is derived from.
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<ModelLocator>().modelTransform;
            var source = commando.GetComponent<ChildLocator>();
            var target = cm.GetComponent<ChildLocator>();
            // If anything is missing, Bind returns and leaves cm with its original rule set.
            if (!cm.itemDisplayRuleSet || !target || !source) return;
            owned = Instantiate(cm.itemDisplayRuleSet);
            owned.name = "ObbevanItemDisplayRules";
            // The name is added before the bone checks, so an anchor whose bone or reference child
            // is missing is tried once and not retried by later rules.
            var anchored = new HashSet<string>();
            var groups = owned.keyAssetRuleGroups;
            for (int g = 0; g < groups.Length; g++)
            {
                var group = groups[g];
                // Works on a copy of the array; a new DisplayRuleGroup holding it is written back
                // after the loop.
                var rules = (ItemDisplayRule[])group.displayRuleGroup.rules.Clone();
                for (int i = 0; i < rules.Length; i++)
                {
                    var rule = rules[i];
                    // Only ParentedPrefab rules name a child, so all other rule types pass through
                    // unchanged.
                    if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab) continue;
                    string suffix;
                    if (!Bones.TryGetValue(rule.childName, out suffix)) { Debug.LogWarning("Obbevan item display unmapped: " + rule.childName); continue; }
                    var prefix = "ObbevanItem_" + rule.childName;
                    if (anchored.Add(prefix))
                    {
                        var bone = Array.Find(model.bones, b => b.name == "bone_" + suffix);
                        var originalBone = source.FindChild(rule.childName);
                        if (!bone || !originalBone) continue;
                        var anchor = target.FindChild(prefix);
                        if (!anchor) continue;
                        anchor.SetParent(bone, false);
                        anchor.localPosition = Vector3.zero;
                        // Takes the reference child's rotation relative to the reference model
                        // root and reapplies it on cm's root. For example, with the reference root
                        // at identity and cm turned 180° about Y, the anchor gets the reference
                        // child's rotation turned 180°.
                        anchor.rotation = cm.transform.rotation * Quaternion.Inverse(commando.rotation) * originalBone.rotation;
                        // These three reference children sit away from a body bone. The anchor is
                        // shifted by that offset, measured in reference-model space, scaled by 0.8
                        // and mapped into cm's space: an offset of (0, 0.1, -0.2) becomes (0,
                        // 0.08, -0.16) before TransformVector.
                        var anchorBone = rule.childName == "LeftJet" ? "Chest" : rule.childName == "GunR" ? "HandR" : rule.childName == "GunL" ? "HandL" : null;
                        if (anchorBone != null)
                        {
                            var bodyBone = source.FindChild(anchorBone);
                            var local = commando.InverseTransformVector(originalBone.position - bodyBone.position);
                            anchor.position = bone.position + cm.transform.TransformVector(local * 0.8f);
                        }
                        BoundAnchors++;
                    }
                    // A rule is re-targeted only if its anchor and reference bone exist; if bone
                    // lookup failed, it keeps its original child name.
                    var commandoBone = source.FindChild(rule.childName);
                    if (!target.FindChild(prefix) || !commandoBone) continue;
                    // localRotation equals the anchor's rotation relative to cm's root. Rotating
                    // localPos into that root space lets the vertical squash act along the model's
                    // Y axis, and the inverse rotation turns it back. Example: a Head rule at (0,
                    // 0.4, 0) under identity rotation becomes (0, 0.32, 0), then (0, 0.112, 0).
                    var localRotation = Quaternion.Inverse(commando.rotation) * commandoBone.rotation;
                    var obbevanLocal = localRotation * rule.localPos * 0.8f;
                    if (rule.childName == "Head") obbevanLocal.y *= 0.35f;
                    else if (rule.childName == "Chest") obbevanLocal.y *= 0.5f;
                    rule.localPos = Quaternion.Inverse(localRotation) * obbevanLocal;
                    rule.localScale = rule.localScale * (rule.childName == "Head" ? 0.65f : 0.8f);
                    rule.childName = prefix;
                    rules[i] = rule;
                    BoundRules++;
                }
                // The group is rebuilt even when none of its rules changed.
                group.displayRuleGroup = new DisplayRuleGroup { rules = rules };
                groups[g] = group;
            }
            owned.keyAssetRuleGroups = groups;
            // Regenerates the runtime lookup so that GetItemDisplayRuleGroup below returns the
            // retargeted rules.
            owned.GenerateRuntimeValues();
            var lunar = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("IncreasePrimaryDamage"));
            if (lunar)
            {
                var lunarRules = owned.GetItemDisplayRuleGroup(lunar.itemIndex);
                if (lunarRules.rules != null)
                {
                    var rules = (ItemDisplayRule[])lunarRules.rules.Clone();
                    for (int i = 0; i < rules.Length; i++)
                    {
                        var rule = rules[i];
                        if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab) continue;
                        // Rule names now carry the "ObbevanItem_" prefix from the loop above;
                        // stripping it recovers the Bones key.
                        var key = rule.childName.Replace("ObbevanItem_", "");
                        string lunarBone;
                        if (!Bones.TryGetValue(key, out lunarBone)) continue;
                        var anchor = target.FindChild("ObbevanItem_" + key);
                        var bone = Array.Find(model.bones, b => b.name == "bone_" + lunarBone);
                        var originalBone = source.FindChild(key);
                        if (!anchor || !bone || !originalBone) continue;
                        // Reparents only if the first pass did not already place this anchor on
                        // this bone.
                        if (anchor.parent != bone)
                        {
                            anchor.SetParent(bone, false);
                            anchor.localPosition = Vector3.zero;
                            anchor.rotation = cm.transform.rotation * Quaternion.Inverse(commando.rotation) * originalBone.rotation;
                        }
                        Debug.Log("OBBEVAN luminous original rule " + rule.childName + " pos=" + rule.localPos + " scale=" + rule.localScale);
                        rule.childName = "ObbevanItem_" + key;
                        // For a rule already retargeted by the first pass these factors stack: its
                        // scale becomes 0.8 × 0.8 = 0.64 of the original, or 0.65 × 0.8 = 0.52 for
                        // Head.
                        rule.localPos = rule.localPos * 0.55f;
                        rule.localScale = rule.localScale * 0.8f;
                        rules[i] = rule;
                    }
                    owned.SetDisplayRuleGroup(lunar, new DisplayRuleGroup { rules = rules });
                    owned.GenerateRuntimeValues();
                }
            }
            // Every parented rule of this item moves to a thigh anchor chosen by a trailing "L" in
            // its child name. Its earlier position and scale are replaced by fixed values, for
            // example "ObbevanItem_HandL" gets ThighL at x = +0.10.
            var backupMag = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("SecondarySkillMagazine"));
            if (backupMag)
            {
                var magRules = owned.GetItemDisplayRuleGroup(backupMag.itemIndex);
                if (magRules.rules != null)
                {
                    var rules = (ItemDisplayRule[])magRules.rules.Clone();
                    for (int i = 0; i < rules.Length; i++)
                    {
                        var rule = rules[i];
                        if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab) continue;
                        bool left = rule.childName.EndsWith("L");
                        rule.childName = left ? "ObbevanItem_ThighL" : "ObbevanItem_ThighR";
                        rule.localPos = new Vector3(left ? 0.10f : -0.10f, 0.020f, 0f);
                        rule.localScale = Vector3.one * 0.045f;
                        rules[i] = rule;
                    }
                    owned.SetDisplayRuleGroup(backupMag, new DisplayRuleGroup { rules = rules });
                    owned.GenerateRuntimeValues();
                }
            }
            // Clears displays built from the old set before the swap, then rebuilds them from the
            // inventory when the body has one.
            cm.DisableAllItemDisplays();
            cm.itemDisplayRuleSet = owned;
            if (cm.body && cm.body.inventory) cm.UpdateItemDisplay(cm.body.inventory);
        }
        void OnDestroy() { if (owned) Destroy(owned); }
    }
}
