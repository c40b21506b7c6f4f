/*
 * Adds glowing overlay copies of the character's skinned meshes and drives their look each frame.
 * Once the model appears, LateUpdate wraps each body renderer in an energy-shield overlay and each
 * bike renderer in a bike shield overlay, except ObbevanPart3, which gets a glow overlay; weapon
 * renderers get none. Each frame it tints from JudgePalette and shows body overlays only in
 * SpreeState. Under Judge it turns the shield red and darkens the body through property blocks.
 * Wheel and bike overlays follow JoyrideState. OnDisable and OnDestroy undo and free what was
 * made.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace BravaRio {
/// <summary>
/// The high order value runs Start and LateUpdate after components with lower order values in the
/// same frame.
/// </summary>
[DefaultExecutionOrder(12030)]
public sealed class SurfaceEnergy : MonoBehaviour {
   readonly List<SkinnedMeshRenderer> skin = new List<SkinnedMeshRenderer>();
   readonly List<SkinnedMeshRenderer> bikeSkin = new List<SkinnedMeshRenderer>();
   /// <summary>
   /// Filled in the same branch as skin, so index i here is the source of skin[i].
   /// </summary>
   readonly List<SkinnedMeshRenderer> bodySources = new List<SkinnedMeshRenderer>();
   /// <summary>
   /// One reused block; GetPropertyBlock refills it before each write, so other overrides on the
   /// renderer survive.
   /// </summary>
   readonly MaterialPropertyBlock coverBlock = new MaterialPropertyBlock();
   readonly Dictionary<string, Texture> shieldRamps = new Dictionary<string, Texture>();
   Texture2D redRamp;
   /// <summary>
   /// True while the dark tint is applied, so the frame after Judge or the state ends writes white
   /// once and then stops.
   /// </summary>
   bool darkened;
   SkinnedMeshRenderer wheel;
   Material skinMat, wheelMat, bikeMat;
   CharacterBody body;
   EntityStateMachine machine;
   bool bound;

   // An overlay mesh sharing the source's skinning, so it follows every pose; hidden until
   // enabled.
   public static SkinnedMeshRenderer Overlay(SkinnedMeshRenderer source, Material material,
         string name) {
      GameObject glow = new GameObject(name);
      glow.layer = source.gameObject.layer;
      // Parenting without keeping world position puts the overlay exactly on the source;
      // RefreshGeometry later relies on this parent link.
      glow.transform.SetParent(source.transform, false);
      SkinnedMeshRenderer target = glow.AddComponent<SkinnedMeshRenderer>();
      target.sharedMesh = source.sharedMesh;
      // Sharing the bone array makes the overlay deform with the same skeleton as the source.
      target.bones = source.bones;
      target.rootBone = source.rootBone;
      target.localBounds = source.localBounds;
      // Keeps skinning and bounds computed even when the overlay is offscreen.
      target.updateWhenOffscreen = true;
      target.sharedMaterial = material;
      target.shadowCastingMode = ShadowCastingMode.Off;
      target.receiveShadows = false;
      target.enabled = false;
      return target;
   }

   static Material Glow(string name) {
      return new Material(ObbevanVfx.TrailMaterial) {
         name = name,
         mainTexture = Texture2D.whiteTexture
      };
   }

   // A copy of DLC3's energy-shield material, tinted and tuned for the overlay.
   static Material Shield(string name, bool bike) {
      Material asset = Addressables.LoadAssetAsync<Material>(
            "RoR2/DLC3/Items/ShieldBooster/matEnergyShield2.mat").WaitForCompletion();
      // A copy, so the SetColor and SetFloat calls never touch the loaded shared asset.
      Material variant = new Material(asset);
      variant.name = name;
      variant.SetColor("_TintColor", bike
            ? new Color(0.4f, 0.85f, 1.3f, 1f)
            : new Color(0.65f, 1.05f, 1.3f, 1f));
      variant.SetFloat("_Boost", 0.7f);
      variant.SetFloat("_ExternalAlpha", 0.65f);
      variant.SetFloat("_OffsetAmount", 0.012f);
      variant.SetFloat("_FresnelPower", 1.1f);
      variant.SetFloat("_ZWrite", 0f);
      return variant;
   }

   void Start() {
      body = GetComponent<CharacterBody>();
      // First throws if no state machine is named "Body".
      machine = GetComponents<EntityStateMachine>()
            .First(m => m.customName == "Body");
      ObbevanVfx.Warmup();
      skinMat = Shield("ObbevanBodyKineticEnergy", false);
      bikeMat = Shield("ObbevanBikeChargeElectricSkin", true);
      wheelMat = Glow("ObbevanWheelSurfaceEnergy");
      // A red ramp, rising from transparent black to a bright red.
      redRamp = new Texture2D(64, 1, TextureFormat.RGBA32, false);
      redRamp.wrapMode = TextureWrapMode.Clamp;
      for (int i = 0; i < 64; i++) {
         float t = i / 63f;
         // RGBA32 clamps red, so it saturates from t = 0.625 on; at i = 63 it stores (1, 0.08,
         // 0.1, 1) and at i = 0 nothing shows.
         redRamp.SetPixel(i, 0,
               new Color(t * 1.6f, t * t * 0.08f, t * t * 0.1f, t));
      }
      redRamp.Apply();
      // Every ramp the energy shield reads, captured once so the originals can be put back
      // by reference after Judge.
      Shader shader = skinMat.shader;
      for (int p = 0; p < shader.GetPropertyCount(); p++) {
         string prop = shader.GetPropertyName(p);
         if (shader.GetPropertyType(p) == ShaderPropertyType.Texture
               && (prop.Contains("Ramp") || prop.Contains("Remap"))) {
            // Stores the original texture reference, keyed by property name, for LateUpdate to put
            // back.
            shieldRamps[prop] = skinMat.GetTexture(prop);
         }
      }
   }

   void LateUpdate() {
      // Binds mesh copies into the live visual's own skinning once it exists.
      if (!bound && body.modelLocator && body.modelLocator.modelTransform) {
         // Without an OriginalModel, bound stays false and binding is retried next frame.
         OriginalModel model = body.modelLocator.modelTransform
               .GetComponentInChildren<OriginalModel>();
         if (model) {
            foreach (SkinnedMeshRenderer source in model.renderers) {
               if (model.bike.Contains(source)) {
                  if (source.name == "ObbevanPart3") {
                     // The wheel gets the glow material instead of a shield.
                     wheel = Overlay(source, wheelMat, "WheelEnergyOverlay");
                  } else {
                     bikeSkin.Add(Overlay(source, bikeMat, "BikeChargeElectricSurface"));
                  }
               } else if (model.weapons.Contains(source)) {
                  continue;
               } else {
                  skin.Add(Overlay(source, skinMat, "BodyEnergyOverlay"));
                  bodySources.Add(source);
               }
            }
            bound = true;
         }
      }
      // The palette decides the tints.
      if (skinMat) skinMat.SetColor("_TintColor", JudgePalette.Tint(body,
            new Color(0.65f, 1.05f, 1.3f, 1f)));
      if (bikeMat) bikeMat.SetColor("_TintColor", JudgePalette.Tint(body,
            new Color(0.4f, 0.85f, 1.3f, 1f)));
      bool alive = body && body.healthComponent && body.healthComponent.alive;
      // Body overlays show only when alive and the Body machine is in SpreeState.
      bool gate = alive && machine.state is SpreeState;
      // Re-syncs each overlay's mesh and bones whenever its source has swapped meshes.
      foreach (SkinnedMeshRenderer overlay in skin) RefreshGeometry(overlay);
      foreach (SkinnedMeshRenderer overlay in bikeSkin) RefreshGeometry(overlay);
      if (wheel) RefreshGeometry(wheel);
      bool judge = JudgePalette.IsJudge(body);
      // The non-Judge values match those set in Shield, so leaving Judge restores the defaults.
      skinMat.SetFloat("_Boost", judge ? 1.6f : 0.7f);
      skinMat.SetFloat("_ExternalAlpha", judge ? 0.9f : 0.65f);
      skinMat.SetFloat("_FresnelPower", judge ? 2f : 1.1f);
      foreach (SkinnedMeshRenderer overlay in skin) {
         // Shown only in the state, and only while its source renderer is visible.
         overlay.enabled = gate
               && overlay.transform.parent.GetComponent<SkinnedMeshRenderer>().enabled;
      }
      // Judge darkens the body through a property block, original material and textures
      // untouched, so leaving the state restores it with nothing held.
      bool cover = gate && judge;
      // Writes only while covering or on the first frame after, leaving property blocks alone
      // otherwise.
      if (cover || darkened) {
         foreach (SkinnedMeshRenderer source in bodySources) {
            source.GetPropertyBlock(coverBlock);
            // Without Judge, white puts the body back to its untinted colour.
            coverBlock.SetColor("_Color", cover
                  ? new Color(0.38f, 0.2f, 0.23f, 1f) : Color.white);
            source.SetPropertyBlock(coverBlock);
         }
      }
      darkened = cover;
      // Under Judge the shield turns red: its _Color and every ramp it reads.
      if (skinMat.HasProperty("_Color")) {
         skinMat.SetColor("_Color", judge
               ? new Color(1f, 0.025f, 0.045f, 1f) : Color.white);
      }
      foreach (KeyValuePair<string, Texture> p in shieldRamps) {
         // All body overlays share skinMat, so one swap recolours all of them; the originals come
         // back by reference.
         skinMat.SetTexture(p.Key, judge ? redRamp : p.Value);
      }
      // A dead body counts as not riding, which hides the wheel and bike overlays.
      JoyrideState joyride = alive ? machine.state as JoyrideState : null;
      BikeRideVfx ride = GetComponent<BikeRideVfx>();
      // With no BikeRideVfx, the speed colour is taken at 0.
      Color meter = BikeRideVfx.SpeedColor(ride ? ride.VisualSpeed : 0f);
      meter.a = 0.85f;
      wheelMat.SetColor("_TintColor", meter);
      if (wheel) wheel.enabled = joyride != null;
      // The bike's electric surface shows only while charging.
      foreach (SkinnedMeshRenderer source in bikeSkin) {
         // Despite the loop name, these are the bike overlays, not their sources.
         source.enabled = joyride != null && joyride.Charging;
      }
   }

   void OnDisable() {
      // The per-source check skips renderers destroyed along with the model.
      if (darkened) foreach (SkinnedMeshRenderer source in bodySources) if (source) {
         source.GetPropertyBlock(coverBlock);
         coverBlock.SetColor("_Color", Color.white);
         source.SetPropertyBlock(coverBlock);
      }
      darkened = false;
      foreach (SkinnedMeshRenderer overlay in bikeSkin) if (overlay) overlay.enabled = false;
      foreach (SkinnedMeshRenderer overlay in skin) if (overlay) overlay.enabled = false;
      if (wheel) wheel.enabled = false;
   }

   static void RefreshGeometry(SkinnedMeshRenderer r) {
      // The overlay's parent is its source, as set in Overlay.
      SkinnedMeshRenderer source = r.transform.parent.GetComponent<SkinnedMeshRenderer>();
      // Compared by reference; the bones and root bone are copied only on a change.
      if (source && r.sharedMesh != source.sharedMesh) {
         r.sharedMesh = source.sharedMesh;
         r.bones = source.bones;
         r.rootBone = source.rootBone;
      }
   }

   void OnDestroy() {
      // Frees the texture and materials made in Start; the captured shield ramps belong to the
      // loaded asset and are left alone.
      if (redRamp) Destroy(redRamp);
      if (bikeMat) Destroy(bikeMat);
      if (skinMat) Destroy(skinMat);
      if (wheelMat) Destroy(wheelMat);
   }
}
}
