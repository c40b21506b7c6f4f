/*
 * Builds and registers a playable survivor for Risk of Rain 2, then swaps its Commando-derived
 * look for a loaded model at runtime. LoadStaticContentAsync sets the pack's identifier, fills the
 * pack through Build, and steps JudgeSkinReaction.Preload to completion before reporting full
 * progress. GenerateContentPackAsync then copies that filled pack out. Build clones Commando
 * assets into effects, a networked bike prefab, hidden buffs, an equipment, a body with four
 * skills, a survivor and a monster master, and stores many of them in static fields of other
 * classes. ObbevanAppearance runs on both the body and the lobby display: it waits for the
 * character model, hides the original renderers, and attaches the loaded model with skins, poses
 * and item display binding.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BravaRio
{
    public sealed class ObbevanContent : IContentPackProvider
    {
        /// <summary>
        /// Filled only by Build during LoadStaticContentAsync; GenerateContentPackAsync copies it
        /// as it is at that point, so Build must finish first.
        /// </summary>
        readonly ContentPack pack = new ContentPack();
        public string identifier => "community.overwatch.obbevan";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The identifier is written into the private _identifier field by reflection, so the
            // pack carries the same identifier as the provider.
            AccessTools.Field(typeof(ContentPack), "_identifier").SetValue(pack, identifier);
            Build();
            // The preload enumerator is stepped by hand and each yielded value is passed on, so
            // the loader waits on its work; progress reaches 1 only after it ends.
            var preload = JudgeSkinReaction.Preload();
            while (preload.MoveNext()) yield return preload.Current;
            args.ReportProgress(1);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            yield break;
        }

        void Build()
        {
            Localization.Register();
            // Warmup runs before the explosion is built. The built object is cloned into a
            // non-networked prefab, and the scene copy is then destroyed at once; the clone is set
            // active so spawned instances start active.
            ObbevanVfx.Warmup();
            var explosion = ObbevanVfx.BuildExplosion();
            ObbevanVfx.Explosion = PrefabAPI.InstantiateClone(explosion, "ObbevanBikeExplosionEffect", false);
            UnityEngine.Object.DestroyImmediate(explosion);
            ObbevanVfx.Explosion.SetActive(true);
            pack.effectDefs.Add(new[] { new EffectDef(ObbevanVfx.Explosion) { shouldPool = false } });
            // Base hit effect is cloned from Commando's hitspark and configured with false; the
            // Judge variant below starts from the same hitspark and is configured with true.
            ObbevanVfx.HitEffect = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando"),
                "ObbevanBlueHitEffect", false);
            ObbevanVfx.ConfigureHitEffect(ObbevanVfx.HitEffect, false);
            pack.effectDefs.Add(new[] { new EffectDef(ObbevanVfx.HitEffect) { shouldPool = false } });
            // Spree variant clones the already configured hit effect and scales every particle
            // system's start size, including on inactive children, by 1.6, so a size of 0.5
            // becomes 0.8. The MainModule copy writes through to its particle system.
            ObbevanVfx.SpreeHitEffect = PrefabAPI.InstantiateClone(
                ObbevanVfx.HitEffect, "ObbevanSpreeHitEffect", false);
            foreach (var child in ObbevanVfx.SpreeHitEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = child.main;
                main.startSizeMultiplier *= 1.6f;
            }
            pack.effectDefs.Add(new[] { new EffectDef(ObbevanVfx.SpreeHitEffect) { shouldPool = false } });
            // Built from the raw hitspark rather than from HitEffect, so the base configuration is
            // not applied to it before ConfigureHitEffect(true).
            ObbevanVfx.JudgeHitEffect = PrefabAPI.InstantiateClone(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando"),
                "ObbevanJudgeHitEffect", false);
            ObbevanVfx.ConfigureHitEffect(ObbevanVfx.JudgeHitEffect, true);
            pack.effectDefs.Add(new[] { new EffectDef(ObbevanVfx.JudgeHitEffect) { shouldPool = false } });
            ObbevanVfx.JudgeSpreeHitEffect = PrefabAPI.InstantiateClone(
                ObbevanVfx.JudgeHitEffect, "ObbevanJudgeSpreeHitEffect", false);
            foreach (var child in ObbevanVfx.JudgeSpreeHitEffect.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = child.main;
                main.startSizeMultiplier *= 1.6f;
            }
            pack.effectDefs.Add(new[] { new EffectDef(ObbevanVfx.JudgeSpreeHitEffect) { shouldPool = false } });
            // Same build, clone, destroy and activate pattern as the explosion.
            var presentation = ShotPresentation.Build();
            ShotPresentation.Prefab = PrefabAPI.InstantiateClone(
                presentation, "ObbevanShotPresentationEffect", false);
            UnityEngine.Object.DestroyImmediate(presentation);
            ShotPresentation.Prefab.SetActive(true);
            pack.effectDefs.Add(new[] { new EffectDef(ShotPresentation.Prefab) { shouldPool = false } });
            // The bike source stays inactive while it is assembled, so its components don't
            // initialise on a scene object. NetworkIdentity and NetworkTransform let the clone
            // sync its transform every 0.05 s (20 times a second). It is cloned with network
            // registration and listed in networkedObjectPrefabs.
            var source = new GameObject("ObbevanBikeSource");
            source.SetActive(false);
            source.AddComponent<NetworkIdentity>();
            var net = source.AddComponent<NetworkTransform>();
            net.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
            net.sendInterval = 0.05f;
            source.AddComponent<TeamFilter>();
            source.AddComponent<BikeFlight>();
            source.AddComponent<ObbevanBikeTrail>();
            Plugin.BikeProjectile = PrefabAPI.InstantiateClone(source, "ObbevanLaunchedBike", true);
            UnityEngine.Object.DestroyImmediate(source);
            Plugin.BikeProjectile.SetActive(true);
            pack.networkedObjectPrefabs.Add(new[] { Plugin.BikeProjectile });
            // Three hidden buffs that can stack, registered only so that other code can count
            // stacks on a body.
            Plugin.EvadeHealth = ScriptableObject.CreateInstance<BuffDef>();
            Plugin.EvadeHealth.name = "ObbevanEvadeHealth";
            Plugin.EvadeHealth.canStack = true;
            Plugin.EvadeHealth.isHidden = true;
            pack.buffDefs.Add(new[] { Plugin.EvadeHealth });
            Plugin.UltimateCredit = ScriptableObject.CreateInstance<BuffDef>();
            Plugin.UltimateCredit.name = "ObbevanUltimateCredit";
            Plugin.UltimateCredit.canStack = true;
            Plugin.UltimateCredit.isHidden = true;
            pack.buffDefs.Add(new[] { Plugin.UltimateCredit });
            JudgeSkinReaction.EvolutionStage = ScriptableObject.CreateInstance<BuffDef>();
            JudgeSkinReaction.EvolutionStage.name = "ObbevanJudgeEvolutionStage";
            JudgeSkinReaction.EvolutionStage.canStack = true;
            JudgeSkinReaction.EvolutionStage.isHidden = true;
            pack.buffDefs.Add(new[] { JudgeSkinReaction.EvolutionStage });
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // A missing Commando prefab stops the whole load here, before any body content is
            // added to the pack.
            if (!commando) throw new InvalidOperationException("Commando source missing");
            var body = PrefabAPI.InstantiateClone(commando, "ObbevanBody", true);
            var cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = "OBBEVAN_NAME";
            cb.subtitleNameToken = "";
            cb.baseMaxHealth = 110; cb.levelMaxHealth = 33; cb.baseDamage = 14; cb.levelDamage = 2.4f;
            cb.baseMoveSpeed = 7; cb.bodyColor = Color.white;
            body.AddComponent<CombatController>();
            // Each elongated crosshair image is shortened to 60% along its long axis when one side
            // exceeds 1.5 times the other: 40x8 becomes 24x8, while 10x12 stays as it is. Abs
            // keeps negative sizeDelta values comparable.
            if (cb.defaultCrosshairPrefab)
            {
                var crosshair = PrefabAPI.InstantiateClone(
                    cb.defaultCrosshairPrefab, "ObbevanShortCrosshair", false);
                foreach (var image in crosshair.GetComponentsInChildren<Image>(true))
                {
                    var rect = image.rectTransform;
                    var size = rect.sizeDelta;
                    if (Mathf.Abs(size.x) > Mathf.Abs(size.y) * 1.5f) size.x *= 0.6f;
                    else if (Mathf.Abs(size.y) > Mathf.Abs(size.x) * 1.5f) size.y *= 0.6f;
                    rect.sizeDelta = size;
                }
                cb.defaultCrosshairPrefab = crosshair;
            }
            // Skins are set on the model's ModelSkinController, which is added if the cloned model
            // has none.
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var sc = model.GetComponent<ModelSkinController>();
            if (!sc) sc = model.AddComponent<ModelSkinController>();
            sc.skins = ObbevanSkins.Create(model);
            ObbevanItemDisplays.Prepare(body);
            cb.portraitIcon = SkillIcons.Get("Portrait").texture;
            var skills = body.GetComponent<SkillLocator>();
            // The passive slot is reused to show the bike's name, description and icon.
            skills.passiveSkill.enabled = true;
            skills.passiveSkill.skillNameToken = "OBBEVAN_BIKE_NAME";
            skills.passiveSkill.skillDescriptionToken = "OBBEVAN_BIKE_DESC";
            skills.passiveSkill.icon = SkillIcons.Get("Bike");
            // Commando's GenericSkill components are destroyed immediately, so the four added by
            // Skill are the only ones left on the body.
            foreach (var old in body.GetComponents<GenericSkill>()) UnityEngine.Object.DestroyImmediate(old);
            // Primary has cooldown 0, so it consumes no stock, and it fires while held; the other
            // three need a fresh press and recharge after 6, 6 and 45 seconds.
            skills.primary = Skill(body, "Primary", typeof(KiraBurst), 0, false);
            skills.secondary = Skill(body, "Secondary", typeof(ExecutionVolley), 6, true);
            skills.utility = Skill(body, "Utility", typeof(EvadeState), 6, true);
            skills.special = Skill(body, "Special", typeof(SpreeState), 45, true);
            body.AddComponent<ObbevanAppearance>();
            body.AddComponent<CombatHud>();
            body.AddComponent<ObbevanSustain>();
            body.AddComponent<BikeInput>();
            body.AddComponent<ObbevanVfx>();
            // The equipment is kept out of every pool: it cannot be dropped, copied by Enigma,
            // triggered at random, or found in single or multiplayer runs. It recharges in 12
            // seconds.
            Plugin.BikeEquipment = ScriptableObject.CreateInstance<EquipmentDef>();
            Plugin.BikeEquipment.name = "ObbevanJoyride";
            Plugin.BikeEquipment.nameToken = "OBBEVAN_BIKE_NAME";
            Plugin.BikeEquipment.pickupToken = "OBBEVAN_BIKE_DESC";
            Plugin.BikeEquipment.descriptionToken = "OBBEVAN_BIKE_DESC";
            Plugin.BikeEquipment.loreToken = "OBBEVAN_BIKE_DESC";
            Plugin.BikeEquipment.pickupIconSprite = SkillIcons.Get("Bike");
            Plugin.BikeEquipment.cooldown = 12f;
            Plugin.BikeEquipment.canDrop = false;
            Plugin.BikeEquipment.enigmaCompatible = false;
            Plugin.BikeEquipment.canBeRandomlyTriggered = false;
            Plugin.BikeEquipment.appearsInSinglePlayer = false;
            Plugin.BikeEquipment.appearsInMultiPlayer = false;
            pack.equipmentDefs.Add(new[] { Plugin.BikeEquipment });
            // The display has no CharacterBody, so its ObbevanAppearance takes the lobby path and
            // adds a DisplayPose instead of bike and riding components.
            var display = new GameObject("ObbevanDisplay");
            display.SetActive(false);
            display.AddComponent<ObbevanAppearance>();
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Obbevan";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = PrefabAPI.InstantiateClone(display, "ObbevanDisplayPrefab", false);
            UnityEngine.Object.DestroyImmediate(display);
            survivor.displayPrefab.SetActive(true);
            survivor.displayNameToken = "OBBEVAN_NAME"; survivor.descriptionToken = "OBBEVAN_DESCRIPTION";
            survivor.outroFlavorToken = "OBBEVAN_OUTRO"; survivor.mainEndingEscapeFailureFlavorToken = "OBBEVAN_FAILURE";
            survivor.primaryColor = Color.white; survivor.desiredSortPosition = 51;
            pack.bodyPrefabs.Add(new[] { body }); pack.survivorDefs.Add(new[] { survivor });
            // JoyrideState and BikeLaunchState are no skill's activation state here, but they are
            // registered with the others so they can be used as entity states.
            pack.entityStateTypes.Add(new[] {
                typeof(KiraBurst), typeof(ExecutionVolley), typeof(EvadeState), typeof(SpreeState),
                typeof(JoyrideState), typeof(BikeLaunchState)});
            // Monster master cloned from Commando's and pointed at the new body.
            var master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>(
                "Prefabs/CharacterMasters/CommandoMonsterMaster"), "ObbevanMonsterMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            pack.masterPrefabs.Add(new[] { master });
        }

        /// <summary>
        /// Creates one skill slot with a single-variant family; names and tokens come from the slot
        /// name, for example "Secondary" gives ObbevanSecondary and OBBEVAN_SECONDARY_NAME.
        /// </summary>
        GenericSkill Skill(GameObject body, string slot, Type state, float cooldown, bool press)
        {
            var icon = SkillIcons.Get(slot);
            var generic = body.AddComponent<GenericSkill>();
            generic.skillName = $"Obbevan{slot}";
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = $"Obbevan{slot}";
            def.skillNameToken = $"OBBEVAN_{slot.ToUpperInvariant()}_NAME";
            def.skillDescriptionToken = $"OBBEVAN_{slot.ToUpperInvariant()}_DESC";
            def.activationState = new EntityStates.SerializableEntityStateType(state);
            // Utility, Special and Bike run on the "Body" state machine and every other slot runs
            // on "Weapon", so "Primary" gives Weapon and "Utility" gives Body.
            def.activationStateMachineName = slot is "Utility" or "Special" or "Bike" ? "Body" : "Weapon";
            def.baseMaxStock = 1;
            def.requiredStock = 1;
            // A zero cooldown consumes no stock, so such a skill can be used again at once.
            def.stockToConsume = cooldown > 0 ? 1 : 0;
            def.rechargeStock = 1;
            def.baseRechargeInterval = cooldown;
            def.fullRestockOnAssign = true;
            // The recharge timer starts only when the activation state ends, not when it starts.
            def.beginSkillCooldownOnSkillEnd = true;
            def.interruptPriority = InterruptPriority.Skill;
            def.mustKeyPress = press;
            def.isCombatSkill = true;
            def.cancelSprintingOnActivation = true;
            def.icon = icon;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def,
                viewableNode = new RoR2.ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            // The family is written into GenericSkill's private _skillFamily field by reflection,
            // so the slot uses this one-variant family.
            AccessTools.Field(typeof(GenericSkill), "_skillFamily").SetValue(generic, family);
            pack.skillDefs.Add(new[] { def }); pack.skillFamilies.Add(new[] { family });
            return generic;
        }
    }

    /// <summary>
    /// Replaces a body's or display's visible model and applies the selected skin to it.
    /// </summary>
    public sealed class ObbevanAppearance : MonoBehaviour
    {
        /// <summary>
        /// Remembered skin index for objects without a body; SelectSkin only stores it until the
        /// skin materials exist.
        /// </summary>
        int selectedSkin;
        ObbevanSkinMaterials skinMaterials;

        public void SelectSkin(int index)
        {
            selectedSkin = index;
            if (skinMaterials) skinMaterials.Apply(index);
        }

        System.Collections.IEnumerator Start()
        {
            RoR2.CharacterBody body = GetComponent<RoR2.CharacterBody>();
            RoR2.CharacterModel character = null;
            Transform parent = transform;
            if (body)
            {
                // Polls for up to 300 frames until the model locator yields a CharacterModel. If
                // none appears, the coroutine stops and the original model stays visible.
                for (int attempt = 0; attempt < 300; attempt++)
                {
                    RoR2.ModelLocator locator = body.modelLocator;
                    if (locator && locator.modelTransform)
                    {
                        character = locator.modelTransform.GetComponent<RoR2.CharacterModel>();
                        if (character)
                        {
                            parent = locator.modelTransform;
                            break;
                        }
                    }
                    yield return null;
                }
                if (!character) yield break;
            }

            // Borrows the shader from the first loaded material that uses Hopoo's deferred
            // standard shader and has a main texture; with no such material nothing is replaced.
            Material surface = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(material =>
                material.shader && material.shader.name == "Hopoo Games/Deferred/Standard" && material.mainTexture);
            if (!surface) yield break;
            // The original model's LOD groups and renderers are all disabled so only the loaded
            // model shows.
            if (character)
                foreach (var group in character.GetComponentsInChildren<LODGroup>(true))
                    group.enabled = false;
            if (character)
                foreach (var renderer in character.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
            // The model is placed under the character model transform, or under the display object
            // itself when there is no body.
            OriginalModel model = OriginalModel.Load(parent, Plugin.Assets, surface.shader);
            skinMaterials = model.gameObject.AddComponent<ObbevanSkinMaterials>();
            skinMaterials.Initialize(model);
            // A body takes its own skinIndex; a display uses the index last passed to SelectSkin.
            SelectSkin(body ? (int)body.skinIndex : selectedSkin);
            if (character)
                character.gameObject.AddComponent<ObbevanItemDisplays>().Bind(character, model);
            // The display path ends here with a pose; the bike and riding components below are
            // added only for bodies.
            if (!body) model.gameObject.AddComponent<DisplayPose>().Initialize(model);
            if (!body) yield break;
            var bike = model.gameObject.AddComponent<BikeVisibility>();
            bike.model = model;
            // First throws if the body has no state machine named "Body"; bike visibility and
            // riding pose share that machine.
            bike.machine = body.GetComponents<RoR2.EntityStateMachine>().First(m => m.customName == "Body");
            var pose = model.gameObject.AddComponent<RidingPose>();
            pose.model = model;
            pose.machine = bike.machine;
            if (!character) yield break;
            character.gameObject.AddComponent<ObbevanRendererBinding>().Initialize(character, model);
            // The part named "ObbevanPart8" becomes the character model's main skinned mesh
            // renderer, set by reflection; First throws if no renderer has that name.
            AccessTools.Field(typeof(RoR2.CharacterModel), "mainSkinnedMeshRenderer")
                .SetValue(character, model.renderers.First(renderer => renderer.name == "ObbevanPart8"));
        }
    }
}
