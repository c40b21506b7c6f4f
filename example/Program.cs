// The example host: starts the plug-in through the stand-in loader, loads content, then plays the game from typed commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BravaRio;
using RoR2;
using StandIn;
using UnityEngine;

/// <summary>
/// Starts the game from an assembly beside the executable and a config folder under the working
/// directory, prints the plug-in's identity and loaded content packs, then reads standard input
/// until it ends. Each line is cut at '#', split on whitespace and passed to Run, which acts on the
/// game and returns a report for Main to print. Commands other than select and run are refused
/// until the game has a player. Status keeps counters from its previous call, so each line it
/// builds lists only the sounds and mixer starts since then.
/// </summary>
static class Program
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    static Game game;
    /// <summary>
    /// Counts already reported by Status; each call subtracts them, so it reports only what
    /// happened since the previous status.
    /// </summary>
    static int soundsSeen, mixesSeen;
    // The mixer counts the voices it starts; the host reads the count to report them.
    static readonly System.Reflection.FieldInfo MixerStarts = typeof(OriginalSoundMixer).GetField("Starts", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

    static int Main()
    {
        game = Game.Start(Path.Combine(AppContext.BaseDirectory, "Obbevan.dll"), Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        Console.WriteLine($"loaded {Plugin.GUID} {Plugin.VERSION}; content packs: {string.Join(", ", RoR2.ContentManagement.ContentManager.Loaded.Select(p => p.identifier))}");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            // A null separator splits on any whitespace and drops empty parts, so "wait 0.5  #
            // settle" gives [wait, 0.5]; a blank or comment-only line gives no words and is
            // skipped.
            var words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try { Console.WriteLine(Run(words)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is ArgumentException)
            {
                Console.WriteLine($"error: {words[0]}: {e.Message}");
            }
        }
        return 0;
    }

    static float F(string text) => float.Parse(text, Invariant);

    static string Run(string[] w)
    {
        bool needsRun = w[0] != "select" && w[0] != "run";
        // The bool conversion of the engine object treats a destroyed player like a missing one.
        if (needsRun && !game.Player) throw new InvalidOperationException("start a run first");
        switch (w[0])
        {
            // select returns here with its own report and never reaches Status; it waits 0.1 s
            // before the display is read.
            case "select": game.Select(int.Parse(w[1], Invariant)); game.Wait(0.1f); return SelectStatus();
            case "run": game.StartRun(); break;
            case "enemy": game.Spawn(new Vector3(F(w[1]), F(w[2]), F(w[3])), w.Length > 4 ? F(w[4]) : 0); break;
            case "wall": game.Wall(new Vector3(F(w[1]), F(w[2]), F(w[3])), new Vector3(F(w[4]), F(w[5]), F(w[6]))); break;
            case "aim": game.Aim(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "move": game.Move(new Vector3(F(w[1]), 0, F(w[2]))); break;
            case "hold": game.Hold((Button)Enum.Parse(typeof(Button), w[1], true), F(w[2])); break;
            case "wait": game.Wait(F(w[1])); break;
            case "hurt": game.Hurt(F(w[1]), w.Length > 2 && w[2] == "fall"); break;
            // Write adds no newline, so the pickup note goes at the front of the status line that
            // Main prints next.
            case "pickup": var pickup = game.Pickup(); game.Wait(Game.Frame); Console.Write(pickup ? "pickup left in the world; " : "pickup taken; "); break;
            default: throw new ArgumentException("unknown command");
        }
        return Status();
    }

    static string SelectStatus()
    {
        var model = game.Mannequin.Mannequin.GetComponentInChildren<OriginalModel>();
        var pose = model ? model.GetComponent<DisplayPose>() : null;
        var buttons = game.SkinRow.buttonContainerTransform.GetComponentsInChildren<RoR2.UI.MPButton>();
        var size = buttons.Length > 0 ? ((RectTransform)buttons[0].transform).sizeDelta.x : 0;
        return $"select: skin {game.SelectedSkin}; display model {(model ? "shown" : "missing")}; pose time {(pose ? pose.PoseTime : 0):0.00}s; " +
               $"skin row {buttons.Length} buttons of {size:0.#}";
    }

    static string Status()
    {
        var player = game.Player;
        var machines = player.GetComponents<EntityStateMachine>();
        // First throws InvalidOperationException when no machine has that name, which Main reports
        // as an error.
        string State(string name) => machines.First(m => m.customName == name).state.GetType().Name;
        var special = player.skillLocator.special;
        var equipment = EquipmentCatalog.GetEquipmentDef(player.inventory.currentEquipmentIndex);
        var enemies = string.Join(" ", game.Enemies.Select(e => e.healthComponent.health.ToString("0.#", Invariant)));
        var overlay = game.Hud.mainContainer.transform.Find("ObbevanReticleSkillHUD");
        var hud = player.GetComponent<CombatHud>();
        var sounds = Util.PlayedSounds.Skip(soundsSeen).ToArray();
        soundsSeen = Util.PlayedSounds.Count;
        // Starts is a non-public static counter read by reflection; if it went from 3 to 5 since
        // the last status, mixed=2.
        int mixes = (int)MixerStarts.GetValue(null);
        int mixed = mixes - mixesSeen;
        mixesSeen = mixes;
        var health = player.healthComponent;
        var combat = player.GetComponent<CombatController>();
        return string.Format(Invariant,
            "t={0:0.00} body={1} weapon={2} pos={3} hp={4:0.#}/{5:0.#} barrier={6:0.#} special={7} cd={8:0.0} equipment={9} credit={10} stage={11} enemies=[{12}] hud={13} shots={14} sounds=[{15}] mixed={16}",
            Time.time, State("Body"), State("Weapon"), player.footPosition, health.health, health.fullHealth, health.barrier,
            special.stock, special.cooldownRemaining, equipment ? equipment.name : "none",
            player.GetBuffCount(Plugin.UltimateCredit), player.GetBuffCount(JudgeSkinReaction.EvolutionStage), enemies,
            overlay && overlay.gameObject.activeSelf ? hud.StatusText : "-", combat ? combat.shotsFired : 0,
            string.Join(" ", sounds), mixed);
    }
}
