/*
 * Tests for the utility evade and the special spree, each run inside a simulated game from
 * Host.Run. Each test feeds button, move and aim input over timed waits. It then reads the "Body"
 * and "Weapon" state machines, health, barrier, skill stocks and foot position. Between them they
 * cover the evade's distance, barrier and aim fallback, and the spree's volleys, phases, rush and
 * eight-second limit. The last test checks the spree's hover when it starts in the air.
 */
using System.Linq;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    public class SpecialTests : HostTest
    {
        [Fact]
        public void EvadeDashesEightMetresAlongTheMoveInputAndGrantsBarrier()
        {
            var game = Host.Run();
            game.Move(Vector3.right);
            game.Press(Button.Utility);
            // The short wait lets the press be read while the move input still points right.
            // Clearing the input afterwards shows that the dash keeps the direction it had at its
            // start, since the player still ends at x = 8.
            game.Wait(0.02f);
            game.Move(Vector3.zero);
            Assert.IsType<EvadeState>(Host.Machine(game.Player, "Body").state);
            // The barrier must equal the product 0.3 * 110 = 33 just after the dash begins.
            Assert.Equal(0.3f * 110f, game.Player.healthComponent.barrier);
            game.Wait(0.5f);
            // After 0.02 + 0.5 s the body machine is back in CharacterMain, so the dash ends
            // inside that window.
            Assert.IsType<EntityStates.CharacterMain>(Host.Machine(game.Player, "Body").state);
            Host.Near(new Vector3(8, 0, 0), game.Player.footPosition);
        }

        [Fact]
        public void EvadeWithoutMoveInputFollowsTheFlattenedAim()
        {
            var game = Host.Run();
            // The aim (0, 1, -1) has its upward part dropped, which leaves straight -z. Eight
            // metres along it gives (0, 0, -8).
            game.Aim(new Vector3(0, 1, -1));
            game.Hold(Button.Utility, 0.6f);
            Host.Near(new Vector3(0, 0, -8), game.Player.footPosition);
        }

        [Fact]
        public void SpreeVolleysHitEnemiesInRangeAndSightThenEnd()
        {
            var game = Host.Run();
            // All four targets have 5000 health. "near" is about 7.07 m away and "side" is 6 m
            // away. "hidden" is behind the first wall, and "far" is 20 m out.
            var near = game.Spawn(new Vector3(5, 0, 5), 5000);
            var side = game.Spawn(new Vector3(-6, 0, 0), 5000);
            var hidden = game.Spawn(new Vector3(0, 0, -10), 5000);
            var far = game.Spawn(new Vector3(20, 0, 0), 5000);
            game.Wall(new Vector3(0, 2, -5), new Vector3(6, 4, 1));
            // This wall's face toward the player is at z = 15 - 0.5 = 14.5, and it is what stops
            // the later rush.
            game.Wall(new Vector3(0, 2, 15), new Vector3(10, 4, 1));
            var special = game.Player.skillLocator.special;
            var body = Host.Machine(game.Player, "Body");

            // Holding the special enters SpreeState and switches on the sigil, three sky lightning
            // lines, the body lightning and the energy overlay.
            game.Hold(Button.Special, 0.1f);
            Assert.IsType<SpreeState>(body.state);
            Assert.True(game.Player.GetComponent<SpreeGroundSigil>().Showing);
            Assert.Equal(3, game.Player.GetComponentsInChildren<LineRenderer>().Count(l => l.name == "SpreeSkyLightning" && l.enabled));
            Assert.Contains(game.Player.GetComponentsInChildren<LineRenderer>(), l => l.name == "SpreeBodyLightning" && l.enabled);
            Assert.Contains(game.Player.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "BodyEnergyOverlay" && r.enabled);
            game.Wait(0.2f);

            game.Hold(Button.Secondary, 0.1f);
            Assert.Equal(SpreePhase.Burst, ((SpreeState)body.state).Phase);
            // No damage has landed 0.3 s after the burst starts, so the volleys begin later.
            game.Wait(0.3f);
            Assert.Equal(5000f, near.healthComponent.health);
            var hits = Host.Record(() => game.Wait(1.2f));
            // The 16 hits split as 8 on "near" and 8 on "side", at 28 damage each: 5000 - 224 =
            // 4776. "hidden" is out of sight and "far" is out of range, so both stay at 5000.
            Assert.Equal(16, hits.Count);
            Assert.All(hits, h => Assert.Equal((28f, 0.5f), (h.damageDealt, h.damageInfo.procCoefficient)));
            Assert.Equal((5000f - 8 * 28, 5000f - 8 * 28, 5000f, 5000f),
                (near.healthComponent.health, side.healthComponent.health, hidden.healthComponent.health, far.healthComponent.health));
            // The burst runs on the body machine and leaves the weapon machine idle.
            Assert.IsType<EntityStates.Idle>(Host.Machine(game.Player, "Weapon").state);

            float before = game.Player.healthComponent.health;
            game.Hurt(100);
            // A 100-point hit costs only 70 health while the spree lasts.
            Assert.Equal(before - 70, game.Player.healthComponent.health);
            game.Hold(Button.Utility, 0.1f);
            Assert.IsType<SpreeState>(body.state);
            // The utility press neither leaves the spree nor spends the utility's stock.
            Assert.Equal(1, game.Player.skillLocator.utility.stock);

            game.Hold(Button.Primary, 0.1f);
            Assert.Equal(SpreePhase.Rush, ((SpreeState)body.state).Phase);
            game.Wait(1.2f);
            // The rush stops between z = 13 and the wall face at 14.5.
            Assert.InRange(game.Player.transform.position.z, 13f, 14.5f);
            // During the spree the special has no stock and its recharge stopwatch is held at 0.
            Assert.Equal((0, 0f), (special.stock, special.rechargeStopwatch));
            game.Hold(Button.Secondary, 0.1f);
            game.Wait(1.2f);
            Assert.IsType<EntityStates.CharacterMain>(body.state);
            float recharged = special.rechargeStopwatch;
            game.Wait(1f);
            // Once the spree is over, the recharge advances one second per second again, compared
            // to two decimals.
            Assert.Equal(recharged + 1f, special.rechargeStopwatch, 2);
        }

        [Fact]
        public void SpreeEndsByItselfAfterEightSeconds()
        {
            var game = Host.Run();
            game.Hold(Button.Special, 0.1f);
            game.Wait(7.8f);
            // At 0.1 + 7.8 = 7.9 s after the press the spree is still running. At 8.1 s it has
            // ended.
            Assert.IsType<SpreeState>(Host.Machine(game.Player, "Body").state);
            game.Wait(0.2f);
            Assert.IsType<EntityStates.CharacterMain>(Host.Machine(game.Player, "Body").state);
        }

        [Fact]
        public void AirborneSpreeStartHoversThenGravityReturns()
        {
            var game = Host.Run();
            var motor = game.Player.characterMotor;
            game.Hold(Button.Jump, 0.1f);
            Assert.False(motor.isGrounded);
            game.Hold(Button.Special, 0.02f);
            float height = game.Player.transform.position.y;
            game.Wait(0.5f);
            // For the first 0.5 s of an airborne start, gravity is off and the height does not
            // change.
            Assert.Equal((0f, height), (motor.gravityScale, game.Player.transform.position.y));
            game.Wait(0.2f);
            Assert.Equal(1f, motor.gravityScale);
            // By 0.7 s gravity is back at 1 and the player has started to fall.
            Assert.True(game.Player.transform.position.y < height);
            game.Wait(0.6f);
            game.Hold(Button.Secondary, 0.1f);
            game.Wait(0.2f);
            // A burst taken later in the spree turns gravity off again.
            Assert.Equal(0f, motor.gravityScale);
            game.Wait(8f);
            Assert.IsType<EntityStates.CharacterMain>(Host.Machine(game.Player, "Body").state);
            // When the spree ends by itself, gravity is restored to 1.
            Assert.Equal(1f, motor.gravityScale);
        }
    }
}
