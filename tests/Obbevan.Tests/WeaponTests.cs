/*
 * Tests the two guns in a simulated run: primary bursts that alternate muzzles, the charged
 * execution's thirteen-ray X, its release by itself at 1.5 s, the move of the shot origin to the
 * aim origin when the muzzle is behind cover, and the floor on attack speed. The tests read the
 * CombatController's shot counters, recorded hits, tracer lines and skill stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Obbevan.Tests
{
    public class WeaponTests : HostTest
    {
        /// <summary>
        /// Finds a bone of the player's model by name. First throws if no bone has that name.
        /// </summary>
        static Transform Bone(CharacterBody body, string name) => body.GetComponentInChildren<OriginalModel>().bones.First(b => b.name == name);

        [Fact]
        public void HoldingPrimaryFiresAlternatingBurstsAtTheEnemy()
        {
            var game = Host.Run();
            var enemy = game.Spawn(new Vector3(0, 0, 10), 1000);
            var combat = game.Player.GetComponent<CombatController>();

            game.Press(Button.Primary);
            var hits = Host.Record(() => game.Wait(1f));

            // One second of holding gives five shots, starting from the right muzzle: three right
            // and two left.
            Assert.Equal(5, combat.shotsFired);
            Assert.Equal((3, 2), (combat.rightMuzzleShots, combat.leftMuzzleShots));
            Assert.Equal(5, hits.Count);
            Assert.All(hits, h => Assert.Equal((enemy.healthComponent, 14f), (h.victim, h.damageDealt)));
            // Five hits of 14 each: 1000 - 70 = 930.
            Assert.Equal(1000f - 5 * 14f, enemy.healthComponent.health);
            var tracer = game.Player.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "BlueTracer" && l.enabled);
            Assert.Equal(Bone(game.Player, "bone_0932").position, tracer.GetPosition(0));
            // The tracer runs from bone_0932 to about z = 9.5, where the ray meets the enemy
            // standing at z = 10.
            Assert.Equal(9.5f, tracer.GetPosition(1).z, 1);

            game.Release(Button.Primary);
            game.Wait(0.3f);
            Assert.IsType<EntityStates.Idle>(Host.Machine(game.Player, "Weapon").state);
            // After release the weapon goes idle and fires nothing more.
            Assert.Equal(5, combat.shotsFired);
        }

        [Fact]
        public void ChargedExecutionFiresThirteenBulletsInAnXThenCoolsDown()
        {
            var game = Host.Run();
            var enemy = game.Spawn(new Vector3(0, 0, 6), 5000);
            enemy.GetComponentInChildren<HurtBox>().isSniperTarget = true;
            // The sniper-target flag and the 8 x 8 box let all thirteen rays land on the enemy.
            enemy.GetComponentInChildren<BoxCollider>().size = new Vector3(8, 8, 1);
            var combat = game.Player.GetComponent<CombatController>();
            var secondary = game.Player.skillLocator.secondary;
            GameObject Markers() => game.Hud.mainContainer.transform.Find("ObbevanExecutionWeakpoints")?.gameObject;

            game.Press(Button.Secondary);
            game.Wait(0.3f);
            // 0.3 s of a 0.9 s full charge gives about 0.33.
            Assert.Equal(0.3f / 0.9f, combat.charge, 1);
            Assert.Equal(combat.charge, game.Hud.GetComponentInChildren<ObbevanChargeBar>().Progress, 1);
            Assert.True(Markers().activeSelf);
            Assert.Equal(6, game.Player.GetComponentsInChildren<LineRenderer>().Count(l => l.name == "ExecutionGunLightning" && l.enabled));
            Assert.Equal(4, game.Player.GetComponentsInChildren<SkinnedMeshRenderer>().Count(r => r.name == "ExecutionGunGlow" && r.enabled));
            game.Wait(0.15f);
            // Release comes at 0.45 s, which is half charge. The ring spacing below depends on
            // that.
            game.Release(Button.Secondary);
            var hits = Host.Record(() => game.Wait(0.6f));

            Assert.Equal(13, combat.shotsFired);
            Assert.Equal(13, hits.Count);
            // Each hit does 14 * 1.5 * 1.5 = 31.5 damage, with sniper colour and a proc
            // coefficient of 1.5.
            Assert.All(hits, h => Assert.Equal((14f * 1.5f * 1.5f, DamageColorIndex.Sniper, 1.5f), (h.damageDealt, h.damageInfo.damageColorIndex, h.damageInfo.procCoefficient)));
            // Each ray sits on a diagonal of the aim: the pattern is an X.
            var aim = game.Player.inputBank.aimOrigin;
            // On a diagonal the horizontal and vertical offsets from the aim are equal, so their
            // difference stays within 0.05.
            Assert.All(hits, h => Assert.InRange(Math.Abs(h.damageInfo.position.x - aim.x) - Math.Abs(h.damageInfo.position.y - aim.y), -0.05f, 0.05f));
            // The centre and three rings, 0.071 apart at half charge: 0.39 m apart at the enemy's face.
            Assert.Equal(new[] { 0.0, 1, 2, 3 }, hits.Select(h => Math.Round(Math.Abs(h.damageInfo.position.x - aim.x) / 0.39)).Distinct().OrderBy(d => d));
            Assert.False(Markers().activeSelf);
            Assert.Equal(0f, combat.charge);
            Assert.Equal(0, secondary.stock);
            Assert.Equal(6f, secondary.cooldownRemaining, 0);
            game.Wait(6f);
            // A 6 s cooldown brings the stock back to 1.
            Assert.Equal(1, secondary.stock);
        }

        [Fact]
        public void HoldingExecutionPastOnePointFiveSecondsReleasesItself()
        {
            var game = Host.Run();
            game.Press(Button.Secondary);
            game.Wait(1.49f);
            Assert.False(((ExecutionVolley)Host.Machine(game.Player, "Weapon").state).Fired);
            game.Wait(0.6f);
            // The volley has not fired at 1.49 s but has fired all 13 shots by 2.09 s, so it
            // released itself at the 1.5 s limit.
            Assert.Equal(13, game.Player.GetComponent<CombatController>().shotsFired);
        }

        [Fact]
        public void MuzzleBehindCoverFiresFromTheAimOrigin()
        {
            var game = Host.Run();
            var muzzle = Bone(game.Player, "bone_0931").position;
            var origin = game.Player.inputBank.aimOrigin;
            // A thin wall named "Pillar" sits halfway between the muzzle bone and the aim origin,
            // and the correction text reports it by that name.
            game.Wall((muzzle + origin) * 0.5f, new Vector3(0.05f, 0.3f, 0.3f)).name = "Pillar";
            game.Hold(Button.Primary, 0.02f);
            var combat = game.Player.GetComponent<CombatController>();
            Assert.Equal("cover: Pillar", combat.lastOriginCorrection);
            Assert.Equal(origin, combat.lastShotOrigin);
        }

        [Fact]
        public void LowAttackSpeedFloorsTheCadence()
        {
            var game = Host.Run();
            game.Player.baseAttackSpeed = 0.01f;
            game.Hold(Button.Primary, 2.5f);
            // Floored at 0.1 attack speed: 2.4 s between shots.
            Assert.Equal(2, game.Player.GetComponent<CombatController>().shotsFired);
        }
    }
}
