/*
 * Draws the blue lightning and energy visuals for a character body, and builds a shared explosion
 * effect that other code can spawn. Warmup creates the static materials once, and they must exist
 * before Make is called. Make builds particle systems that only emit when Emit is called. Each
 * LateUpdate reads the "Body" and "Weapon" state machines and drives three groups of effects: the
 * sky bolts on spree activation, the arcs between pairs of model bones, and the arcs around one
 * bike bone. Line shapes come from ArcNoise seeded by time buckets, so a shape holds still within
 * a bucket and jumps to a new one at each boundary.
 */
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace BravaRio
{
    /// <summary>
    /// Unity runs this component's callbacks after scripts that have a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(12010)]
    public sealed class ObbevanVfx : MonoBehaviour
    {
        /// <summary>
        /// Unused by the code shown here; the colours below are written inline instead.
        /// </summary>
        static readonly Color Blue = new Color(0.025f, 0.35f, 1f, 1f);
        static readonly Color Cyan = new Color(0.12f, 0.8f, 1f, 1f);
        /// <summary>
        /// The strings are read two at a time, and each pair names the bones at the two ends of one
        /// body arc, with "bone_" put in front of each. 32 entries give 16 arcs. Index 10 and up is
        /// drawn only during spree, and index 12 and up is thicker and swings wider.
        /// </summary>
        static readonly string[] ArcPairs = { "0002","0005","0005","0011","000D","000E","000E","001C",
                                      "0036","0037","0037","003A","0055","0059","0059","005A",
                                      "005F","0063","0063","0064",
                                      "0002","0005","0005","0011",
                                      "0002","0011","005A","0005",
                                      "0064","0005","001C","003A" };
        /// <summary>
        /// Shared by every instance and built once by Warmup. Make assigns material, so Warmup must
        /// run before Make.
        /// </summary>
        static Material material, flashMaterial, cloudMaterial;
        public static GameObject Explosion, HitEffect, SpreeHitEffect;
        public static GameObject JudgeHitEffect, JudgeSpreeHitEffect;
        CharacterBody body;
        EntityStateMachine machine, weapon;
        ParticleSystem charge, aura, activationFlash, activationCloud;
        bool wasSpree;
        /// <summary>
        /// The bike arrays hold 8 entries each. The body arrays hold one entry per ArcPairs pair.
        /// </summary>
        LineRenderer[] arcs, bikeGlow, bodyArcs, bodyGlow, bodyBranches;
        OriginalModel model;
        Transform[] arcFrom, arcTo;
        LineRenderer[] skyBolts, skyGlow;
        Vector3 activationOrigin;
        Transform bikeRoot;
        ParticleSystem bikeEnergy;
        float bikeEnergyClock;
        bool bikeWasCharging;
        /// <summary>
        /// Searches from the model locator's model transform when the body has one, and otherwise
        /// from this object's own children. It may return null.
        /// </summary>
        OriginalModel ResolveModel()
        {
            var root = GetComponent<CharacterBody>();
            return root && root.modelLocator && root.modelLocator.modelTransform
                ? root.modelLocator.modelTransform.GetComponentInChildren<OriginalModel>() : GetComponentInChildren<OriginalModel>();
        }
        /// <summary>
        /// Starts far past the 0.48 s visibility window, so the sky bolts stay hidden until the
        /// first spree activation resets this to zero.
        /// </summary>
        float activationAge = 10f;
        public static Material TrailMaterial { get { return material; } }
        public static Material FlashMaterial { get { return flashMaterial; } }
        /// <summary>
        /// Counts spree activations for this instance. It only goes up.
        /// </summary>
        public int ActivationBursts { get; private set; }
        /// <summary>
        /// Does its work once, because the material check returns early on later calls.
        /// SrcAlpha/One blending makes the result additive, and with depth writes and culling off,
        /// both faces draw without hiding each other.
        /// </summary>
        public static void Warmup()
        {
            if (material) { return; }
            var tracer = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matTracer.mat").WaitForCompletion();
            material = new Material(tracer) { name = "ObbevanVfxGlow" };
            if (material.HasProperty("_SrcBlend")) { material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); }
            if (material.HasProperty("_DstBlend")) { material.SetFloat("_DstBlend", (float)BlendMode.One); }
            if (material.HasProperty("_ZWrite")) { material.SetFloat("_ZWrite", 0f); }
            if (material.HasProperty("_Cull")) { material.SetFloat("_Cull", (float)CullMode.Off); }
            material.EnableKeyword("VERTEXCOLOR"); material.EnableKeyword("DISABLEREMAP"); material.DisableKeyword("USE_CLOUDS"); material.DisableKeyword("FADECLOSE");
            if (material.HasProperty("_TintColor")) { material.SetColor("_TintColor", Color.white); }
            // Procedural 32x32 soft dot. At the centre d is 0, so alpha is 1. At half radius d is
            // 0.5, so alpha is (1-0.5)^2 = 0.25. At the rim and outside it alpha is 0.
            var noise = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (var y = 0; y < 32; ++y) { for (var x = 0; x < 32; ++x) {
                // Circular white mask with a soft falloff.
                var d = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f);
                var alpha = Mathf.Pow(Mathf.Clamp01(1f - d), 2f);
                noise.SetPixel(x, y, new Color(1, 1, 1, alpha));
            } }
            noise.Apply(false, true); material.mainTexture = noise;
            // Copying the glow material also copies its soft-dot texture. That dot stays as the
            // flash texture whenever the PNG is missing or fails to decode.
            flashMaterial = new Material(material) { name = "ObbevanOriginalFlashMask" };
            var flashPath = Path.Combine(Plugin.Assets, "vfx-flash-2F4F0.png");
            if (File.Exists(flashPath)) {
                var mask = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                if (ImageConversion.LoadImage(mask, File.ReadAllBytes(flashPath))) {
                    var pixels = mask.GetPixels();
                    for (var i = 0; i < pixels.Length; ++i) {
                        // The mask's red channel becomes the alpha of a white texel.
                        pixels[i] = new Color(1f, 1f, 1f, pixels[i].r);
                    }
                    mask.SetPixels(pixels); mask.wrapMode = TextureWrapMode.Clamp; mask.filterMode = FilterMode.Bilinear; mask.Apply(false, true);
                    flashMaterial.mainTexture = mask;
                } else { Object.Destroy(mask); Debug.LogWarning("Obbevan: original flash mask decode failed; using fallback."); }
            } else { Debug.LogWarning("Obbevan: original flash mask missing; using fallback."); }
            var bandit = Addressables.LoadAssetAsync<Material>("RoR2/Base/Bandit2/matBandit2Explosion.mat").WaitForCompletion();
            cloudMaterial = new Material(bandit) { name = "ObbevanBlueEnergyCloud" };
            cloudMaterial.EnableKeyword("VERTEXCOLOR"); cloudMaterial.DisableKeyword("DISABLEREMAP"); cloudMaterial.EnableKeyword("SOFTPARTICLES_ON"); cloudMaterial.DisableKeyword("FADECLOSE");
            cloudMaterial.SetFloat("_DisableRemapOn", 0f); cloudMaterial.SetFloat("_InvFade", .8f);
            // A linear alpha ramp from 0 at x=0 to 1 at x=255, used as the cloud's remap texture.
            var ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false, true) { name = "ObbevanEnergyAlphaRamp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (var x = 0; x < 256; ++x) { ramp.SetPixel(x, 0, new Color(1, 1, 1, x / 255f)); }
            ramp.Apply(false, true); cloudMaterial.SetTexture("_RemapTex", ramp);
            if (cloudMaterial.HasProperty("_TintColor")) { cloudMaterial.SetColor("_TintColor", Color.white); }
            if (cloudMaterial.HasProperty("_SrcBlend")) { cloudMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); }
            if (cloudMaterial.HasProperty("_DstBlend")) { cloudMaterial.SetFloat("_DstBlend", (float)BlendMode.One); }
        }
        /// <summary>
        /// Builds a looping, world-space system with emission and shape turned off, so particles
        /// only appear through Emit. Alpha fades from 1 to 0 over each particle's life. Callers
        /// swap the material or change main settings after this returns.
        /// </summary>
        public static ParticleSystem Make(Transform parent, string name, int capacity)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false); go.layer = 0; var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main; main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = capacity; main.startSpeed = 0f; main.startLifetime = .5f; main.startSize = .1f;
            var emission = ps.emission; emission.enabled = false; var shape = ps.shape; shape.enabled = false;
            var fade = ps.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            ps.Play(); return ps;
        }
        /// <summary>
        /// Emits one particle and overrides its position, velocity, colour, size and lifetime for
        /// that particle only.
        /// </summary>
        public static void Emit(ParticleSystem ps, Vector3 position, Vector3 velocity, Color tint, float size, float life)
        {
            var emit = new ParticleSystem.EmitParams { position = position, velocity = velocity, startColor = tint, startSize = size, startLifetime = life };
            ps.Emit(emit, 1);
        }
        public static void ConfigureHitEffect(GameObject root, bool judge = false)
        {
            // Impact effect lasts 1 second and is tinted cyan by remapping its ramp.
            var helper = root.GetComponent<EffectManagerHelper>(); if (helper) { Object.DestroyImmediate(helper); }
            // Any EffectManagerHelper was removed just above, so this timer is what destroys the
            // object.
            root.AddComponent<DestroyOnTimer>().duration = 1f;
            var ramp = new Texture2D(128, 1, TextureFormat.RGBA32, false, true) { name = "ObbevanHitBlueRamp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // 128-texel ramp. Below t=0.65 it blends from transparent to cyan at 0.8 alpha; above
            // that it blends to near-white. For example, texel 64 (t≈0.504) sits about 78% of the
            // way to cyan.
            for (var i = 0; i < 128; ++i) { var t = i / 127f; var c = t < .65f ? Color.Lerp(new Color(0f, 0f, 0f, 0f), new Color(.08f, .75f, 1f, .8f), t / .65f)
                    : Color.Lerp(new Color(.08f, .75f, 1f, .8f), new Color(.8f, .98f, 1f, 1f), (t - .65f) / .35f); ramp.SetPixel(i, 0, JudgePalette.Tint(judge, c)); }
            ramp.Apply(false, true);
            foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true)) {
                var main = p.main; var alpha = p.colorOverLifetime; if (alpha.enabled) { var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(Color.white,0), new GradientColorKey(Color.white,1) }, new[] { new GradientAlphaKey(1,0), new GradientAlphaKey(0,1) }); alpha.color = g; }
                // Color by speed is disabled so the blue ramp alone tints the sparks.
                var speed = p.colorBySpeed; speed.enabled = false;
                var renderer = p.GetComponent<ParticleSystemRenderer>();
                // Each renderer gets its own copy of the material, so changing keywords and
                // textures leaves the shared source material untouched.
                if (renderer && renderer.sharedMaterial) { var ownedMaterial = new Material(renderer.sharedMaterial) { name = "ObbevanBlueHit_" + renderer.sharedMaterial.name }; renderer.sharedMaterial = ownedMaterial;
                    ownedMaterial.DisableKeyword("EMISSIONFROMALBEDO"); if (ownedMaterial.HasProperty("_TintColor")) { ownedMaterial.SetColor("_TintColor", Color.white); }
                    // With a remap texture, the ramp supplies the colour and the start colour
                    // stays white. Without one, the start colour carries the tint.
                    if (ownedMaterial.HasProperty("_RemapTex")) { ownedMaterial.SetTexture("_RemapTex", ramp); main.startColor = Color.white; }
                    else { main.startColor = JudgePalette.Tint(judge, new Color(.35f, .85f, 1f, 1f)); } }
            }
        }
        /// <summary>
        /// Builds an inactive template that lives 1.4 s once spawned. Burst looks up its three
        /// child systems by the names "AnimaBurst", "BlueExpansion" and "OriginalFlash", so those
        /// names must stay in step with Burst.
        /// </summary>
        public static GameObject BuildExplosion()
        {
            Warmup();
            var go = new GameObject("ObbevanBikeAnimaExplosion"); go.SetActive(false); go.layer = 0;
            var effect = go.AddComponent<EffectComponent>(); effect.effectIndex = EffectIndex.Invalid; effect.applyScale = false;
            go.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            go.AddComponent<DestroyOnTimer>().duration = 1.4f;
            var burst = Make(go.transform, "AnimaBurst", 96);
            var renderer = burst.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each spark as a streak along its velocity.
            renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 2f; renderer.velocityScale = .035f;
            var blueCloud = Make(go.transform, "BlueExpansion", 32);
            blueCloud.GetComponent<ParticleSystemRenderer>().sharedMaterial = cloudMaterial;
            var cloudMain = blueCloud.main; cloudMain.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            var cloudSize = blueCloud.sizeOverLifetime; cloudSize.enabled = true;
            // Each cloud particle grows to 0.35 of its size at birth, full size at 45% of its
            // life, and 1.4 times its size at the end.
            cloudSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f,.35f), new Keyframe(.45f,1f), new Keyframe(1f,1.4f)));
            var flash = Make(go.transform, "OriginalFlash", 2);
            flash.GetComponent<ParticleSystemRenderer>().sharedMaterial = flashMaterial;
            var flashMain = flash.main; flashMain.loop = false;
            var flashSize = flash.sizeOverLifetime; flashSize.enabled = true;
            flashSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .30f), new Keyframe(.15f, 1f), new Keyframe(1f, 1.25f)));
            go.AddComponent<ObbevanExplosionVfx>();
            return go;
        }
        /// <summary>
        /// Needs a root built by BuildExplosion, because each Find result is used without a null
        /// check. Scale is held at 0.01 or above, so sizes and speeds never reach zero or turn
        /// negative.
        /// </summary>
        public static void Burst(Transform root, float scale = 1f, bool judge = false)
        {
            scale = Mathf.Max(.01f, scale);
            var burst = root.Find("AnimaBurst").GetComponent<ParticleSystem>();
            burst.Play(); var position = root.position;
            var flash = root.Find("OriginalFlash").GetComponent<ParticleSystem>();
            flash.Play();
            Emit(flash, position, Vector3.zero, JudgePalette.Tint(judge, new Color(.4f,.85f,1f,.65f)), 5f * scale, .18f);
            // 36 sparks fly out in random directions at 5 to 12 units per second times scale, each
            // lasting 0.15 to 0.4 s.
            for (var i = 0; i < 36; ++i) { Emit(burst, position, Random.onUnitSphere * Random.Range(5f, 12f) * scale, JudgePalette.Tint(judge, new Color(.16f,.65f,1f,.65f)), Random.Range(.035f,.08f) * scale, Random.Range(.15f,.4f)); }
            // Ten thick piercing rays in random directions.
            for (var i = 0; i < 10; ++i)
            {
                var direction = Random.onUnitSphere;
                // Loop indices 0, 3, 6 and 9 give four wide rays at 0.7; the other six use 0.4.
                // Each call adds new line objects under root.
                var ray = BlueGunVfx.Line(root, "ExplosionRay", (i % 3 == 0 ? .7f : .4f) * scale);
                ray.widthCurve = new AnimationCurve(new Keyframe(0f,.12f), new Keyframe(.18f,1f), new Keyframe(1f,0f));
                ray.enabled = true; ray.startColor = JudgePalette.Tint(judge, new Color(.35f,.8f,1f,.65f)); ray.endColor = JudgePalette.Tint(judge, new Color(.02f,.3f,1f,0f));
                ray.SetPosition(0, position); ray.SetPosition(1, position + direction * Random.Range(3f,5.5f) * scale);
                ray.gameObject.AddComponent<BlueRayFade>();
            }
            // Larger expanding cloud in cyan/blue.
            var blueCloud = root.Find("BlueExpansion").GetComponent<ParticleSystem>(); blueCloud.Play();
            // Nine puffs start 0.35 out from the centre and move outward at 2.4 times scale.
            for (var i = 0; i < 9; ++i) { var direction = Random.onUnitSphere; Emit(blueCloud, position + direction * .35f * scale, direction * 2.4f * scale,
                    JudgePalette.Tint(judge, new Color(.08f,.8f,1f,.30f)), Random.Range(3f,4.5f) * scale, .65f); }
        }
        void Start()
        {
            // Headless batch runs turn the component off before any visuals are built.
            if (Application.isBatchMode) { enabled = false; return; }
            Warmup(); body = GetComponent<CharacterBody>();
            // First throws if either state machine named "Body" or "Weapon" is missing, so both
            // are required.
            machine = GetComponents<EntityStateMachine>().First(m => m.customName == "Body"); weapon = GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            bodyBranches = new LineRenderer[ArcPairs.Length / 2];
            bodyArcs = new LineRenderer[ArcPairs.Length / 2];
            bodyGlow = new LineRenderer[ArcPairs.Length / 2];
            for (var i = 0; i < bodyArcs.Length; ++i)
            {
                // Arcs at index 12 and up get thicker core and glow lines, matching the wider
                // swing they get in UpdateSpreeArcs.
                bodyArcs[i] = BlueGunVfx.Line(transform, "SpreeBodyLightning", i >= 12 ? .055f : .035f);
                bodyArcs[i].positionCount = 9;
                bodyGlow[i] = BlueGunVfx.Line(transform, "SpreeLightningGlow", i >= 12 ? .20f : .12f);
                bodyGlow[i].positionCount = 9;
                bodyBranches[i] = BlueGunVfx.Line(transform, "SpreeLightningBranch", .022f);
                bodyBranches[i].positionCount = 5;
                bodyBranches[i].endWidth = 0f;
            }
            arcs = new LineRenderer[8]; bikeGlow = new LineRenderer[8];
            for (var i = 0; i < arcs.Length; ++i) { arcs[i] = BlueGunVfx.Line(transform, "BikeChargeArc", .045f); arcs[i].positionCount = 7; bikeGlow[i] = BlueGunVfx.Line(transform, "BikeChargeGlow", .16f); bikeGlow[i].positionCount = 7; }
            // Adds the companion effect components only if they are missing, so repeated setup
            // creates no duplicates.
            if (!GetComponent<BikeRideVfx>()) { gameObject.AddComponent<BikeRideVfx>(); }
            if (!GetComponent<SurfaceEnergy>()) { gameObject.AddComponent<SurfaceEnergy>(); }
            charge = Make(transform, "ObbevanCharge", 128); aura = Make(transform, "ObbevanSpree", 96);
            // Exactly three sky lightnings: the first thicker, the others thinner.
            skyBolts = new LineRenderer[3]; skyGlow = new LineRenderer[3];
            // Each sky bolt has 17 points, which matches the i/16 step loop in UpdateActivation.
            for (var i = 0; i < 3; ++i) { skyBolts[i] = BlueGunVfx.Line(transform, "SpreeSkyLightning", i == 0 ? .09f : .045f); skyGlow[i] = BlueGunVfx.Line(transform, "SpreeSkyGlow", i == 0 ? .36f : .2f); skyBolts[i].positionCount = skyGlow[i].positionCount = 17; }
            activationFlash = Make(transform, "SpreeActivationFlash", 2);
            activationFlash.GetComponent<ParticleSystemRenderer>().sharedMaterial = flashMaterial;
            activationCloud = Make(transform, "SpreeActivationCloud", 12);
            activationCloud.GetComponent<ParticleSystemRenderer>().sharedMaterial = cloudMaterial;
            var activationCloudSize = activationCloud.sizeOverLifetime; activationCloudSize.enabled = true;
            activationCloudSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0,.2f), new Keyframe(.3f,1f), new Keyframe(1,1.6f)));
        }
        /// <summary>
        /// Makes ClearVisuals run once per dead or disabled stretch. LateUpdate sets it back to
        /// false while the body is alive.
        /// </summary>
        bool cleared;
        void ClearVisuals()
        {
            if (cleared) { return; }
            cleared = true;
            var renderers = new[] { arcs, bikeGlow, bodyArcs, bodyGlow, bodyBranches, skyBolts, skyGlow };
            // The null checks allow calls before Start has filled these arrays, for example when
            // the component is disabled early.
            foreach (var set in renderers) { if (set != null) { foreach (var r in set) { if (r) { r.enabled = false; } } } }
            var systems = new[] { charge, aura, activationFlash, activationCloud, bikeEnergy };
            foreach (var p in systems) { if (p) { p.Clear(); } }
        }
        void OnDisable() { ClearVisuals(); }
        void LateUpdate()
        {
            // No body, no health component or death hides everything and skips all updates.
            if (!body || !body.healthComponent || !body.healthComponent.alive) { ClearVisuals(); return; }
            cleared = false;
            var ride = machine.state as JoyrideState; var spree = machine.state as SpreeState; var charging = weapon.state as ExecutionVolley;
            // Fires only on the frame the body enters SpreeState, and only when that state reports
            // zero Uses.
            if (spree != null && !wasSpree && spree.Uses == 0)
            {
                activationAge = 0f; activationOrigin = body.footPosition;
                var sigil = GetComponent<SpreeGroundSigil>(); if (!sigil) { sigil = gameObject.AddComponent<SpreeGroundSigil>(); } sigil.Show(body);
                ++ActivationBursts;
                Emit(activationFlash, body.corePosition, Vector3.zero, JudgePalette.Tint(body, new Color(.4f,.85f,1f,.7f)), 3.5f, .16f);
                // Eight puffs are spaced 45 degrees apart around the feet, each tilted slightly
                // upward.
                for (var i = 0; i < 8; ++i) { var a = i * Mathf.PI * .25f; var dir = new Vector3(Mathf.Cos(a), .25f, Mathf.Sin(a));
                    Emit(activationCloud, body.footPosition + Vector3.up * .35f + dir * .65f, dir * 1.2f + Vector3.up * .5f,
                        JudgePalette.Tint(body, new Color(.12f,.65f,1f,.20f)), 2.4f, .9f); }
            }
            // wasSpree must be updated after the activation check above, so the trigger fires on
            // the entry frame only.
            UpdateActivation(); wasSpree = spree != null;
            // The body arcs count as charging only while the weapon is in ExecutionVolley and has
            // not fired yet.
            UpdateBikeArcs(ride); UpdateSpreeArcs(spree, charging != null && !charging.Fired);
            if (!GetComponent<GunChargeEnergy>()) { gameObject.AddComponent<GunChargeEnergy>(); }
        }
        void UpdateActivation()
        {
            activationAge += Time.deltaTime;
            for (var k = 0; k < skyBolts.Length; ++k)
            {
                // Bolts show for 0.48 s after activation. Alpha is 1 until age 0.23, then drops to
                // 0 at 0.48; at age 0.3 it is 0.72. From 0.12 to 0.19 s it is cut to 30%, which
                // gives a flicker.
                var visible = activationAge < .48f;
                var core = skyBolts[k]; var glow = skyGlow[k]; core.enabled = glow.enabled = visible;
                if (!visible) { continue; }
                var alpha = Mathf.Clamp01((.48f - activationAge) / .25f) * (activationAge > .12f && activationAge < .19f ? .3f : 1f);
                // The shape re-seeds 22 times a second, so the bolt jumps to a new shape about
                // every 45 ms.
                var segment = Mathf.FloorToInt(activationAge * 22f);
                // The three bolts sit 0.35 apart along x (offsets -0.35, 0 and 0.35) and rise 12
                // units. The sine envelope keeps both ends on the centre line.
                var baseP = activationOrigin + new Vector3((k - 1) * .35f, .2f, 0f);
                for (var i = 0; i < 17; ++i) { var t = i / 16f; var side = Mathf.Sin(t * Mathf.PI);
                    var p = baseP + Vector3.up * (12f * t) + new Vector3((ArcNoise(i * 43 + segment * 13 + k * 91)-.5f) * 1.3f, 0, (ArcNoise(i * 31 + segment * 7 + k * 67)-.5f) * 1.3f) * side;
                    core.SetPosition(i, p); glow.SetPosition(i, p); }
                core.startColor = core.endColor = JudgePalette.Tint(body, new Color(.65f, .95f, 1f, alpha));
                glow.startColor = glow.endColor = JudgePalette.Tint(body, new Color(.025f, .35f, 1f, alpha * .5f));
            }
        }
        /// <summary>
        /// Gives the same output for the same seed, and the low 16 bits divided by 65535 keep
        /// results between 0 and 1 inclusive.
        /// </summary>
        static float ArcNoise(int seed)
        {
            // Deterministic integer hash mapped to [0, 1].
            unchecked { var x = (uint)seed; x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16; return (x & 0xffff) / 65535f; }
        }
        void UpdateSpreeArcs(SpreeState spree, bool charging)
        {
            // Bones are looked up once. Until the model is found, arcFrom stays null and the arcs
            // stay hidden.
            if (!model) { model = ResolveModel(); }
            if (arcFrom == null && model)
            {
                arcFrom = new Transform[ArcPairs.Length / 2]; arcTo = new Transform[ArcPairs.Length / 2];
                for (var i = 0; i < ArcPairs.Length / 2; ++i)
                {
                    var from = "bone_" + ArcPairs[i * 2];
                    var to = "bone_" + ArcPairs[i * 2 + 1];
                    arcFrom[i] = System.Array.Find(model.bones, b => b.name == from);
                    arcTo[i] = System.Array.Find(model.bones, b => b.name == to);
                }
            }
            for (var i = 0; i < bodyArcs.Length; ++i)
            {
                var arc = bodyArcs[i]; var glow = bodyGlow[i]; var branch = bodyBranches[i]; branch.enabled = false;
                // && binds tighter than ||, so spree shows all 16 arcs, while charging without
                // spree shows only indices 0 to 9.
                arc.enabled = glow.enabled = spree != null || charging && i < 10;
                if (!arc.enabled) { continue; }
                // An arc with a bone name that was not found stays hidden, and the other arcs are
                // unaffected.
                if (arcFrom == null || !arcFrom[i] || !arcTo[i]) { arc.enabled = glow.enabled = false; continue; }
                var firing = spree != null && spree.IsFiring;
                // Arcs live between bones across the sprinting body;
                // they remake faster only while firing.
                var bucket = Time.time * (firing ? 8f : 5f) + i * .173f;
                // Each arc's phase is offset by 0.173 of a bucket, so the arcs don't re-seed in
                // lockstep.
                var segment = Mathf.FloorToInt(bucket); var local = bucket - segment; var seed = segment * 313 + i * 101;
                // In the first part of a bucket the flicker is at its cap, for example 0.7 when
                // idle. At local 0.5 it is 0.66*0.7 ≈ 0.46, and from local 0.72 on it is 0.
                var flicker = Mathf.Clamp01((.72f - local) * 3f) * (firing ? .95f : charging ? .4f : .7f);
                arc.startColor = JudgePalette.Tint(body, new Color(.65f,.95f,1f,flicker));
                arc.endColor = JudgePalette.Tint(body, new Color(.12f,.6f,1f,flicker * .4f));
                // The glow keeps a floor alpha of 0.045 at the start and 0.015 at the end, so it
                // never vanishes fully while enabled.
                glow.startColor = JudgePalette.Tint(body, new Color(.02f,.4f,1f,Mathf.Max(flicker*.4f,.045f)));
                glow.endColor = JudgePalette.Tint(body, new Color(.02f,.3f,1f,Mathf.Max(flicker*.1f,.015f)));
                var a = arcFrom[i].position; var b = arcTo[i].position;
                var d = (b - a).normalized;
                // If the bone direction lies almost along world forward, that cross product nearly
                // vanishes, so world right is used instead to keep a valid perpendicular axis.
                var axis1 = Vector3.Cross(d, Vector3.forward); if (axis1.sqrMagnitude < .01f) { axis1 = Vector3.Cross(d, Vector3.right); }
                axis1.Normalize(); var axis2 = Vector3.Cross(d, axis1);
                var angle = ArcNoise(seed) * Mathf.PI * 2f;
                var normal = axis1 * Mathf.Cos(angle) + axis2 * Mathf.Sin(angle);
                // Index 12 and up swings 0.36, indices 0, 1, 10 and 11 swing 0.28, and the rest
                // swing 0.14.
                var amplitude = (i >= 12 ? .36f : i < 2 || i >= 10 ? .28f : .14f);
                for (var p = 0; p < 9; ++p)
                {
                    var t = p / 8f; var env = Mathf.Sin(t * Mathf.PI);
                    var tangential = (ArcNoise(seed + p * 17 + 5) - .5f) * (firing ? .18f : .11f) * env;
                    // The normal*amplitude offset moves the whole arc off the bone-to-bone line.
                    // The two jitter terms are scaled by env, which is zero at t=0 and t=1.
                    var pos = Vector3.Lerp(a, b, t) + normal * amplitude + axis1 * tangential + axis2 * (ArcNoise(seed + p*23)-.5f) * .08f * env;
                    arc.SetPosition(p, pos); glow.SetPosition(p, pos);
                }
                // A branch shows only while the flicker alpha is above 0.08.
                branch.enabled = flicker > .08f;
                if (!branch.enabled) { continue; }
                // The branch starts from point 2 to 6 of the nine arc points, depending on the
                // noise. It reads back positions already written this frame.
                var branchIndex = 2 + (int)(ArcNoise(seed + 191) * 4f);
                var from = arc.GetPosition(branchIndex);
                // The base length is 0.65 for the thick arcs and 0.32 for the rest, scaled by a
                // random 0.7 to 1.3.
                var length = (i >= 12 ? .65f : .32f) * (.7f + ArcNoise(seed + 197) * .6f);
                var dir = (normal + d * (ArcNoise(seed + 199)-.5f)).normalized;
                branch.startWidth = (i >= 12 ? .025f : .016f) * (firing ? 1.25f : 1f); branch.endWidth = 0f;
                branch.startColor = JudgePalette.Tint(body, new Color(.5f,.9f,1f,flicker * .8f));
                branch.endColor = JudgePalette.Tint(body, new Color(.04f,.45f,1f,0f));
                for (var p = 0; p < 5; ++p)
                {
                    var t = p / 4f; var pos = from + dir * length * t + axis1 * (ArcNoise(seed + p * 43)-.5f) * .15f * Mathf.Sin(t * Mathf.PI);
                    branch.SetPosition(p, pos);
                }
            }
        }
        // Charge arcs around the bike bone, shown only while launch charge is held.
        void UpdateBikeArcs(JoyrideState ride)
        {
            // Charging depends on JoyrideState's own Charging flag, not on the weapon state used
            // for the body arcs.
            var charging = ride != null && ride.Charging;
            if (!model) { model = ResolveModel(); }
            // Found lazily by exact bone name. Until it is found, no bike energy is made and the
            // bike arcs stay hidden.
            if (!bikeRoot && model) { bikeRoot = System.Array.Find(model.bones, b => b.name == "bone_3F1D"); }
            if (bikeRoot && !bikeEnergy)
            {
                // Charge energy parented to the bike bone, using the blast's cloud material.
                bikeEnergy = Make(bikeRoot, "BikeChargeEnergy", 48);
                // Local simulation keeps these particles moving with the bike bone.
                var main = bikeEnergy.main; main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
                bikeEnergy.GetComponent<ParticleSystemRenderer>().sharedMaterial = cloudMaterial;
            }
            // Clears once on the frame charging stops, and bikeWasCharging remembers the previous
            // frame's state.
            if (!charging && bikeWasCharging && bikeEnergy) { bikeEnergy.Clear(); }
            bikeWasCharging = charging;
            var strength = charging ? ride.LaunchCharge : 0f;
            for (var i = 0; i < arcs.Length; ++i)
            {
                var arc = arcs[i]; var glow = bikeGlow[i]; arc.enabled = glow.enabled = charging && bikeRoot;
                if (!arc.enabled) { continue; }
                // Re-seeds 5 times a second at zero charge and 10 times a second when LaunchCharge
                // is 1.
                var segment = Time.time * (5f + strength * 5f) + i * .13f;
                var seed = Mathf.FloorToInt(segment) * 313 + i * 101;
                // Flicker stays between 0.30 and 1: it is 1 near the start of each bucket and
                // falls to 0.30 from 0.8 of the way through.
                var flicker = .30f + .70f * Mathf.Clamp01((.8f - (segment - Mathf.Floor(segment))) * 3f);
                arc.startColor = JudgePalette.Tint(body, new Color(.45f,.95f,1f,flicker * (.45f + .55f*strength)));
                arc.endColor = JudgePalette.Tint(body, new Color(.02f,.4f,1f,flicker*.5f));
                // Bright, high-contrast narrow symbol instead of a white disc.
                arc.startWidth = .035f + .04f * strength; arc.endWidth = .012f;
                glow.startColor = JudgePalette.Tint(body, new Color(.02f,.4f,1f,flicker*.35f));
                glow.endColor = JudgePalette.Tint(body, new Color(.02f,.25f,1f,.04f));
                glow.startWidth = .14f + .1f*strength; glow.endWidth = .05f;
                for (var p = 0; p < 7; ++p)
                {
                    var t = p / 6f - .5f;
                    var noise = (ArcNoise(seed + p * 17) - .5f) * .16f;
                    // In bone-local space, even arcs sit on +x and odd arcs on -x. i%3 sets the
                    // height to -0.13, 0 or 0.13, and z runs from -0.85 to 0.85 across the seven
                    // points.
                    var local = new Vector3((i % 2 == 0 ? 1 : -1) * (.18f + noise), (i % 3 - 1) * .13f + noise, t * 1.7f);
                    var world = bikeRoot.TransformPoint(local); arc.SetPosition(p, world); glow.SetPosition(p, world);
                }
            }
        }
    }
}
