/*
 * Round-trips each body and weapon state through UnityEngine.Networking at a point in the action
 * where its fields are set. A fresh copy must read every byte, write the same bytes back and carry
 * the values the test checks. The bike's flight component is checked the same way and must carry
 * the skin index chosen in Host.Run(7).
 */
using System.Linq;
using BravaRio;
using EntityStates;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Obbevan.Tests
{
    public class SyncTests : HostTest
    {
        /// <summary>
        /// Writes the state's network fields into a new buffer and returns its bytes.
        /// </summary>
        static byte[] Bytes(EntityState state)
        {
            var writer = new NetworkWriter();
            state.OnSerialize(writer);
            return writer.ToArray();
        }

        /// <summary>A peer's copy: built from the bytes, it reads them all and writes them back the same.</summary>
        static T RoundTrip<T>(EntityState live) where T : EntityState, new()
        {
            var state = Assert.IsType<T>(live);
            var bytes = Bytes(state);
            var reader = new NetworkReader(bytes);
            var copy = new T();
            copy.OnDeserialize(reader);
            // No bytes left over means OnDeserialize reads exactly what OnSerialize wrote.
            Assert.Equal(0, reader.Remaining);
            // Writing the copy again gives the same bytes, so no field was dropped on the way.
            Assert.Equal(bytes, Bytes(copy));
            return copy;
        }

        [Fact]
        public void EveryStateCarriesItsFieldsToOtherPeers()
        {
            var game = Host.Run(7);
            var machines = game.Player.GetComponents<EntityStateMachine>();
            // These lambdas rely on the body machine being the first EntityStateMachine component
            // and the weapon machine the second.
            EntityState Body() => machines[0].state;
            EntityState Weapon() => machines[1].state;

            game.Press(Button.Primary);
            game.Wait(0.8f);
            // After 0.8 s of holding primary the burst is firing from the left.
            Assert.True(RoundTrip<KiraBurst>(Weapon()).FiringLeft);
            game.Release(Button.Primary);
            game.Wait(0.04f);
            game.Hold(Button.Secondary, 0.5f);
            game.Wait(0.04f);
            var volley = RoundTrip<ExecutionVolley>(Weapon());
            Assert.True(volley.Fired);
            // The copy's ChargeAge must match the live state's value, not only survive.
            Assert.Equal(((ExecutionVolley)Weapon()).ChargeAge, volley.ChargeAge);
            game.Wait(0.6f);
            game.Move(-Vector3.right);
            game.Hold(Button.Utility, 0.1f);
            RoundTrip<EvadeState>(Body());
            game.Move(Vector3.zero);
            game.Wait(0.5f);
            game.Hold(Button.Special, 0.3f);
            game.Hold(Button.Secondary, 0.1f);
            var spree = RoundTrip<SpreeState>(Body());
            Assert.Equal((SpreePhase.Burst, 1), (spree.Phase, spree.Uses));
            // The wait lets the spree end by itself before the ride starts.
            game.Wait(8f);

            game.Hold(Button.Equipment, 0.3f);
            game.Hold(Button.Jump, 0.1f);
            game.Press(Button.Primary);
            game.Wait(0.3f);
            var ride = RoundTrip<JoyrideState>(Body());
            Assert.True(ride.Charging);
            Assert.Equal(((JoyrideState)Body()).LaunchCharge, ride.LaunchCharge);
            game.Release(Button.Primary);
            game.Wait(0.04f);
            var launch = RoundTrip<BikeLaunchState>(Body());
            Assert.True(launch.Airborne && !launch.Ballistic);

            var writer = new NetworkWriter();
            // Serializing the initial state must report that it wrote something.
            Assert.True(Object.FindObjectsOfType<BikeFlight>().Single().OnSerialize(writer, true));
            var copy = new GameObject("PeerBike").AddComponent<BikeFlight>();
            copy.OnDeserialize(new NetworkReader(writer.ToArray()), true);
            // The copy on a new GameObject receives the skin index 7 passed to Host.Run.
            Assert.Equal(7, copy.SkinIndex);
        }
    }
}
