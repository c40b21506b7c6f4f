/*
 * Loads a baked per-bone animation of local positions and rotations from a binary file and plays
 * it on the matching transforms at 30 frames per second, interpolating between neighbouring
 * frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BravaRio
{
    internal sealed class SelectionBraids
    {
        string[] names; Vector3[][] positions; Quaternion[][] rotations; Transform[] bones;
        public SelectionBraids(Dictionary<string, Transform> lookup, string file = null)
        {
            if (names == null)
                using (var r = new BinaryReader(File.OpenRead(file ?? Path.Combine(Plugin.Assets, "animations/selection-braids.bin"))))
                {
                    // Layout: frame count, bone count, one length-prefixed name per bone, then for
                    // each frame and bone three position floats and four rotation floats in x, y,
                    // z, w order.
                    int frames = r.ReadInt32(), count = r.ReadInt32(); names = new string[count];
                    for (int i = 0; i < count; i++) names[i] = r.ReadString();
                    positions = new Vector3[frames][]; rotations = new Quaternion[frames][];
                    for (int f = 0; f < frames; f++)
                    {
                        positions[f] = new Vector3[count]; rotations[f] = new Quaternion[count];
                        for (int i = 0; i < count; i++)
                        {
                            positions[f][i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            rotations[f][i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                    }
                }
            bones = new Transform[names.Length];
            // Names with no matching transform leave a null slot that Sample skips.
            for (int i = 0; i < names.Length; i++) lookup.TryGetValue(names[i], out bones[i]);
        }

        public void Sample(float seconds)
        {
            // Time maps to a frame index at 30 fps, clamped to the last frame; 1.01 s gives span
            // 30.3, blending frames 30 and 31 by 0.3, and negative times hold frame 0.
            float span = Mathf.Clamp(seconds * 30f, 0f, positions.Length - 1);
            int left = (int)span, right = Mathf.Min(left + 1, positions.Length - 1);
            float blend = span - left;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i])
                {
                    bones[i].localPosition = Vector3.Lerp(positions[left][i], positions[right][i], blend);
                    bones[i].localRotation = Quaternion.Slerp(rotations[left][i], rotations[right][i], blend);
                }
        }
    }
}
