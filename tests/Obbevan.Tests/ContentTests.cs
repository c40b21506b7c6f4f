/*
 * Checks, in one pass after the shared game has loaded, that the content pack registers the
 * survivor's body, skills, entity states, buffs, equipment, effects, launched bike, survivor and
 * monster master, skins, language strings and crosshair with the expected values. The Skill helper
 * compares one GenericSkill's definition against an expected state type, cooldown, state machine
 * name and key-press rule.
 */
using System;
using System.Linq;
using BravaRio;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Obbevan.Tests
{
    public class ContentTests : HostTest
    {
        static void Skill(GenericSkill skill, Type state, float cooldown, string machine, bool press)
        {
            Assert.Equal(state, skill.skillDef.activationState.stateType);
            Assert.Equal(cooldown, skill.skillDef.baseRechargeInterval);
            Assert.Equal(machine, skill.skillDef.activationStateMachineName);
            Assert.Equal(press, skill.skillDef.mustKeyPress);
        }

        [Fact]
        public void ContentLoadFillsTheCatalogsWithTheSurvivor()
        {
            // Reading Host.Game starts the plug-in on first use, which runs the content load that
            // every lookup below depends on; the value itself is discarded.
            _ = Host.Game;
            // Single fails if the identifier matches no loaded pack or more than one, so this also
            // catches a pack added twice.
            var pack = ContentManager.Loaded.Single(p => p.identifier == "community.overwatch.obbevan");

            var body = pack.bodyPrefabs.Single();
            // The catalog entry found by name must resolve to the very prefab the pack holds, not
            // only to one with the same name.
            Assert.Equal(body, BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("ObbevanBody")));
            var character = body.GetComponent<CharacterBody>();
            // Comparing one tuple makes a failure show all six base stats at once.
            Assert.Equal(("OBBEVAN_NAME", 110f, 33f, 14f, 2.4f, 7f),
                (character.baseNameToken, character.baseMaxHealth, character.levelMaxHealth, character.baseDamage, character.levelDamage, character.baseMoveSpeed));
            var skills = body.GetComponent<SkillLocator>();
            Skill(skills.primary, typeof(KiraBurst), 0, "Weapon", false);
            Skill(skills.secondary, typeof(ExecutionVolley), 6, "Weapon", true);
            Skill(skills.utility, typeof(EvadeState), 6, "Body", true);
            Skill(skills.special, typeof(SpreeState), 45, "Body", true);
            // Exactly four GenericSkill components, so no slot exists beyond the four checked
            // above.
            Assert.Equal(4, body.GetComponents<GenericSkill>().Length);
            // Sequence equality is element by element, so the Body machine must come before the
            // Weapon machine.
            Assert.Equal(new[] { "Body", "Weapon" }, body.GetComponents<EntityStateMachine>().Select(m => m.customName));
            Assert.True(skills.passiveSkill.enabled);
            Assert.Equal(("OBBEVAN_BIKE_NAME", "ObbevanBikeIcon"), (skills.passiveSkill.skillNameToken, skills.passiveSkill.icon.name));
            // The pack must list exactly these six states in this order, including the two bike
            // states that no skill slot uses.
            Assert.Equal(new[] { typeof(KiraBurst), typeof(ExecutionVolley), typeof(EvadeState), typeof(SpreeState), typeof(JoyrideState), typeof(BikeLaunchState) },
                pack.entityStateTypes);

            Assert.Equal(3, pack.buffDefs.Length);
            // Each buff must be hidden, stackable and already given a catalog index, which shows
            // the catalog was filled and not only the pack.
            Assert.All(pack.buffDefs, b => Assert.True(b.isHidden && b.canStack && b.buffIndex != BuffIndex.None));
            Assert.Equal((12f, false), (Plugin.BikeEquipment.cooldown, Plugin.BikeEquipment.canDrop));
            Assert.Equal(Plugin.BikeEquipment, EquipmentCatalog.GetEquipmentDef(Plugin.BikeEquipment.equipmentIndex));

            Assert.Equal(new[] { "ObbevanBikeExplosionEffect", "ObbevanBlueHitEffect", "ObbevanSpreeHitEffect", "ObbevanJudgeHitEffect", "ObbevanJudgeSpreeHitEffect", "ObbevanShotPresentationEffect" },
                pack.effectDefs.Select(e => e.prefab.name));
            Assert.All(pack.effectDefs, e => Assert.False(e.shouldPool));
            float Size(GameObject effect) => effect.GetComponentInChildren<ParticleSystem>(true).main.startSizeMultiplier;
            // The spree hit's particle start size must be 1.6 times the plain hit's to four
            // decimal places; a base multiplier of 1 would require 1.6.
            Assert.Equal(Size(ObbevanVfx.HitEffect) * 1.6f, Size(ObbevanVfx.SpreeHitEffect), 4);

            var bike = pack.networkedObjectPrefabs.Single();
            Assert.Equal("ObbevanLaunchedBike", bike.name);
            Assert.NotNull(bike.GetComponent<NetworkIdentity>());
            Assert.NotNull(bike.GetComponent<BikeFlight>());
            // A send interval of 0.05 s allows up to 20 transform updates per second for the
            // launched bike.
            Assert.Equal(0.05f, bike.GetComponent<NetworkTransform>().sendInterval);

            var survivor = pack.survivorDefs.Single();
            Assert.Equal((body, "OBBEVAN_DESCRIPTION", 51f), (survivor.bodyPrefab, survivor.descriptionToken, survivor.desiredSortPosition));
            Assert.NotNull(survivor.displayPrefab.GetComponent<ObbevanAppearance>());
            // The monster master is picked by name among the pack's masters and must spawn this
            // same body.
            Assert.Equal(body, pack.masterPrefabs.Single(m => m.name == "ObbevanMonsterMaster").GetComponent<CharacterMaster>().bodyPrefab);

            var model = body.GetComponent<ModelLocator>().modelTransform;
            var skins = model.GetComponent<ModelSkinController>().skins;
            Assert.Equal(8, skins.Length);
            Assert.All(skins, s => Assert.Equal((64, 64), (s.icon.texture.width, s.icon.texture.height)));
            Assert.NotNull(model.GetComponent<ChildLocator>().FindChild("ObbevanItem_Chest"));

            Assert.Equal("Kira Pistols", Language.GetString("OBBEVAN_PRIMARY_NAME"));
            // The language is global state, so the finally block restores English even if the
            // Chinese lookup fails, keeping later tests on English strings.
            Language.currentLanguageName = "zh-CN";
            try { Assert.Equal("牙罗双枪", Language.GetString("OBBEVAN_PRIMARY_NAME")); }
            finally { Language.currentLanguageName = "en"; }

            // Maps each crosshair Image, inactive ones included, by name to its size; ToDictionary
            // throws if two images share a name.
            var bars = character.defaultCrosshairPrefab.GetComponentsInChildren<Image>(true).ToDictionary(i => i.name, i => i.rectTransform.sizeDelta);
            Assert.Equal("ObbevanShortCrosshair", character.defaultCrosshairPrefab.name);
            // Each bar is 16 scaled by 0.6, so 9.6 units long and 4 wide; the dot stays 4 by 4.
            Assert.Equal(new Vector2(4, 16 * 0.6f), bars["BarUp"]);
            Assert.Equal(new Vector2(16 * 0.6f, 4), bars["BarLeft"]);
            Assert.Equal(new Vector2(4, 4), bars["Dot"]);
            Assert.Equal((8, 8), (character.portraitIcon.width, character.portraitIcon.height));
        }
    }
}
