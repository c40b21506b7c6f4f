/*
 * Three sets of checks share this class. The first covers how damage the player deals becomes
 * credit toward a spent special's cooldown. The second covers how the reticle overlay under the
 * HUD's main container shows the spree, the ride and the execution charge, and when it hides or is
 * removed. The third covers how Adjudicator kills raise an evolution stage stored on the master.
 * Hits go straight to TakeDamage, so the credit and kill counting are tested without weapons.
 */
using System.Linq;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Obbevan.Tests
{
    public class SustainHudTests : HostTest
    {
        /// <summary>
        /// Only the attacker and the damage are set, so no weapon, position or proc data reaches
        /// the victim.
        /// </summary>
        static void Hit(CharacterBody attacker, CharacterBody victim, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage });

        [Fact]
        public void DamageDealtTakesCooldownOffTheSpentSpecial()
        {
            var game = Host.Run();
            var special = game.Player.skillLocator.special;
            // Emptying the special's stock makes it spent, which the credit needs; the next test
            // shows a charged special earning nothing.
            special.stock = 0;
            var enemy = game.Spawn(new Vector3(0, 0, 5), 120);
            var ally = game.Spawn(new Vector3(5, 0, 0), 500, TeamIndex.Player);
            game.Wait(0.1f);
            float before = special.rechargeStopwatch;

            // The 500 damage is overkill on a 120-health enemy. The ally hit, the self hit and the
            // rejected report must add nothing.
            Hit(game.Player, enemy, 500);
            Hit(game.Player, ally, 50);
            Hit(game.Player, game.Player, 5);
            ObbevanSustain.DamageDealt(new DamageReport(new DamageInfo { attacker = game.Player.gameObject, damage = 50, rejected = true }, ally.healthComponent, 50, 500));
            game.Wait(0.02f);

            // 120 health pays 1.2 s, counted in hundredths (the float product lands just under 120).
            Assert.InRange(game.Player.GetBuffCount(Plugin.UltimateCredit), 119, 120);
            // The 0.02 s of ordinary recharge during the wait is subtracted, leaving only the 1.2
            // s the credit paid.
            Assert.InRange(special.rechargeStopwatch - before - 0.02f, 1.19f, 1.2f + 1e-4f);
        }

        [Fact]
        public void SpreeWithOneChargeEarnsNoCredit()
        {
            var game = Host.Run();
            var enemy = game.Spawn(new Vector3(0, 0, 5), 1000);
            game.Hold(Button.Special, 0.1f);
            Hit(game.Player, enemy, 300);
            game.Wait(0.1f);
            Assert.Equal(0, game.Player.GetBuffCount(Plugin.UltimateCredit));
            // With its charge still in hand, 300 damage during the spree gives no buff and does
            // not move the stopwatch.
            Assert.Equal(0f, game.Player.skillLocator.special.rechargeStopwatch);
        }

        /// <summary>
        /// Returns null while the overlay has not been created, which tells "never built or
        /// removed" apart from "hidden".
        /// </summary>
        static GameObject Overlay(Game game) => game.Hud.mainContainer.transform.Find("ObbevanReticleSkillHUD")?.gameObject;
        static string Text(Game game, string name) => Overlay(game).transform.Find(name).GetComponent<TMPro.TextMeshProUGUI>().text;
        /// <summary>
        /// The threshold is truncated to a byte, so 0.9 counts vertices with alpha 229 or more.
        /// </summary>
        static int Lit(Graphic graphic, float alpha) => graphic.Vertices.Count(v => v.color.a >= (byte)(alpha * 255));

        [Fact]
        public void OverlayCountsTheSpreeAndTheRideAndShowsTheCharge()
        {
            var game = Host.Run();
            var hud = game.Player.GetComponent<CombatHud>();
            Assert.Null(Overlay(game));

            game.Hold(Button.Special, 0.1f);
            game.Wait(0.4f);
            Assert.True(Overlay(game).activeSelf);
            Assert.Equal("7.5s", Text(game, "Seconds"));
            // 0.5 s into an 8 s spree the text reads 7.5s and the fill is 7.5 / 8 ≈ 0.94.
            Assert.Equal(7.5f / 8f, hud.FillAmount, 2);
            var ring = Overlay(game).GetComponentInChildren<ObbevanTimerRing>();
            // The ring's first vertex sits 83 units out during the spree and 34 during the ride.
            Assert.Equal(83f, ((Vector3)ring.Vertices[0].position).magnitude, 1);
            Assert.Equal(4 * 90, Lit(ring, 0.9f));
            Assert.Equal("Rush burst  [M1]", Text(game, "PrimaryBinding"));
            var stars = Overlay(game).GetComponentInChildren<ObbevanSpreeStocks>();
            // Three stocks of 13 bright vertices each; one burst leaves two.
            Assert.Equal(3 * 13, Lit(stars, 0.9f));
            game.Hold(Button.Secondary, 0.1f);
            game.Wait(0.1f);
            Assert.Equal(2 * 13, Lit(stars, 0.9f));
            game.Wait(8f);
            // Once the spree ends the overlay is hidden but still exists.
            Assert.False(Overlay(game).activeSelf);

            game.Hold(Button.Equipment, 0.1f);
            game.Wait(0.9f);
            Assert.True(Overlay(game).activeSelf);
            // One second into the ride the fill is about 5/6, which fits a six-second ride.
            Assert.Equal(5f / 6f, hud.FillAmount, 1);
            Assert.Equal(34f, ((Vector3)ring.Vertices[0].position).magnitude, 1);
            Assert.Equal("Launch bike  [M1]", Text(game, "PrimaryBinding"));
            Assert.Equal("[Q]  Launch bike", Text(game, "SecondaryEquipmentBinding"));
            game.Wait(6f);

            game.Press(Button.Secondary);
            game.Wait(0.45f);
            var bar = Overlay(game).GetComponentInChildren<ObbevanChargeBar>();
            Assert.True(bar.gameObject.activeSelf);
            // After 0.45 s of holding secondary the bar reads 0.5, the same 0.9 s full charge that
            // WeaponTests measures.
            Assert.Equal(0.5f, bar.Progress, 1);
        }

        [Fact]
        public void OverlayHidesWhenPausedWithoutARunOrOnceDeadAndSpeaksChinese()
        {
            var game = Host.Run();
            game.Hold(Button.Special, 0.1f);
            PauseManager.isPaused = true;
            game.Wait(0.1f);
            Assert.False(Overlay(game).activeSelf);
            PauseManager.isPaused = false;
            Language.currentLanguageName = "zh-CN";
            // The finally block puts the language back to "en" even if an assertion fails, so
            // later tests read English text.
            try
            {
                game.Wait(0.2f);
                Assert.True(Overlay(game).activeSelf);
                Assert.Equal("冲刺爆发  [M1]", Text(game, "PrimaryBinding"));
            }
            finally { Language.currentLanguageName = "en"; }
            var run = Run.instance;
            // Deactivating the Run hides the overlay, and reactivating it brings the overlay back.
            run.gameObject.SetActive(false);
            game.Wait(0.1f);
            Assert.False(Overlay(game).activeSelf);
            run.gameObject.SetActive(true);
            game.Wait(0.1f);
            Assert.True(Overlay(game).activeSelf);
            game.Hud.targetBodyObject = null;
            game.Wait(0.04f);
            // Clearing the HUD's target removes the overlay entirely. Setting the target again
            // rebuilds it.
            Assert.Null(Overlay(game));
            game.Hud.targetBodyObject = game.Player.gameObject;
            game.Wait(0.04f);
            Assert.True(Overlay(game).activeSelf);
            game.Hurt(1000);
            game.Wait(0.1f);
            Assert.False(Overlay(game).activeSelf);
        }

        [Fact]
        public void AdjudicatorKillsRaiseTheStageOnTheMasterAcrossRespawns()
        {
            var game = Host.Run(7);
            // The threshold is dropped to 3 for this test and put back to 10 in the finally block.
            Plugin.JudgeStageOneKills.Value = 3;
            try
            {
                var player = game.Player;
                for (int i = 0; i < 2; i++) Hit(player, game.Spawn(new Vector3(i, 0, 5), 10), 50);
                Hit(player, game.Spawn(new Vector3(0, 0, -5), 10, TeamIndex.Player), 50);
                Assert.Equal(0, player.GetBuffCount(JudgeSkinReaction.EvolutionStage));
                Hit(player, game.Spawn(new Vector3(3, 0, 5), 10), 50);
                // Two enemy kills and an ally kill leave stage 0. The third enemy kill raises it
                // to 1, so allies do not count.
                Assert.Equal(1, player.GetBuffCount(JudgeSkinReaction.EvolutionStage));

                var master = player.master;
                Object.Destroy(player.gameObject);
                var respawned = master.SpawnBody(new Vector3(0, 1, 0), Quaternion.identity);
                game.Wait(0.04f);
                // The stage is held on the master, so a body respawned from it still has stage 1.
                Assert.Equal(1, respawned.GetBuffCount(JudgeSkinReaction.EvolutionStage));

                game = Host.Run(0);
                for (int i = 0; i < 3; i++) Hit(game.Player, game.Spawn(new Vector3(i, 0, 5), 10), 50);
                Assert.Equal(0, game.Player.GetBuffCount(JudgeSkinReaction.EvolutionStage));
                // Under Host.Run(0), three kills give no stage, and the master never gets a
                // progress component.
                Assert.Null(game.Player.master.GetComponent<JudgeEvolutionProgress>());
            }
            finally { Plugin.JudgeStageOneKills.Value = 10; }
        }
    }
}
