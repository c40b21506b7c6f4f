/*
 * Writes small model and clip files into fresh temporary folders and checks that
 * OriginalModel.Load and OriginalAnimation.Load accept the default file and refuse each broken one
 * with a specific InvalidDataException message. The Model and Clip builders write an accepted file
 * by default, and each optional argument changes exactly one part of it. A last test samples a
 * one-track clip at several times and weights and reads the bone position it leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BravaRio;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    /// <summary>The model and clip readers: their checks on bad files, and how a clip samples.</summary>
    public class FileTests : HostTest
    {
        /// <summary>
        /// A new GUID per call puts each file in its own folder, so cases never read each other's
        /// files.
        /// </summary>
        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obbevan-files-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Each bone gets a length-prefixed UTF-8 name, a parent index (the given one for the first
        /// bone, 0 for the rest) and ten floats.
        /// </summary>
        static string Model(uint magic = 0x314D4853u, int bones = 1, int parent = -1, int triangle = 2, bool trailing = false)
        {
            string folder = Folder();
            using (var w = new BinaryWriter(File.Create(Path.Combine(folder, "Obbevan.shmesh"))))
            {
                void Text(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
                w.Write(magic); w.Write(bones); w.Write(1);
                // Math.Max keeps a zero or negative bone count from writing any bone, so only the
                // count field is wrong in the file.
                for (int i = 0; i < Math.Max(bones, 0); i++)
                {
                    Text("bone_000" + i); w.Write(i == 0 ? parent : 0);
                    foreach (float f in new[] { 0f, 0, 0, 0, 0, 0, 1, 1, 1, 1 }) w.Write(f);
                }
                w.Write(4); w.Write(3); w.Write(3); Text("");
                // 3 * 3 + 3 * 3 + 3 * 2 gives 24 floats, all 0.5.
                for (int i = 0; i < 3 * 3 + 3 * 3 + 3 * 2; i++) w.Write(0.5f);
                for (int i = 0; i < 3 * 4; i++) w.Write(0);
                for (int i = 0; i < 3; i++) { w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f); }
                // The last int is the triangle value: the default 2 is accepted, while 3 is
                // refused as an invalid triangle.
                w.Write(0); w.Write(1); w.Write(triangle);
                // A single extra byte after a complete file is enough to be refused as trailing
                // data.
                if (trailing) w.Write((byte)0);
            }
            return folder;
        }

        /// <summary>
        /// Writes the header, then one track for a bone named "bone" with two key records: the
        /// first at the given frame whose first float is value, the second at frame 0 with all
        /// zeros. With this header the loader reports a duration of 1 and refuses frame 11.
        /// </summary>
        static string Clip(ushort version = 2, int clips = 1, int kind = 0, int width = 3, int frame = 10, float value = 10f, bool trailing = false)
        {
            string path = Path.Combine(Folder(), "clip.owanimclip");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(version); w.Write((ushort)0); w.Write(clips); w.Write(10f); w.Write(11);
                w.Write("bone"); w.Write(1);
                w.Write(kind); w.Write(2); w.Write(width);
                w.Write(frame); for (int i = 0; i < width; i++) w.Write(i == 0 ? value : 0f);
                w.Write(0); for (int i = 0; i < width; i++) w.Write(0f);
                if (trailing) w.Write((byte)0);
            }
            return path;
        }

        /// <summary>
        /// Assert.Throws needs exactly InvalidDataException, not a subclass, and the whole message
        /// must match.
        /// </summary>
        static void Refused(string message, Action load) => Assert.Equal(message, Assert.Throws<InvalidDataException>(load).Message);

        [Fact]
        public void ModelLoaderRefusesBadFiles()
        {
            var shader = RoR2.GameAssets.Standard;
            var parent = new GameObject("ModelParent").transform;
            Assert.Single(OriginalModel.Load(parent, Model(), shader).renderers);
            Refused("Invalid Obbevan model", () => OriginalModel.Load(parent, Model(magic: 1), shader));
            Refused("Invalid model count", () => OriginalModel.Load(parent, Model(bones: 0), shader));
            // Parent 0 on the first bone makes it its own parent, which is refused; the default -1
            // is accepted.
            Refused("Invalid bone parent", () => OriginalModel.Load(parent, Model(parent: 0), shader));
            Refused("Invalid triangle", () => OriginalModel.Load(parent, Model(triangle: 3), shader));
            Refused("Trailing model data", () => OriginalModel.Load(parent, Model(trailing: true), shader));
            UnityEngine.Object.DestroyImmediate(parent.gameObject);
        }

        [Fact]
        public void ClipLoaderRefusesBadFiles()
        {
            Assert.Equal(1f, OriginalAnimation.Load(Clip()).Duration);
            Refused("Animation version", () => OriginalAnimation.Load(Clip(version: 3)));
            Refused("Animation header", () => OriginalAnimation.Load(Clip(clips: 0)));
            // Kind 0 with width 3 is accepted, while kind 1 with the same width is refused.
            Refused("Track layout", () => OriginalAnimation.Load(Clip(kind: 1, width: 3)));
            Refused("Frame range", () => OriginalAnimation.Load(Clip(frame: 11)));
            Refused("Nonfinite track", () => OriginalAnimation.Load(Clip(value: float.NaN)));
            Refused("Trailing animation bytes", () => OriginalAnimation.Load(Clip(trailing: true)));
        }

        [Fact]
        public void ClipSamplingBlendsKeysAndClampsTime()
        {
            var clip = OriginalAnimation.Load(Clip());
            var bone = new GameObject("bone").transform;
            var bones = new Dictionary<string, Transform> { ["bone"] = bone };
            // Sample returns 1 here and 0 below with no bones; 0.43 s lies between the keys of 0
            // and 10, so x is 0.43 × 10 = 4.3.
            Assert.Equal(1, clip.Sample(bones, 0.43f));
            Assert.Equal(4.3f, bone.localPosition.x, 4);
            // Times past the end clamp to the last key, 10, and negative times to the first, 0.
            clip.Sample(bones, 5f);
            Assert.Equal(10f, bone.localPosition.x);
            clip.Sample(bones, -1f);
            Assert.Equal(0f, bone.localPosition.x);
            // A weight of 0.5 at 0.5 s blends the sampled 5 halfway from the current 0, giving
            // 2.5.
            clip.Sample(bones, 0.5f, 0.5f);
            Assert.Equal(2.5f, bone.localPosition.x, 4);
            // In additive mode the weighted 2.5 is added to the current 2.5, giving 5 rather than
            // the 3.75 a plain blend would give.
            clip.Sample(bones, 0.5f, 0.5f, additive: true);
            Assert.Equal(5f, bone.localPosition.x, 4);
            Assert.Equal(0, clip.Sample(new Dictionary<string, Transform>(), 0.5f));
            UnityEngine.Object.DestroyImmediate(bone.gameObject);
        }
    }
}
