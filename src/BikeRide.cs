/*
 * Declares fixed float tuning values and a three-value phase enum: Ready, Rush, Burst.
 */
namespace BravaRio {
public static class BikeBalance {
   public const float ContactInterval = 0.5f;
   public const float ContactDamage = 1f;
   public const float ContactRadius = 1.6f;
   public const float DamageMultiplier = 0.7f;
   public const float ExplosionRadius = 10f;
}
public enum SpreePhase { Ready, Rush, Burst }
}
