using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obbevan.Tests
{
    /// <summary>Fails a test when a behaviour threw during it (the loop logs such exceptions and goes on, as the engine does).</summary>
    public abstract class HostTest : IDisposable
    {
        protected HostTest() => Engine.Errors.Clear();
        public void Dispose() => Assert.Empty(Engine.Errors);
    }

    /// <summary>The plug-in started once through the stand-in loader, as the example starts it; tests then start runs in it.</summary>
    static class Host
    {
        static Game game;
        public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "Obbevan.dll");
        public static string ConfigFolder => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        public static Game Game => game ??= Game.Start(PluginPath, ConfigFolder);

        /// <summary>A fresh plug-in, with something done between its start and the content load.</summary>
        public static Game Start(Action beforeContent)
        {
            Stop();
            return game = Game.Start(PluginPath, ConfigFolder, beforeContent);
        }

        /// <summary>Destroys the shared plug-in, so a test can load its own; the next test starts a fresh one.</summary>
        public static void Stop()
        {
            if (game?.Plugin) UnityEngine.Object.DestroyImmediate(game.Plugin.gameObject);
            game = null;
        }

        public static RoR2.EntityStateMachine Machine(RoR2.CharacterBody body, string name) =>
            body.GetComponents<RoR2.EntityStateMachine>().First(m => m.customName == name);

        /// <summary>The damage reports the game raises while the action runs.</summary>
        public static List<RoR2.DamageReport> Record(Action act)
        {
            var reports = new List<RoR2.DamageReport>();
            void Add(RoR2.DamageReport r) => reports.Add(r);
            RoR2.GlobalEventManager.onServerDamageDealt += Add;
            try { act(); } finally { RoR2.GlobalEventManager.onServerDamageDealt -= Add; }
            return reports;
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");

        /// <summary>A fresh run with the skin given.</summary>
        public static Game Run(int skin = 0)
        {
            var g = Game;
            g.Select(skin);
            g.StartRun();
            g.Wait(0.1f);
            return g;
        }
    }
}
