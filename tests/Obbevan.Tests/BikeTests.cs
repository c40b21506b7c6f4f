/*
 * Plays the bike equipment through a running host game. Each test starts a run with Host.Run, then
 * feeds held or pressed buttons, aim and waits. It then checks the Body machine's state, health,
 * cooldowns, shown renderers and the hits that Host.Record collected. Mounting is expected to
 * enter JoyrideState, and a second press or six seconds of riding to enter BikeLaunchState and
 * throw one BikeFlight, which damages enemies but not the rider. Other tests cover the riding heal
 * and damage cut, equipment slot zero, skills held back during the launch, and BikeFlight.Sweep
 * against walls, the floor, enemies, allies and the owner.
 */
using System.Linq;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    public class BikeTests : HostTest
    {
        /// <summary>
        /// The Body machine is the one whose state these tests watch switch between riding, launch
        /// and main states.
        /// </summary>
        static EntityStateMachine Body(CharacterBody body) => Host.Machine(body, "Body");
        /// <summary>
        /// Single throws unless exactly one BikeFlight exists, so each caller also proves that
        /// exactly one bike was thrown.
        /// </summary>
        static BikeFlight Bike() => Object.FindObjectsOfType<BikeFlight>().Single();
        /// <summary>
        /// Counts the enabled renderers under the component whose names start with the prefix, so a
        /// part counts only while it is shown.
        /// </summary>
        static int Shown(Component part, string name) => part.GetComponentsInChildren<Renderer>().Count(r => r.name.StartsWith(name) && r.enabled);

        [Fact]
        public void EquipmentMountsTheBikeAndASecondPressThrowsItIntoTheEnemies()
        {
            var game = Host.Run();
            var struck = game.Spawn(new Vector3(0, 0, 15), 1000);
            var beside = game.Spawn(new Vector3(3, 0, 18), 1000);
            var away = game.Spawn(new Vector3(0, 0, 30), 1000);
            var health = game.Player.healthComponent;
            health.health = 50;
            var slot = game.Player.equipmentSlot;

            game.Hold(Button.Equipment, 0.1f);
            Assert.IsType<JoyrideState>(Body(game.Player).state);
            // The mount heals 5% of 110: 50 + 5.5 = 55.5, compared to one decimal place.
            Assert.Equal(50f + 0.05f * 110f, health.health, 1);
            // The equipment cooldown starts at the mount: about 12 seconds, rounded to whole
            // seconds.
            Assert.Equal(12f, slot.cooldownRemaining, 0);
            float cooldownEnd = slot.cooldownEndTime;
            game.Wait(0.2f);
            // Within 0.3 s of mounting, the rider has moved past z 2.
            Assert.True(game.Player.transform.position.z > 2f);

            game.Hold(Button.Equipment, 0.1f);
            Assert.IsType<BikeLaunchState>(Body(game.Player).state);
            // Launching must leave the cooldown end set at the mount unchanged.
            Assert.Equal(cooldownEnd, slot.cooldownEndTime);
            var bike = Bike();
            Assert.True(bike.GroundRolling);
            Assert.Equal(0.8f, bike.transform.position.y, 2);
            Assert.NotNull(bike.GetComponent<TrailRenderer>());
            Assert.Equal(4, Shown(bike, "CachedBike"));
            // A destroyed Unity object tests false, so the loop steps 0.02 s at a time until the
            // bike is gone, and 0.04 s more lets the last hits land.
            var hits = Host.Record(() => { while (bike) game.Wait(0.02f); game.Wait(0.04f); });

            Assert.Contains(Object.FindObjectsOfType<ObbevanExplosionVfx>(), e => e.transform.Find("ExplosionRay"));
            Assert.DoesNotContain(hits, h => h.victim == health);
            // A full blast is 8 × 14 = 112. The enemy struck directly must lose 100.8 to 112, the
            // one 3 to the side and 3 further 33.6 to 78.4, and the one at z 30 nothing.
            float full = 8 * 14f;
            Assert.InRange(1000 - struck.healthComponent.health, 0.9f * full, full);
            Assert.InRange(1000 - beside.healthComponent.health, 0.3f * full, 0.7f * full);
            Assert.Equal(1000f, away.healthComponent.health);
        }

        [Fact]
        public void RidingTouchesEnemiesEveryHalfSecondAndLaunchesAfterSixSeconds()
        {
            var game = Host.Run();
            var enemy = game.Spawn(new Vector3(0, 0, 20), 5000);
            // Stretching the enemy's box 40 units along z keeps the rider touching it for the
            // whole 1.2 s hold.
            enemy.GetComponentInChildren<BoxCollider>().size = new Vector3(3, 2, 40);
            var hits = Host.Record(() => game.Hold(Button.Equipment, 1.2f));
            // Touches at 0, 0.5 and 1.0 s give three hits within 1.2 s, each dealing 14.
            Assert.Equal(3, hits.Count(h => h.victimBody == enemy));
            Assert.All(hits, h => Assert.Equal(14f, h.damageDealt));
            Assert.Equal(1, game.Player.GetComponentsInChildren<TrailRenderer>().Count(t => t.name == "BikeAirWake0" && t.emitting));
            Assert.Equal(1, Shown(game.Player, "WheelEnergyOverlay"));
            // At 1.2 + 4.7 = 5.9 s after mounting the ride still runs; 0.2 s more passes six
            // seconds, and the launch has started.
            game.Wait(4.7f);
            Assert.IsType<JoyrideState>(Body(game.Player).state);
            game.Wait(0.2f);
            Assert.IsType<BikeLaunchState>(Body(game.Player).state);
        }

        [Fact]
        public void ChargedAirLaunchFliesStraightAndHitsHarder()
        {
            var game = Host.Run();
            var enemy = game.Spawn(new Vector3(0, 0, 14), 1000);
            // Mount, jump, then hold primary for 0.8 s; by then the charge must be full.
            game.Hold(Button.Equipment, 0.3f);
            game.Hold(Button.Jump, 0.1f);
            game.Press(Button.Primary);
            game.Wait(0.8f);
            var ride = (JoyrideState)Body(game.Player).state;
            Assert.True(ride.Charging);
            Assert.Equal(1f, ride.LaunchCharge);
            Assert.Equal(8, Shown(game.Player, "BikeChargeArc"));
            Assert.Equal(3, Shown(game.Player, "BikeChargeElectricSurface"));
            // The aim is taken from 0.8 above the feet to the enemy's core.
            var target = enemy.corePosition - game.Player.footPosition - Vector3.up * 0.8f;
            game.Aim(target);
            game.Release(Button.Primary);
            game.Wait(0.04f);
            // A full charge gives straight flight, not ballistic flight.
            Assert.False(Bike().BallisticFlight);
            Assert.Equal(1f, BikeFlight.LastCharge);
            game.Wait(1f);
            // A charged hit scales by 1.25: 1.25 × 112 = 140, with results down to 126 accepted.
            Assert.InRange(1000 - enemy.healthComponent.health, 0.9f * 1.25f * 8 * 14f, 1.25f * 8 * 14f);
        }

        [Fact]
        public void UnchargedAirLaunchArcsLandsAndRolls()
        {
            var game = Host.Run();
            game.Hold(Button.Equipment, 0.3f);
            game.Hold(Button.Jump, 0.1f);
            // An equipment press while airborne, with primary not held, throws the bike on an arc.
            // The bike must rise within 0.1 s and, by 1.6 s, have landed and be rolling at height
            // 0.8.
            game.Hold(Button.Equipment, 0.02f);
            var bike = Bike();
            Assert.True(bike.BallisticFlight);
            float start = bike.transform.position.y;
            game.Wait(0.1f);
            Assert.True(bike.transform.position.y > start);
            game.Wait(1.5f);
            Assert.False(bike.BallisticFlight);
            Assert.True(bike.GroundRolling);
            Assert.Equal(0.8f, bike.transform.position.y, 2);
        }

        [Fact]
        public void RidingCutsDamageIgnoresFallsHealsAndShowsTheBike()
        {
            var game = Host.Run();
            game.Player.baseMaxHealth = 1000;
            var health = game.Player.healthComponent;
            health.health = 500;
            var model = game.Player.GetComponentInChildren<OriginalModel>();
            // Bike renderers on the model are expected to show only while riding, and weapons to
            // hide while they show.
            Assert.All(model.bike, r => Assert.False(r.enabled));

            game.Hold(Button.Equipment, 0.02f);
            // The mount heals 5% of the max health of 1000: 500 + 50.
            Assert.Equal(550f, health.health);
            game.Hurt(100);
            // Riding cuts damage by 30%, so 100 becomes 70.
            Assert.Equal(480f, health.health);
            game.Hurt(100, fall: true);
            // Fall damage takes nothing while riding.
            Assert.Equal(480f, health.health);
            game.Wait(1f);
            // Health climbs the 20 back to 500 over the next second, compared to whole units.
            Assert.Equal(500f, health.health, 0);
            Assert.All(model.bike, r => Assert.True(r.enabled));
            Assert.All(model.weapons, r => Assert.False(r.enabled));

            game.Hold(Button.Equipment, 0.1f);
            Assert.All(model.bike, r => Assert.False(r.enabled));
            game.Hurt(100);
            // After the launch the full 100 is taken: 500 − 100.
            Assert.Equal(400f, health.health, 0);
        }

        [Fact]
        public void SlotZeroStaysTheBike()
        {
            var game = Host.Run();
            var inventory = game.Player.inventory;
            var slot = EquipmentLocation.zero;
            // Writing another equipment into slot 0 is expected to leave the bike there.
            inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("Fruit"), ref slot);
            Assert.Equal(Plugin.BikeEquipment.equipmentIndex, inventory.GetEquipmentIndex(ref slot));

            // With one slot, the pickup must remain, unannounced. Its waitStartTime must equal the
            // fixed time one 0.02 s step ago, to three decimals.
            var pickup = game.Pickup();
            game.Wait(0.02f);
            Assert.True(pickup);
            Assert.False(pickup.Announced);
            Assert.Equal(Time.fixedTime - 0.02f, pickup.waitStartTime, 3);

            // With a second slot, the pickup is taken and slot 1 holds Fruit.
            inventory.equipmentSlotCount = 2;
            pickup = game.Pickup();
            game.Wait(0.02f);
            Assert.False(pickup);
            var second = new EquipmentLocation { slot = 1 };
            Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Fruit"), inventory.GetEquipmentIndex(ref second));
        }

        [Fact]
        public void SkillsWaitUntilTheLaunchCanAct()
        {
            var game = Host.Run();
            game.Hold(Button.Equipment, 0.3f);
            // A primary press during the launch leaves the launch running, and a secondary press
            // starts no Weapon state either.
            game.Hold(Button.Primary, 0.02f);
            Assert.IsType<BikeLaunchState>(Body(game.Player).state);
            game.Hold(Button.Secondary, 0.02f);
            Assert.IsType<EntityStates.Idle>(Host.Machine(game.Player, "Weapon").state);
            // After 0.1 s the launch can act: a primary press starts KiraBurst and returns the
            // body to CharacterMain.
            game.Wait(0.1f);
            game.Press(Button.Primary);
            game.Wait(0.04f);
            Assert.IsType<KiraBurst>(Host.Machine(game.Player, "Weapon").state);
            Assert.IsType<EntityStates.CharacterMain>(Body(game.Player).state);
        }

        [Fact]
        public void SweepStopsAtWallsAndEnemiesButNotTheFloorUnderARoller()
        {
            var game = Host.Run();
            // A wall centred at z 3 and 1 deep has its near face at z 2.5, so a sweep from z 0
            // along 4 stops CollisionRadius short of it.
            game.Wall(new Vector3(0, 1, 3), new Vector3(4, 2, 1));
            var owner = game.Player.gameObject;
            Assert.True(BikeFlight.Sweep(new Vector3(0, 0.8f, 0), new Vector3(0, 0, 4), false, TeamIndex.Player, owner, out float distance));
            Assert.Equal(2.5f - BikeFlight.CollisionRadius, distance, 2);

            // With the third argument false, the floor under this start is not a hit; with it
            // true, the zero-length sweep reports it at distance 0.
            var onFloor = new Vector3(-5, 0.5f, 0);
            Assert.False(BikeFlight.Sweep(onFloor, Vector3.zero, false, TeamIndex.Player, owner, out distance));
            Assert.True(BikeFlight.Sweep(onFloor, Vector3.zero, true, TeamIndex.Player, owner, out distance));
            Assert.Equal(0f, distance);

            var enemy = game.Spawn(new Vector3(-10, 0, 0), 100);
            var ally = game.Spawn(new Vector3(-14, 0, 0), 100, TeamIndex.Player);
            // Starting inside an enemy reports distance 0; the same offset on an ally gives no
            // hit.
            Assert.True(BikeFlight.Sweep(new Vector3(-10, 1.5f, 0.9f), Vector3.zero, false, TeamIndex.Player, owner, out distance));
            Assert.Equal(0f, distance);
            Assert.False(BikeFlight.Sweep(new Vector3(-14, 1.5f, 0.9f), Vector3.zero, false, TeamIndex.Player, owner, out distance));
            // With TeamIndex.Monster the player counts as an opposing body, yet the owner is still
            // skipped.
            Assert.False(BikeFlight.Sweep(game.Player.corePosition, Vector3.zero, false, TeamIndex.Monster, owner, out distance));
        }
    }
}
