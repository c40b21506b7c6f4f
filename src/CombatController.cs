/*
 * Holds per-body combat state as public fields that other components read and write; it has no
 * behaviour of its own.
 */
using UnityEngine;

namespace BravaRio {
    public sealed class CombatController : MonoBehaviour {
        public bool leftHand;
        public int primaryHandShots;
        public float charge;
        public int shotsFired;
        public Vector3 lastShotOrigin;
        public Vector3 lastShotDirection;
        public string lastMuzzle;
        public string lastOriginCorrection;
        public int leftMuzzleShots, rightMuzzleShots;
        public readonly PrimaryCadence primaryCadence = new PrimaryCadence();
        /// <summary>
        /// Starts at 1.
        /// </summary>
        public float minimumForwardDot = 1f;
    }
}
