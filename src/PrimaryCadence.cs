/*
 * Gates primary shots: TryShot passes once now reaches NextReady, then schedules the next shot
 * after ShotInterval divided by attack speed, floored at 0.1.
 */
using System;

namespace BravaRio
{
    public sealed class PrimaryCadence
    {
        public float NextReady { get; private set; }

        public bool TryShot(float now, float attackSpeed)
        {
            if (now + 0.00001f < NextReady) return false;
            NextReady = now + KiraBurst.ShotInterval / Math.Max(0.1f, attackSpeed);
            return true;
        }
    }
}
