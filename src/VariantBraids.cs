using System.Linq;
using System.IO;
using RoR2;
using UnityEngine;

namespace BravaRio {
// Poses the front hair strips: from a skin's baked selection pose when one ships, otherwise
// by pulling each strip toward a chest-relative target.
public sealed class VariantBraids {
   // Measures the strips against the posed torso instead of sampling the baked pose.
   public static bool BakeCollision;

   /// <summary>
   /// Bones ordered parents before children.
   /// </summary>
   public Transform[] Hair { get { return hair; } }

   SelectionBraids baked;
   DisplayPose display;
   /// <summary>
   /// Hair bones are posed relative to this chest bone.
   /// </summary>
   readonly Transform chest;
   SkinnedMeshRenderer torso;
   Mesh surface;
   readonly Transform[] hair;
   readonly Vector3[] local, targets;
   readonly Quaternion[] rotations, restChestRot;
   readonly float[] follow;
   Matrix4x4 restFrame;
   int[] triangles;
   // Targets are computed for every bone before any bone is moved, so moving a parent
   // doesn't shift the targets of its children.
   readonly Vector3[] worldTargets;
   readonly Quaternion[] worldRotations;

   // Built once around a skin's rig, reading that skin's selection asset when one is
   // shipped.
   public VariantBraids(OriginalModel model, int skin) {
      chest = model.bones.First(b => b.name == "bone_0005");
      display = model.GetComponentInParent<DisplayPose>();
      torso = model.renderers.First(r => r.name == "ObbevanPart8");
      // Maps model space into the chest's local space at construction, giving the rest frame that
      // collision is measured in.
      restFrame = chest.worldToLocalMatrix * model.transform.localToWorldMatrix;
      // Without this file only the chest-following path runs.
      string path = Path.Combine(Plugin.Assets, "skins/" + skin + "/selection-braids.bin");
      if (File.Exists(path)) {
         baked = new SelectionBraids(model.bones.ToDictionary(b => b.name), path);
      }
      Transform head = model.bones.First(b => b.name == "bone_0011");
      // Cloth bones in front of the face: those under the head, plus skin 5's
      // cloth_014B..cloth_016A range, ordered parents before children.
      hair = model.bones
            .Where(b => b.name.StartsWith("cloth_") && (b.IsChildOf(head) || skin == 5
                  && string.CompareOrdinal(b.name, "cloth_014B") >= 0
                  && string.CompareOrdinal(b.name, "cloth_016A") <= 0)
                  && IsFront(model.transform.InverseTransformPoint(b.position)))
            .OrderBy(Depth).ToArray();
      int count = hair.Length;
      local = new Vector3[count]; targets = new Vector3[count];
      rotations = new Quaternion[count]; restChestRot = new Quaternion[count];
      follow = new float[count];
      worldTargets = new Vector3[count]; worldRotations = new Quaternion[count];
      // Bones further below the head follow the chest more.
      for (int i = 0; i < count; i++) {
         Transform b = hair[i];
         local[i] = b.localPosition; rotations[i] = b.localRotation;
         Vector3 p = model.transform.InverseTransformPoint(b.position);
         float up = model.transform.InverseTransformPoint(head.position).y - p.y;
         // follow is 0 at 0.07 below the head and 1 at 0.22, smoothed; at 0.145 it is 0.5.
         follow[i] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.07f, 0.22f, up));
         // Pitched about a joint just below the head and pushed slightly forward.
         Quaternion tilt = Quaternion.AngleAxis(35f, model.transform.right);
         Vector3 joint = head.position + model.transform.TransformVector(new Vector3(0f, -0.055f, 0.03f));
         targets[i] = chest.InverseTransformPoint(joint
               + tilt * (b.position - joint) + model.transform.forward * (0.035f * follow[i]));
         // Stored in chest space so the tilted rest rotation turns with the chest.
         restChestRot[i] = Quaternion.Inverse(chest.rotation) * tilt * b.rotation;
      }
   }

   // A model-space box in front of the face and shoulders.
   static bool IsFront(Vector3 p) {
      // Thresholds are in model-space units; x is measured on both sides of the centre.
      return p.y > 1.22f && p.y < 1.62f && p.z > -0.065f && Mathf.Abs(p.x) < 0.185f;
   }

   static int Depth(Transform b) {
      int d = 0;
      for (; b.parent; b = b.parent) d++;
      return d;
   }

   public void Apply() {
      // The DisplayPose may appear after construction, so the lookup is retried each call.
      if (!display) display = torso.GetComponentInParent<DisplayPose>();
      // The baked pose is sampled whenever it is available and collision isn't being measured.
      if (!BakeCollision && display && baked != null) { baked.Sample(display.PoseTime); return; }
      for (int i = 0; i < hair.Length; i++) {
         // Resets to the rest pose first, so blending starts from the same place every frame.
         hair[i].localPosition = local[i]; hair[i].localRotation = rotations[i];
      }
      for (int i = 0; i < hair.Length; i++) {
         worldTargets[i] = Vector3.Lerp(hair[i].position, chest.TransformPoint(targets[i]),
               follow[i]);
         worldRotations[i] = Quaternion.Slerp(hair[i].rotation, chest.rotation * restChestRot[i],
               follow[i]);
      }
      if (BakeCollision) {
         // Keeps each following target in front of the posed torso surface, measured in the
         // chest's rest frame.
         if (!surface) { surface = new Mesh(); triangles = torso.sharedMesh.triangles; }
         Matrix4x4 chestWorld = chest.localToWorldMatrix * restFrame, intoBake = chestWorld.inverse;
         torso.BakeMesh(surface);
         Vector3[] v = surface.vertices;
         Matrix4x4 m = intoBake * torso.transform.localToWorldMatrix;
         for (int i = 0; i < v.Length; i++) v[i] = m.MultiplyPoint3x4(v[i]);
         for (int i = 0; i < hair.Length; i++) {
            // Bones that barely follow the chest are left where they are.
            if (follow[i] < 0.1f) continue;
            Vector3 p = intoBake.MultiplyPoint3x4(worldTargets[i]);
            float skin = float.NegativeInfinity;
            for (int t = 0; t < triangles.Length; t += 3) {
               Vector3 a = v[triangles[t]], b = v[triangles[t + 1]], c = v[triangles[t + 2]];
               // Barycentric coordinates of the point in the triangle's x/y projection.
               float det = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
               // Skips triangles nearly edge-on in x/y, which would divide by almost zero.
               if (Mathf.Abs(det) < 1e-6f) continue;
               float u = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / det;
               float w = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / det;
               if (u < 0f || w < 0f || u + w > 1f) continue;
               // The highest surface z under the point among the covering triangles.
               skin = Mathf.Max(skin, u * a.z + w * b.z + (1f - u - w) * c.z);
            }
            // Moves the target to at least 0.035 in front of the surface; points outside every
            // triangle keep their z.
            if (!float.IsNegativeInfinity(skin)) p.z = Mathf.Max(p.z, skin + 0.035f);
            worldTargets[i] = chestWorld.MultiplyPoint3x4(p);
         }
      }
      for (int i = 0; i < hair.Length; i++) {
         hair[i].position = worldTargets[i]; hair[i].rotation = worldRotations[i];
      }
   }
}
}
