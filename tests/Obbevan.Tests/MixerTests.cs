/*
 * Runs the plug-in's sound mixer with loud clips copied into a temporary asset folder. It checks
 * that skill sounds reach the device instead of the game's sound events, that master volume, the
 * plug-in's volume setting and pausing silence it, that the select-screen pose follows the
 * entrance sound, how distance, voice limits and bike speed set volume and rate, and which wave
 * files the private Read accepts. LoudRun restarts the plug-in with Plugin.Assets pointing at the
 * copy before content loads, and Dispose puts the globals back and stops the plug-in so the next
 * test starts fresh. Timing checks poll SubmittedAudioBuffers across real sleeps, since the count
 * changes without game steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace Obbevan.Tests
{
    /// <summary>The original sound mixer on the stand-in wave-out device, with loud test clips in place of the silent placeholders.</summary>
    public class MixerTests : HostTest, IDisposable
    {
        /// <summary>
        /// Reaches private instance and static members for the Read and voice checks.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>A copy of the plug-in's assets whose clips are half a second of a 440 Hz tone.</summary>
        static string LoudAssets()
        {
            string source = Path.Combine(Path.GetDirectoryName(Host.PluginPath), "assets"), target = Path.Combine(Path.GetTempPath(), "obbevan-loud-" + Guid.NewGuid());
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the source so the plug-in finds every asset
                // at the same relative place.
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                if (file.EndsWith(".wav")) File.WriteAllBytes(copy, Wave(24000, 2, 48000, 16));
                else File.Copy(file, copy);
            }
            return target;
        }

        static byte[] Wave(int frames, short channels, int rate, short bits, bool data = true, int? dataSize = null)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // Data size defaults to frames × channels × bytes per sample; 100 stereo 16-bit frames
            // give 400 bytes.
            int size = dataSize ?? frames * channels * bits / 8;
            // The RIFF size is left 0; the 16-byte fmt chunk holds PCM format 1 with byte rate and
            // block align derived from the arguments.
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            if (data)
            {
                w.Write("data".ToCharArray()); w.Write(size);
                // Writes size / 2 samples of 16 bits; i / 2 is integer division, so both channels
                // of a frame get the same value.
                for (int i = 0; i < size / 2; i++) w.Write((short)(Math.Sin(i / 2 * 2 * Math.PI * 440 / 48000) * 16000));
            }
            return stream.ToArray();
        }

        static void Until(Func<bool> condition)
        {
            // Polls up to 300 times at 10 ms, about 3 s, then asserts once more so a success right
            // at the end still passes.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }

        static Game LoudRun()
        {
            string assets = LoudAssets();
            // The assets path must be set between plug-in start and content load, which
            // Host.Start's callback allows.
            Host.Start(() => Plugin.Assets = assets);
            Assert.True(OriginalSoundMixer.Ready);
            return Host.Run();
        }

        /// <summary>
        /// Redeclaring IDisposable makes the runner call this method, which restores the globals
        /// before base.Dispose checks the logged errors.
        /// </summary>
        public new void Dispose()
        {
            AudioManager.cvVolumeMaster.value = "100";
            PauseManager.isPaused = false;
            Application.platform = RuntimePlatform.WindowsPlayer;
            Host.Stop();
            base.Dispose();
        }

        [Fact]
        public void SkillSoundsMixAtTheGameVolumeFadingWithDistance()
        {
            var game = LoudRun();
            int sounds = Util.PlayedSounds.Count, before = OriginalSoundMixer.SubmittedAudioBuffers;
            game.Hold(Button.Primary, 0.3f);
            // Two shots in 0.3 s go through the plug-in's player, and no game sound event is
            // played.
            Assert.Equal(2, game.Player.GetComponent<OriginalAudio>().PlayedShots);
            Assert.Equal(sounds, Util.PlayedSounds.Count);
            Until(() => OriginalSoundMixer.SubmittedAudioBuffers > before);

            // Silent waits until the buffer count holds still over 150 ms, applies a setting,
            // fires once and expects no new buffer within 200 ms.
            void Silent(Action setting)
            {
                // The earlier voices play out first.
                for (int seen = -1; seen != OriginalSoundMixer.SubmittedAudioBuffers; Thread.Sleep(150)) seen = OriginalSoundMixer.SubmittedAudioBuffers;
                setting();
                game.Wait(0.1f);
                int count = OriginalSoundMixer.SubmittedAudioBuffers;
                game.Hold(Button.Primary, 0.02f);
                Thread.Sleep(200);
                Assert.Equal(count, OriginalSoundMixer.SubmittedAudioBuffers);
            }
            Silent(() => AudioManager.cvVolumeMaster.value = "0");
            // Each silencing setting is checked alone and reset before the next one.
            AudioManager.cvVolumeMaster.value = "100";
            Silent(() => Plugin.OriginalSoundVolume.Value = 0);
            Plugin.OriginalSoundVolume.Value = 0.55f;

            var listener = game.Camera.transform.position;
            // Bike returns true at 80 m yet no voice for owner 777 remains, where attenuation is
            // 0; at 10 m a looping sound keeps its owner.
            Assert.True(OriginalSoundMixer.Bike(5, listener + Vector3.right * 80, 777, false));
            Assert.False(OriginalSoundMixer.HasOwner(777));
            OriginalSoundMixer.Bike(5, listener + Vector3.right * 10, 778, true);
            Assert.True(OriginalSoundMixer.HasOwner(778));
            // Pausing ends the looping voice of owner 778 within 0.1 s.
            PauseManager.isPaused = true;
            game.Wait(0.1f);
            Assert.False(OriginalSoundMixer.HasOwner(778));
        }

        [Fact]
        public void DisplayPoseFollowsTheEntranceSound()
        {
            LoudRun();
            var game = Host.Game;
            game.Select(0);
            var pose = game.Mannequin.Mannequin.GetComponentInChildren<DisplayPose>();
            float played = 0;
            // Each poll advances the game 0.02 s, until the preview reports more than 0.02 s
            // played.
            Until(() => { game.Wait(0.02f); return OriginalSoundMixer.PreviewTime(pose, out played) && played > 0.02f; });
            Thread.Sleep(100);
            Assert.True(OriginalSoundMixer.PreviewTime(pose, out float later));
            Assert.True(later > played);
            game.Wait(0.02f);
            // The pose time must lie between the two readings, with 0.1 s of slack for the later
            // step.
            Assert.InRange(pose.PoseTime, played, later + 0.1f);
        }

        [Fact]
        public void WithoutTheDeviceSkillsPlayTheGameSounds()
        {
            // A Linux platform set before content load leaves the mixer not ready, so skills fall
            // back to the game's sound events.
            Host.Start(() => Application.platform = RuntimePlatform.LinuxPlayer);
            Assert.False(OriginalSoundMixer.Ready);
            var game = Host.Run();
            int sounds = Util.PlayedSounds.Count;
            game.Hold(Button.Primary, 0.02f);
            game.Hold(Button.Utility, 0.02f);
            Assert.Equal(new[] { "Play_commando_M1", "Play_commando_shift" }, Util.PlayedSounds.Skip(sounds));
        }

        [Fact]
        public void ReadAcceptsOnlyShortStereoPcmAt48Kilohertz()
        {
            // Read is private and static, so it is invoked by reflection, and its exceptions
            // arrive wrapped in TargetInvocationException.
            var read = typeof(OriginalSoundMixer).GetMethod("Read", Private);
            string Refusal(byte[] bytes)
            {
                string path = Path.Combine(Path.GetTempPath(), "obbevan-" + Guid.NewGuid() + ".wav");
                File.WriteAllBytes(path, bytes);
                try { read.Invoke(null, new object[] { path }); return null; }
                catch (TargetInvocationException e) { return e.InnerException.Message; }
            }
            Assert.Null(Refusal(Wave(100, 2, 48000, 16)));
            // Byte 0 starts the RIFF tag and byte 8 the WAVE tag.
            var riff = Wave(100, 2, 48000, 16); riff[0] = (byte)'X';
            var wave = Wave(100, 2, 48000, 16); wave[8] = (byte)'X';
            Assert.Equal("RIFF", Refusal(riff));
            Assert.Equal("WAVE", Refusal(wave));
            const string required = "48k stereo PCM16 <=10s required";
            Assert.Equal(required, Refusal(Wave(100, 1, 48000, 16)));
            Assert.Equal(required, Refusal(Wave(100, 2, 44100, 16)));
            Assert.Equal(required, Refusal(Wave(100, 2, 48000, 8)));
            // Six data bytes, one and a half stereo frames, get the same refusal.
            Assert.Equal(required, Refusal(Wave(0, 2, 48000, 16, dataSize: 6)));
            // 480004 frames is just over the 480000 frames that make 10 s at 48 kHz.
            Assert.Equal(required, Refusal(Wave(480004, 2, 48000, 16)));
            // Cutting at 60 bytes keeps the 44-byte header but only 16 of the 400 data bytes it
            // announces.
            Assert.Equal("chunk", Refusal(Wave(100, 2, 48000, 16).Take(60).ToArray()));
            Assert.Equal("No samples", Refusal(Wave(100, 2, 48000, 16, data: false)));
        }

        [Fact]
        public void AttenuationFadesFromFiveToEightyMetres()
        {
            // Full volume up to 5 m and none at 80 m; 42.5 m, midway, gives 0.5.
            Assert.Equal((1f, 0.5f, 0f), (OriginalSoundMixer.Attenuation(5), OriginalSoundMixer.Attenuation(42.5f), OriginalSoundMixer.Attenuation(80)));
        }

        [Fact]
        public void VoicesAreStolenOnlyFromSoundsThatDoNotLoop()
        {
            var game = LoudRun();
            var near = game.Camera.transform.position;
            // Fills 24 voices with looping sounds, so a non-looping one then finds none free.
            for (int owner = 1; owner <= 24; owner++) OriginalSoundMixer.Bike(5, near, owner, true);
            OriginalSoundMixer.Bike(5, near, 99, false);
            Assert.False(OriginalSoundMixer.HasOwner(99));
            // Stopping owner 24 frees one voice: 100 takes it, then 101 takes it over because 100
            // does not loop, while the 23 loops stay.
            OriginalSoundMixer.StopOwner(24);
            OriginalSoundMixer.Bike(5, near, 100, false);
            OriginalSoundMixer.Bike(5, near, 101, false);
            Assert.Equal((false, true), (OriginalSoundMixer.HasOwner(100), OriginalSoundMixer.HasOwner(101)));
            Assert.All(Enumerable.Range(1, 23), owner => Assert.True(OriginalSoundMixer.HasOwner(owner)));
        }

        [Fact]
        public void RideLoopRateFollowsSpeed()
        {
            var game = LoudRun();
            var mixer = game.Plugin.GetComponent<OriginalSoundMixer>();
            OriginalSoundMixer.Bike(6, game.Camera.transform.position, 900, true);
            float Rate(float speed)
            {
                OriginalSoundMixer.UpdateBikeRate(900, speed);
                var voices = ((Array)typeof(OriginalSoundMixer).GetField("voices", Private).GetValue(mixer)).Cast<object>()
                    .Where(v => (int)v.GetType().GetField("owner").GetValue(v) == 900).ToArray();
                // Clip 6 for owner 900 occupies seven voices; the first one's target rate is read.
                Assert.Equal(7, voices.Length);
                return (float)voices[0].GetType().GetField("targetRate").GetValue(voices[0]);
            }
            // Rate is 1 at speed 8 and 2 at 23; midway at 15.5 it is 2 raised to sin(π/4), about
            // 1.63.
            Assert.Equal(1f, Rate(8));
            Assert.Equal(Mathf.Pow(2f, Mathf.Sin(Mathf.PI / 4)), Rate(15.5f), 4);
            Assert.Equal(2f, Rate(23));
        }
    }
}
