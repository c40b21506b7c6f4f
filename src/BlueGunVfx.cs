/*
 * Draws gun tracers, muzzle flashes and spree ribbons. Callers add shots with QueueShot, and
 * LateUpdate does all the drawing. It finds the model and muzzle bones lazily, then drains the
 * queue into a fixed pool of beams in round-robin order. Every frame it redraws each live beam
 * until its time runs out. Electric shots add a jittering 13-point arc. The ribbons follow
 * SpreeState.IsFiring on the "Body" machine. All colours pass through JudgePalette.Tint for the
 * body.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BravaRio {
    [DefaultExecutionOrder(12000)]
    public sealed class BlueGunVfx : MonoBehaviour {
        /// <summary>
        /// left selects the muzzle, flash adds muzzle particles, and electric adds the arc and a
        /// shorter life.
        /// </summary>
        struct Shot { public bool left, flash, electric; public Vector3 end; }

        /// <summary>
        /// One reusable tracer. until and duration set its fade, and a null muzzle means it has
        /// never been used.
        /// </summary>
        sealed class Beam {
            public LineRenderer glow, core, arc;
            public bool electric;
            public Transform muzzle;
            public Vector3 end;
            public float until, duration;
        }

        /// <summary>
        /// Filled by QueueShot and emptied in the next LateUpdate that has a model and sparks.
        /// </summary>
        readonly Queue<Shot> pending = new Queue<Shot>();
        readonly List<Beam> pool = new List<Beam>();
        readonly Transform[] muzzles = new Transform[2];
        readonly ParticleSystem[] flashes = new ParticleSystem[2];
        readonly TrailRenderer[] spreeRibbons = new TrailRenderer[2];
        /// <summary>
        /// Only ever incremented. Taking it modulo the pool size picks the next beam, so the oldest
        /// is overwritten first.
        /// </summary>
        int cursor;
        OriginalModel model;
        ParticleSystem sparks;
        CharacterBody body;
        EntityStateMachine bodyMachine;
        bool ribbonActive;

        OriginalModel ResolveModel() {
            var own = GetComponent<CharacterBody>();
            // Without a usable model locator it falls back to this object's own children.
            if (!own || !own.modelLocator || !own.modelLocator.modelTransform) return GetComponentInChildren<OriginalModel>();
            return own.modelLocator.modelTransform.GetComponentInChildren<OriginalModel>();
        }

        void BindMuzzles() {
            for (int i = 0; i < 2; i++) {
                // Bound muzzles are skipped. Missing ones are searched for again each frame until
                // both bones are found.
                if (muzzles[i]) continue;
                string name = i == 0 ? "bone_0931" : "bone_0932";
                // Index 0 uses bone_0931 and serves shots with left false. Index 1 uses bone_0932
                // and serves shots with left true.
                muzzles[i] = System.Array.Find(model.bones, b => b.name == name);
                if (!muzzles[i]) continue;
                flashes[i] = ObbevanVfx.Make(muzzles[i], "BlueGunOriginalFlash", 8);
                var module = flashes[i].main;
                // Local simulation keeps flash particles attached to the moving muzzle.
                module.simulationSpace = ParticleSystemSimulationSpace.Local;
                module.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                flashes[i].GetComponent<ParticleSystemRenderer>().sharedMaterial = ObbevanVfx.FlashMaterial;

                var objectRoot = new GameObject("SpreeGunRibbon");
                objectRoot.layer = 0;
                objectRoot.transform.SetParent(muzzles[i], false);
                var ribbon = objectRoot.AddComponent<TrailRenderer>();
                spreeRibbons[i] = ribbon;
                ribbon.sharedMaterial = ObbevanVfx.TrailMaterial;
                ribbon.time = 0.18f; ribbon.minVertexDistance = 0.015f;
                ribbon.startWidth = 0.09f; ribbon.endWidth = 0f;
                // Set here and again each LateUpdate, so tint changes show up on the ribbons.
                ribbon.startColor = JudgePalette.Tint(body, new Color(0.3f,0.85f,1f,0.7f));
                ribbon.endColor = JudgePalette.Tint(body, new Color(0.02f,0.3f,1f,0f));
                ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ribbon.emitting = false;
                ribbon.enabled = false;
            }
        }

        /// <summary>
        /// Counts every shot the queue accepted. Drawing shots does not lower it.
        /// </summary>
        public int QueuedShots { get; private set; }

        public void QueueShot(bool left, Vector3 end, bool flash, bool electric = false) {
            // At 64 pending shots, new shots are dropped and not counted.
            if (pending.Count >= 64) return;
            pending.Enqueue(new Shot { left = left, end = end, flash = flash, electric = electric });
            QueuedShots++;
        }

        public static LineRenderer Line(Transform parent, string name, float width) {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.layer = 0;
            var line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = ObbevanVfx.TrailMaterial;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = width;
            // The line narrows to 45% of its width at the end point.
            line.endWidth = width * 0.45f;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.enabled = false;
            return line;
        }

        void Start() {
            body = GetComponent<CharacterBody>();
            ObbevanVfx.Warmup();
            model = ResolveModel();
            sparks = ObbevanVfx.Make(transform, "BlueMuzzleFlames", 256);
            // 32 beams, each with three lines. With more than 32 tracers alive at once, the oldest
            // is reused early.
            for (int i = 0; i < 32; i++) pool.Add(new Beam { glow = Line(transform, "BlueTracer", 0.12f), core = Line(transform, "TracerWhiteCore", 0.035f), arc = Line(transform, "SpreeTracerLightning", 0.16f) });
        }

        void LateUpdate() {
            if (!model) model = ResolveModel();
            // Returning early leaves queued shots waiting until the model and sparks exist.
            if (!model || !sparks) return;
            BindMuzzles();
            if (!bodyMachine) foreach (var machine in GetComponents<EntityStateMachine>()) if (machine.customName == "Body") bodyMachine = machine;
            var spree = bodyMachine ? bodyMachine.state as SpreeState : null;
            bool spreeFiring = spree != null && spree.IsFiring;
            foreach (var ribbon in spreeRibbons) if (ribbon) {
                ribbon.startColor = JudgePalette.Tint(body, new Color(0.3f,0.85f,1f,0.7f));
                ribbon.endColor = JudgePalette.Tint(body, new Color(0.02f,0.3f,1f,0f));
                // Clearing on a switch between firing and idle stops a ribbon from joining
                // separate bursts.
                if (spreeFiring != ribbonActive) ribbon.Clear();
                ribbon.enabled = ribbon.emitting = spreeFiring;
            }
            ribbonActive = spreeFiring;
            while (pending.Count > 0) {
                var shot = pending.Dequeue();
                int side = shot.left ? 1 : 0;
                var muzzle = muzzles[side];
                // A shot for a muzzle that is not yet bound is thrown away.
                if (!muzzle) continue;
                var beam = pool[cursor++ % pool.Count];
                // Electric tracers last 0.085 s and others 0.12 s.
                beam.muzzle = muzzle; beam.end = shot.end; beam.duration = shot.electric ? 0.085f : 0.12f; beam.until = Time.time + beam.duration;
                beam.electric = shot.electric;
                beam.glow.startWidth = shot.electric ? 0.22f : 0.12f;
                beam.glow.endWidth = shot.electric ? 0.1f : 0.054f;
                beam.arc.positionCount = 13;
                if (shot.flash) {
                    var direction = (shot.end - muzzle.position).normalized;
                    // Emitted at local zero, because the flash simulates in the muzzle's own
                    // space.
                    ObbevanVfx.Emit(flashes[side], Vector3.zero, Vector3.zero, JudgePalette.Tint(body, new Color(0.35f,0.8f,1f,0.9f)), 0.65f, 0.075f);
                    // Five sparks leave along the shot direction, with 0.3 of random spread and a
                    // speed of 3 to 8.
                    for (int i = 0; i < 5; i++) ObbevanVfx.Emit(sparks, muzzle.position, (direction + Random.insideUnitSphere * 0.3f) * Random.Range(3f, 8f), JudgePalette.Tint(body, new Color(0.08f,0.5f,1f)), Random.Range(0.035f, 0.09f), 0.08f);
                }
            }
            foreach (var beam in pool) {
                // A beam is live only after it has been given a muzzle and before its until time.
                bool active = beam.muzzle && Time.time < beam.until;
                beam.glow.enabled = beam.core.enabled = active;
                beam.arc.enabled = active && beam.electric;
                if (!active) continue;
                // Alpha falls linearly to 0. For example, with duration 0.12 and 0.06 s left, fade
                // is 0.5.
                float fade = Mathf.Clamp01((beam.until - Time.time) / beam.duration);
                beam.glow.startColor = beam.glow.endColor = JudgePalette.Tint(body, new Color(0.02f, 0.35f, 1f, fade));
                beam.core.startColor = beam.core.endColor = JudgePalette.Tint(body, new Color(0.55f,0.95f,1f,fade));
                beam.glow.SetPosition(0, beam.muzzle.position);
                beam.core.SetPosition(0, beam.muzzle.position);
                beam.glow.SetPosition(1, beam.end);
                beam.core.SetPosition(1, beam.end);
                if (beam.electric) {
                    var start = beam.muzzle.position;
                    var direction = (beam.end - start).normalized;
                    var side = Vector3.Cross(direction, Vector3.up).normalized;
                    var up = Vector3.Cross(direction, side);
                    // The phase changes 30 times a second, so the arc's jitter steps instead of
                    // flowing.
                    int phase = Mathf.FloorToInt(Time.time * 30f);
                    beam.arc.startColor = JudgePalette.Tint(body, new Color(0.45f, 0.9f, 1f, fade));
                    beam.arc.endColor = JudgePalette.Tint(body, new Color(0.08f, 0.45f, 1f, fade * .4f));
                    for (int i = 0; i < 13; i++) {
                        float t = i / 12f;
                        // A sine envelope is 0 at both ends, so the arc stays pinned to the muzzle
                        // and the hit point, bulging up to 0.24 at the middle.
                        float envelope = Mathf.Sin(t * Mathf.PI);
                        Vector3 point = Vector3.Lerp(start, beam.end, t) + (side * Mathf.Sin(i*17+phase*3) + up * Mathf.Cos(i*23+phase)) * envelope * 0.24f;
                        beam.arc.SetPosition(i, point);
                    }
                }
            }
        }
    }
}
