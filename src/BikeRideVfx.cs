/*
 * Drives the bike's look while riding: four trail renderers act as air wakes, and the tire
 * material glows with a colour set by speed. Start builds the wakes hidden. Bind clones the tire
 * material once the model exists and swaps the clone in. Each LateUpdate measures horizontal speed
 * from the transform's movement, smooths it into speed, and uses it to colour the tires and wakes.
 * VisualSpeed shares that value with other code. OnDisable hides everything, and OnDestroy puts
 * the original tire material back.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace BravaRio {
    /// <summary>
    /// Runs after components with a lower order, BlueGunVfx's 12000 among them.
    /// </summary>
    [DefaultExecutionOrder(12020)]
    public sealed class BikeRideVfx : MonoBehaviour {
        CharacterBody body;
        EntityStateMachine machine;
        readonly TrailRenderer[] wakes = new TrailRenderer[4];
        Material tireMaterial, originalMaterial;
        SkinnedMeshRenderer tires;
        Vector3 lastPosition;
        bool wasRiding;
        float speed;

        public float VisualSpeed => speed;
        /// <summary>
        /// Blue at 8 m/s or below, red at 23 or above, with a smoothstep in between. For example,
        /// 15.5 m/s gives InverseLerp 0.5 and SmoothStep 0.5, which is the midpoint colour.
        /// </summary>
        public static Color SpeedColor(float metersPerSecond) => Color.Lerp(new Color(0.025f, 0.45f, 1f), new Color(1f, 0.035f, 0.015f), Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 23f, metersPerSecond)));

        void Start() {
            body = GetComponent<CharacterBody>();
            // First throws if no machine is named "Body".
            machine = GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
            ObbevanVfx.Warmup();
            for (int i = 0; i < wakes.Length; i++) {
                var wake = new GameObject("BikeAirWake"+i).AddComponent<TrailRenderer>();
                wakes[i] = wake;
                wake.transform.SetParent(transform, false);
                wake.sharedMaterial = ObbevanVfx.TrailMaterial;
                wake.time = 0.22f;
                wake.minVertexDistance = 0.08f;
                // The width is zero at the head, peaks at 15% of the length and tapers to zero at
                // the tail.
                wake.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(.15f, 1f), new Keyframe(1f, 0f));
                // Wakes 0 and 1 are the wide pair and wakes 2 and 3 the thin pair.
                wake.widthMultiplier = i < 2 ? 0.09f : 0.035f;
                wake.numCornerVertices = 2;
                wake.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                wake.emitting = false;
                wake.enabled = false;
            }
            lastPosition = transform.position;
        }

        void Bind() {
            // Already bound while the tires still use the clone. If the model or its material
            // changes, Bind clones again.
            if (tires && tires.sharedMaterial == tireMaterial) return;
            if (!body.modelLocator || !body.modelLocator.modelTransform) return;
            var model = body.modelLocator.modelTransform.GetComponentInChildren<OriginalModel>();
            if (!model) return;
            tires = model.bike.FirstOrDefault(r => r.name == "ObbevanPart3");
            if (!tires) return;
            // Destroys the old clone before making a new one, so rebinding does not pile up
            // materials.
            if (tireMaterial) Object.Destroy(tireMaterial);
            originalMaterial = tires.sharedMaterial;
            tireMaterial = new Material(originalMaterial) { name = "ObbevanSpeedTires" };
            // A white emission texture lets _EmColor alone set the glow colour.
            tireMaterial.SetTexture("_EmTex", Texture2D.whiteTexture);
            tires.sharedMaterial = tireMaterial;
        }

        void LateUpdate() {
            Bind();
            var ride = machine ? machine.state as JoyrideState : null;
            bool riding = ride != null && !ride.Charging && body && body.healthComponent && body.healthComponent.alive;
            Vector3 delta = transform.position - lastPosition;
            lastPosition = transform.position;
            // Horizontal distance divided by frame time. For example, 0.25 m in 0.02 s is 12.5
            // m/s. It is 0 on the first riding frame and on any jump of 5 m or more, so teleports
            // don't read as speed spikes.
            float measured = wasRiding && delta.magnitude < 5f ? Vector3.ProjectOnPlane(delta, Vector3.up).magnitude / Mathf.Max(Time.deltaTime, .001f) : 0f;
            // Frame-rate-independent easing at rate 12 per second, capped at 30 m/s. While
            // charging, speed is held rather than eased.
            if (ride == null || !ride.Charging) speed = Mathf.Lerp(speed, riding ? Mathf.Min(measured, 30f) : 0f, 1f - Mathf.Exp(-Time.deltaTime * 12f));
            Color speedColor = SpeedColor(speed);
            if (tireMaterial) {
                // The tires glow whenever the state is JoyrideState, including while charging. In
                // any other state the emission is black and at zero power.
                tireMaterial.SetColor("_EmColor", ride != null ? speedColor : Color.black);
                tireMaterial.SetFloat("_EmPower", ride != null ? 1.8f : 0f);
            }
            Vector3 forward = body && body.characterDirection ? body.characterDirection.forward : transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            bool flying = riding && speed > 2f;
            for (int i = 0; i < wakes.Length; i++) {
                var wake = wakes[i];
                if (!wake) continue;
                // Clearing on a ride change or a jump of 5 m or more stops a trail from stretching
                // across the gap.
                if (riding != wasRiding || delta.magnitude >= 5f) wake.Clear();
                // All wakes sit 0.65 behind the feet. Wakes 0 and 1 are 0.5 up and 0.34 to each
                // side; wakes 2 and 3 are 1.15 up and 0.6 to each side. Even indices go on the
                // negative side.
                wake.transform.position = body.footPosition + Vector3.up * (i < 2 ? .5f : 1.15f) + side * ((i % 2 == 0 ? -1 : 1) * (i < 2 ? .34f : .6f)) - forward * .65f;
                wake.emitting = flying;
                wake.enabled = riding;
                Color c = Color.Lerp(speedColor, Color.white, .75f);
                // Alpha runs from 0.06 to 0.24 and trail time from 0.12 to 0.28, both reaching
                // full at 23 m/s.
                c.a = Mathf.Lerp(.06f, .24f, Mathf.Clamp01(speed / 23f));
                wake.startColor = c;
                c.a = 0f;
                wake.endColor = c;
                wake.time = Mathf.Lerp(0.12f, 0.28f, Mathf.Clamp01(speed / 23f));
            }
            wasRiding = riding;
        }

        void OnDisable() {
            // Resetting wasRiding makes the next enabled frame measure 0 and clear the wakes.
            wasRiding = false; speed = 0f;
            foreach (var wake in wakes) if (wake) { wake.emitting = false; wake.Clear(); wake.enabled = false; }
            if (tireMaterial) tireMaterial.SetFloat("_EmPower", 0f);
        }

        void OnDestroy() {
            // Restores the original material before destroying the clone, so the tires never point
            // at a destroyed material.
            if (tires && originalMaterial) tires.sharedMaterial = originalMaterial;
            if (tireMaterial) Object.Destroy(tireMaterial);
        }
    }
}
