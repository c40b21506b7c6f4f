/*
 * Runs the survivor in a live game and checks how it looks: the model under the body's model
 * transform, the renderers the character model tracks, item display rules and where items attach,
 * each skin's textures or variant model, the Adjudicator skin's stage evolution and red effects,
 * the pose names as states change, and the select-screen mannequin and skin buttons. Most tests
 * start a fresh run with Host.Run and move time with Wait, Hold, Press and Release. The item rule
 * test edits the loaded Commando prefab's locator and rule set and restores them in a finally
 * block.
 */
using System.Linq;
using BravaRio;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    public class LookTests : HostTest
    {
        /// <summary>
        /// Single fails unless exactly one renderer carries that numbered name.
        /// </summary>
        static SkinnedMeshRenderer Part(OriginalModel model, int id) => model.renderers.Single(r => r.name == "ObbevanPart" + id);

        [Fact]
        public void BodyWearsTheModelAndEachSkin()
        {
            var game = Host.Run();
            var modelTransform = game.Player.modelLocator.modelTransform;
            var model = modelTransform.GetComponentInChildren<OriginalModel>();
            var character = modelTransform.GetComponent<CharacterModel>();
            Assert.Equal(modelTransform, model.transform.parent);
            // The CommandoMesh renderer left on the model must be disabled so it does not draw
            // under the new model.
            Assert.False(modelTransform.Find("CommandoMesh").GetComponent<SkinnedMeshRenderer>().enabled);
            // The character model tracks every renderer except the bike ones, in the model's
            // order.
            Assert.Equal(model.renderers.Where(r => !model.bike.Contains(r)), character.baseRendererInfos.Select(i => i.renderer));
            // Emptying the list and waiting one short step shows it is rebuilt, to ten renderers,
            // rather than set only once.
            character.baseRendererInfos = new CharacterModel.RendererInfo[0];
            game.Wait(0.04f);
            Assert.Equal(10, character.baseRendererInfos.Length);

            var locator = modelTransform.GetComponent<ChildLocator>();
            var rules = character.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules).ToArray();
            // Every rule points at a child added for this survivor, and that child hangs directly
            // under a skeleton bone.
            Assert.All(rules, r => Assert.StartsWith("ObbevanItem_", r.childName));
            Assert.All(rules, r => Assert.StartsWith("bone_", locator.FindChild(r.childName).parent.name));
            game.Player.inventory.GiveItem(ItemCatalog.FindItemIndex("Hoof"));
            character.UpdateItemDisplay(game.Player.inventory);
            // The Hoof's three displays sit two levels below these bones, in this order.
            Assert.Equal(new[] { "bone_0055", "bone_005F", "bone_0063" }, character.ItemDisplays.Select(d => d.transform.parent.parent.name));

            var skins = modelTransform.GetComponent<ModelSkinController>();
            // Skins 1 to 4 change the textures on part 8 (body) and part 10 (hair).
            foreach (int skin in new[] { 1, 2, 3, 4 })
            {
                skins.ApplySkin(skin);
                Assert.Equal($"ObbevanSkin{skin}_body.png", Part(model, 8).sharedMaterial.mainTexture.name);
                Assert.Equal($"ObbevanSkin{skin}_hair.png", Part(model, 10).sharedMaterial.mainTexture.name);
            }
            // Skins 5 to 7 each show a child variant model named after the skin number; its part 8
            // must share the base model's mesh.
            foreach (int skin in new[] { 5, 6, 7 })
            {
                skins.ApplySkin(skin);
                var variant = model.transform.Find("ObbevanVariant" + skin).GetComponent<OriginalModel>();
                Assert.Equal(Part(variant, 8).sharedMesh, Part(model, 8).sharedMesh);
                // The variant's front strip is pulled toward the chest; the base model's is left at rest.
                Transform Strip(OriginalModel m) => m.bones.Single(b => b.name == "cloth_0002");
                // Moving more than 0.01 units counts as pulled.
                Assert.True((Strip(variant).localPosition - Strip(model).localPosition).magnitude > 0.01f);
            }
            // After skin 7, exactly these three JudgeLayer renderers exist, compared in name
            // order.
            Assert.Equal(new[] { "JudgeLayer20", "JudgeLayer21", "JudgeLayer22" },
                model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name).Where(n => n.StartsWith("JudgeLayer")).OrderBy(n => n));
            // Back on skin 0, each renderer returns to its default material and no JudgeLayer
            // renderer remains, inactive ones included.
            skins.ApplySkin(0);
            game.Wait(0.02f);
            Assert.Equal(character.baseRendererInfos.Select(i => i.renderer.sharedMaterial), character.baseRendererInfos.Select(i => i.defaultMaterial));
            Assert.DoesNotContain(model.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name.StartsWith("JudgeLayer"));
        }

        [Fact]
        public void ItemRulesKeepAChildTheReferenceLacks()
        {
            // LegacyResourcesAPI returns the loaded prefab itself, so the edits below would carry
            // into later tests without the finally block.
            var reference = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<ModelLocator>().modelTransform;
            var locator = reference.GetComponent<ChildLocator>();
            var set = reference.GetComponent<CharacterModel>().itemDisplayRuleSet;
            var (pairs, groups) = (locator.transformPairs, set.keyAssetRuleGroups);
            // Two items name the head, which the reference skeleton no longer has.
            locator.transformPairs = pairs.Where(p => p.name != "Head").ToArray();
            // Appending the first group again gives a duplicate key asset group.
            set.keyAssetRuleGroups = groups.Append(groups[0]).ToArray();
            try
            {
                var character = Host.Run().Player.modelLocator.modelTransform.GetComponent<CharacterModel>();
                var rules = character.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules).Select(r => r.childName);
                // Both Head rules keep their name even though the locator lacks Head; every other
                // rule uses the survivor's own children.
                Assert.Equal(new[] { "Head", "Head" }, rules.Where(n => !n.StartsWith("ObbevanItem_")));
            }
            finally { (locator.transformPairs, set.keyAssetRuleGroups) = (pairs, groups); }
        }

        [Fact]
        public void AdjudicatorStageSweepsIntoTheEvolvedLook()
        {
            // Skin 7 carries the JudgeSkinReaction, and the torso starts on the form-0 texture,
            // set through a property block rather than its material.
            var game = Host.Run(7);
            var reaction = game.Player.GetComponentInChildren<JudgeSkinReaction>();
            var torso = Part(game.Player.GetComponentInChildren<OriginalModel>(), 8);
            var block = new MaterialPropertyBlock();
            torso.GetPropertyBlock(block);
            Assert.Equal("judge-body-form-0.png", block.GetTexture("_MainTex").name);

            // One evolution stage starts a transition: after 0.2 s one transition runs, old bands
            // show and no new bands yet.
            game.Player.SetBuffCount(JudgeSkinReaction.EvolutionStage.buffIndex, 1);
            game.Wait(0.2f);
            Assert.Equal((1, 0), (reaction.TransitionCount, reaction.VisibleNewBands));
            int oldBands = reaction.VisibleOldBands;
            Assert.True(oldBands > 0);
            // By 0.9 s new bands appear and old ones shrink while the change is unfinished; by 1.1
            // s it is done, with the form-1 texture and the evolved mesh.
            game.Wait(0.7f);
            Assert.True(reaction.VisibleNewBands > 0);
            Assert.True(reaction.VisibleOldBands < oldBands);
            Assert.False(reaction.Evolved);
            game.Wait(0.2f);
            Assert.True(reaction.Evolved);
            torso.GetPropertyBlock(block);
            Assert.Equal("judge-body-form-1.png", block.GetTexture("_MainTex").name);
            Assert.Equal("JudgeEvolvedHiddenHood", torso.sharedMesh.name);

            game = Host.Run(7);
            reaction = game.Player.GetComponentInChildren<JudgeSkinReaction>();
            // In a fresh run where the player takes 1000 damage before the stage is set, the look
            // changes at once and no transition is counted.
            game.Hurt(1000);
            game.Player.SetBuffCount(JudgeSkinReaction.EvolutionStage.buffIndex, 1);
            game.Wait(0.04f);
            Assert.Equal((0, true), (reaction.TransitionCount, reaction.Evolved));
        }

        [Fact]
        public void AdjudicatorPaintsItsEffectsRed()
        {
            var game = Host.Run(7);
            game.Spawn(new Vector3(0, 0, 10), 1000);
            // Only effects spawned after this count are compared, so earlier spawns do not matter.
            int spawned = EffectManager.Spawned.Count;
            game.Hold(Button.Primary, 0.02f);
            // One primary shot spawns the red judge hit and then the shot presentation.
            Assert.Equal(new[] { "ObbevanJudgeHitEffect", "ObbevanShotPresentationEffect" }, EffectManager.Spawned.Skip(spawned));
            game.Wait(0.1f);
            game.Hold(Button.Special, 0.1f);
            // The first enabled BodyEnergyOverlay after the special carries the red colour.
            var overlay = game.Player.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "BodyEnergyOverlay" && r.enabled);
            Assert.Equal(new Color(1f, .025f, .045f, 1f), overlay.sharedMaterial.GetColor("_Color"));
        }

        [Fact]
        public void PoseFollowsTheStates()
        {
            var game = Host.Run();
            var pose = game.Player.GetComponentInChildren<RidingPose>();
            var model = game.Player.GetComponentInChildren<OriginalModel>();
            // Is optionally advances time first, then checks the current pose name.
            void Is(string expected, float wait = 0f) { if (wait > 0) game.Wait(wait); Assert.Equal(expected, pose.CurrentPose); }

            Is("idle");
            game.Move(Vector3.forward);
            Is("walk", 0.3f);
            game.Player.isSprinting = true;
            Is("sprint", 0.1f);
            game.Player.isSprinting = false;
            game.Move(Vector3.zero);
            game.Hold(Button.Jump, 0.04f);
            Is("jump-rise", 0.1f);
            Is("jump-fall", 0.6f);
            while (!game.Player.characterMotor.isGrounded) game.Wait(0.02f);
            // Landing time is not fixed, so the loop above waits in 0.02 s steps until grounded
            // before the landing pose is checked.
            Is("jump-land", 0.04f);
            Is("idle", 0.4f);
            game.Press(Button.Primary);
            // Holding primary alternates hands: right first, then left after 0.7 s more.
            Is("fire-right", 0.1f);
            Is("fire-left", 0.7f);
            game.Release(Button.Primary);
            game.Wait(0.04f);
            game.Press(Button.Secondary);
            Is("execution-charge", 0.2f);
            game.Release(Button.Secondary);
            Is("execution-release", 0.1f);
            game.Wait(1f);
            game.Hold(Button.Utility, 0.1f);
            Is("evade-slide");
            game.Wait(0.5f);
            // Half a second after the slide every weapon renderer is shown again.
            Assert.All(model.weapons, r => Assert.True(r.enabled));
            game.Hold(Button.Special, 0.1f);
            Is("spree-ready", 0.2f);
            game.Hold(Button.Secondary, 0.1f);
            Is("spree-windup");
            Is("spree-burst", 0.5f);
            game.Wait(1f);
            game.Hold(Button.Primary, 0.1f);
            Is("spree-rush");
            Is("spree-rush-fire", 0.3f);
            game.Wait(8f);
            game.Hold(Button.Equipment, 0.1f);
            Is("bike-mount");
            Is("ride", 0.3f);
            // While riding, every weapon renderer is hidden.
            Assert.All(model.weapons, r => Assert.False(r.enabled));
            game.Hold(Button.Jump, 0.1f);
            game.Press(Button.Primary);
            // A jump followed by a held primary on the bike charges in the air and launches on
            // release.
            Is("bike-air-charge", 0.2f);
            game.Release(Button.Primary);
            Is("bike-air-launch", 0.04f);
            // Waiting 13 s covers the bike equipment's 12 s cooldown before it is used again.
            game.Wait(13f);
            game.Hold(Button.Equipment, 0.3f);
            game.Hold(Button.Primary, 0.04f);
            Is("bike-ground-launch", 0.04f);
        }

        [Fact]
        public void SelectScreenShowsTheModelInTheChosenSkinFacingTheCamera()
        {
            var game = Host.Game;
            game.Select(3);
            game.Wait(0.1f);
            var model = game.Mannequin.Mannequin.GetComponentInChildren<OriginalModel>();
            var pose = model.GetComponent<DisplayPose>();
            // The mannequin shows weapons but no bike, with the skin 3 body texture.
            Assert.All(model.bike, r => Assert.False(r.enabled));
            Assert.All(model.weapons, r => Assert.True(r.enabled));
            Assert.Equal("ObbevanSkin3_body.png", Part(model, 8).sharedMaterial.mainTexture.name);
            Assert.True(pose.Samples > 0);
            // The pose has sampled at least once and is within its first 0.2 s.
            Assert.InRange(pose.PoseTime, 0f, 0.2f);
            var toCamera = game.Camera.transform.position - model.transform.position;
            toCamera.y = 0;
            // Measured on the ground plane, the model faces 10 degrees away from the camera
            // direction, within one degree.
            Assert.Equal(10f, Vector3.Angle(toCamera, model.transform.forward), 1);

            var buttons = game.SkinRow.buttonContainerTransform.GetComponentsInChildren<MPButton>();
            Assert.Equal(8, buttons.Length);
            // Eight buttons share 240 units less seven 4-unit gaps and 8 more: (240 - 28 - 8) / 8
            // = 25.5 each.
            float size = (240f - 4 * 7 - 8) / 8;
            Assert.All(buttons, b => Assert.Equal(new Vector2(size, size), ((RectTransform)b.transform).sizeDelta));
            // The highlight is 4 larger than a button, 29.5 square.
            Assert.Equal(new Vector2(size + 4, size + 4), game.SkinRow.choiceHighlightRect.sizeDelta);
        }
    }
}
