/*
 * Counts kills on the server, turns the count into a buff stack, and changes a skinned model's
 * textures and meshes on each client to match. OnDeath keeps the count on the attacker's master in
 * JudgeEvolutionProgress, ApplyStage turns it into a buff count of 0 or 1, and BodyStarted
 * reapplies it to newly started bodies. JudgeSkinReaction.LateUpdate reads that buff every frame.
 * A change from stage 0 to 1 on a living body plays a one-second transition in which
 * JudgeTransitionBands wipes height slices of the old form into the new while a red veil and
 * streaks sweep the torso; any other change applies the textures at once. Nothing runs until
 * Preload has set Ready, and Initialize must run before Select.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace BravaRio {
  /// <summary>
  /// Lives on the master object rather than the body, so BodyStarted can restore the stage for a
  /// later body of the same master.
  /// </summary>
  public sealed class JudgeEvolutionProgress : MonoBehaviour {
    public int Kills;
  }

  /// <summary>
  /// Runs after scripts with a lower execution order, so within a frame the property blocks set
  /// here come after theirs.
  /// </summary>
  [DefaultExecutionOrder(12020)]
  public sealed class JudgeSkinReaction : MonoBehaviour {
    public static BuffDef EvolutionStage;
    public const float TransitionDuration = 1f;
    /// <summary>
    /// Loaded textures keyed by file name; each miss in Map increments TextureLoads.
    /// </summary>
    static readonly Dictionary<string, Texture2D> maps = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Preload walks this list, so it needs the same names used in ApplyAppearance and
    /// PrepareBands; any name left out is loaded during the switch itself and counted in
    /// LastSwitchTextureLoads.
    /// </summary>
    static readonly string[] files = { "judge-body-form-0.png", "judge-body-form-1.png", "00000007BE63.png", "00000007B046.png", "00000007A6A8.png", "00000007AAF4.png", "00000007A693.png", "00000007B048.png" };
    OriginalModel model;
    CharacterBody body;
    bool active;
    bool transition;
    float age;
    /// <summary>
    /// -1 matches neither stage 0 nor 1, so the first LateUpdate after Select always applies an
    /// appearance directly instead of animating.
    /// </summary>
    int shown = -1;
    JudgeTransitionBands bands;
    SkinnedMeshRenderer torso;
    SkinnedMeshRenderer veil;
    Material veilMaterial;
    LineRenderer[] streaks;
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    public static bool Ready { get; private set; }
    public static int TextureLoads { get; private set; }
    public float TransitionAge { get { return age; } }
    public int TransitionCount { get; private set; }
    public double LastSwitchMilliseconds { get; private set; }
    public int LastSwitchTextureLoads { get; private set; }
    public int VisibleOldBands { get { return bands == null ? 0 : bands.VisibleOld; } }
    public int VisibleNewBands { get { return bands == null ? 0 : bands.VisibleNew; } }
    public bool Evolved { get { return active && shown == 1; } }

    /// <summary>
    /// Coroutine that loads one file per frame and blits it into a 4x4 temporary target. Ready
    /// becomes true only after every file is done; in batch mode it is set with no loading. The
    /// finally block restores the active target and releases the temporary.
    /// </summary>
    public static IEnumerator Preload() {
      if (Ready) yield break;
      if (Application.isBatchMode) {
        Ready = true;
        yield break;
      }
      RenderTexture temporary = RenderTexture.GetTemporary(4, 4, 0);
      RenderTexture previous = RenderTexture.active;
      try {
        foreach (string file in files) {
          Texture2D source = Map(file);
          Graphics.Blit(source, temporary);
          // Blit leaves the temporary as the active target, so the previous one is restored before
          // yielding to the rest of the frame.
          RenderTexture.active = previous;
          yield return null;
        }
        Ready = true;
      } finally {
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);
      }
    }

    /// <summary>
    /// Takes the body from a parent CharacterModel when one exists, otherwise from a parent
    /// CharacterBody.
    /// </summary>
    public void Initialize(OriginalModel value) {
      model = value;
      CharacterModel owner = GetComponentInParent<CharacterModel>();
      body = owner ? owner.body : GetComponentInParent<CharacterBody>();
    }

    /// <summary>
    /// Only skin index 7 turns the reaction on. Bands are rebuilt later by ApplyAppearance, and
    /// resetting shown forces a reapply. For other skins the property blocks of every renderer
    /// outside the bike set are cleared.
    /// </summary>
    public void Select(int skin) {
      active = skin == 7;
      StopTransition();
      if (bands != null) {
        bands.Destroy();
        bands = null;
      }
      if (active) PrepareVisuals();
      else if (model)
        foreach (SkinnedMeshRenderer renderer in model.renderers)
          if (!model.bike.Contains(renderer)) renderer.SetPropertyBlock(null);
      shown = -1;
    }

    /// <summary>
    /// Runs once per instance; a non-null streaks array marks the veil and streaks as built.
    /// </summary>
    void PrepareVisuals() {
      if (streaks != null) return;
      ObbevanVfx.Warmup();
      torso = model.renderers.Find(r => r.name == "ObbevanPart8");
      veilMaterial = new Material(ObbevanVfx.TrailMaterial);
      veilMaterial.name = "JudgeEvolutionRedVeil";
      veilMaterial.mainTexture = Texture2D.whiteTexture;
      veil = SurfaceEnergy.Overlay(torso, veilMaterial, "JudgeEvolutionSurface");
      streaks = new LineRenderer[8];
      for (int i = 0; i < streaks.Length; i++) {
        streaks[i] = BlueGunVfx.Line(model.transform, "JudgeEvolutionSweep" + i, 0.025f);
        streaks[i].positionCount = 9;
        streaks[i].endWidth = 0f;
      }
    }

    /// <summary>
    /// Server only. Counts a kill only when both bodies exist, their teams differ, and the attacker
    /// has that name token, skin index 7 and a master.
    /// </summary>
    public static void OnDeath(DamageReport report) {
      if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody || report.attackerTeamIndex == report.victimTeamIndex) return;
      CharacterBody body = report.attackerBody;
      if (body.baseNameToken != "OBBEVAN_NAME" || body.skinIndex != 7 || !body.master) return;
      JudgeEvolutionProgress progress = body.master.GetComponent<JudgeEvolutionProgress>() ?? body.master.gameObject.AddComponent<JudgeEvolutionProgress>();
      progress.Kills++;
      ApplyStage(body, progress.Kills);
    }

    public static void ApplyStage(CharacterBody body, int kills) {
      // The threshold is raised to at least 1. With a setting of 5, four kills give stage 0 and
      // five give stage 1; a setting of 0 behaves like 1.
      int stage = kills < Mathf.Max(1, Plugin.JudgeStageOneKills.Value) ? 0 : 1;
      body.SetBuffCount(EvolutionStage.buffIndex, stage);
    }

    /// <summary>
    /// A master without a progress component gets no buff count set here.
    /// </summary>
    public static void BodyStarted(CharacterBody body) {
      if (!NetworkServer.active || body.baseNameToken != "OBBEVAN_NAME" || !body.master) return;
      JudgeEvolutionProgress progress = body.master.GetComponent<JudgeEvolutionProgress>();
      if (progress) ApplyStage(body, progress.Kills);
    }

    /// <summary>
    /// Loads from skins/7 under the plugin's asset folder only on the first request for a name.
    /// </summary>
    static Texture2D Map(string name) {
      Texture2D value;
      if (!maps.TryGetValue(name, out value)) {
        value = OriginalModel.Texture(System.IO.Path.Combine(Plugin.Assets, "skins/7/" + name));
        maps.Add(name, value);
        TextureLoads++;
      }
      return value;
    }

    /// <summary>
    /// Picks a texture for each model renderer from its part number: 10, 8, and 5/6/12/13 each have
    /// an old and new file, and every other part is left alone. Part 8 also gets its form changed
    /// through JudgeForms. Then the JudgeLayer20 renderers are retextured, and the time and texture
    /// loads the call took are recorded.
    /// </summary>
    void ApplyAppearance(int stage) {
      System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
      int start = TextureLoads;
      foreach (SkinnedMeshRenderer renderer in model.renderers) {
        // Renderer names are assumed to hold a part number after "ObbevanPart"; any other name
        // throws.
        int part = int.Parse(renderer.name.Substring("ObbevanPart".Length));
        string file;
        switch (part) {
          case 10: file = stage == 0 ? "00000007BE63.png" : "00000007B046.png"; break;
          case 8: file = "judge-body-form-" + stage + ".png"; break;
          default: file = part == 5 || part == 6 || part == 12 || part == 13 ? (stage == 0 ? "00000007A6A8.png" : "00000007AAF4.png") : null; break;
        }

        if (file == null) continue;
        if (part == 8) {
          JudgeForms.Apply(renderer, stage);
          JudgeForms.Cutout(renderer.sharedMaterial);
        }
        // Reading the current block first keeps any other values already set on the renderer.
        renderer.GetPropertyBlock(block);
        block.SetTexture("_MainTex", Map(file));
        block.SetFloat("_EmPower", 0f);
        renderer.SetPropertyBlock(block);
      }
      // Without the true argument, inactive children are skipped here, unlike in PrepareBands.
      foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>()) {
        if (renderer.name != "JudgeLayer20") continue;
        renderer.GetPropertyBlock(block);
        block.SetTexture("_MainTex", Map(stage == 0 ? "00000007A693.png" : "00000007B048.png"));
        renderer.SetPropertyBlock(block);
      }
      shown = stage;
      // Bands are built only while showing stage 0, the only state an animated upgrade starts
      // from; Select discards them.
      if (stage == 0 && bands == null) PrepareBands();
      LastSwitchMilliseconds = clock.Elapsed.TotalMilliseconds;
      LastSwitchTextureLoads = TextureLoads - start;
    }

    /// <summary>
    /// The buff count is clamped, so a count of 3 reads as stage 1. While a transition runs, the
    /// buff is ignored. The transition is cancelled if the body dies, and once age reaches
    /// TransitionDuration the final textures are applied.
    /// </summary>
    void LateUpdate() {
      if (!active || !model || !Ready) return;
      int stage = body && EvolutionStage ? Mathf.Clamp(body.GetBuffCount(EvolutionStage), 0, 1) : 0;
      if (transition) {
        if (!body || !body.healthComponent || !body.healthComponent.alive) {
          StopTransition();
          return;
        }
        age += Time.deltaTime;
        UpdateTransition();
        if (age >= TransitionDuration) { ApplyAppearance(1); StopTransition(); }
        return;
      }
      if (stage == shown) return;
      // Only 0 to 1 on a living body animates; 1 to 0, the first apply after Select, and a dead
      // body all switch directly.
      if (shown == 0 && stage == 1 && body && body.healthComponent && body.healthComponent.alive) {
        age = 0f;
        transition = true;
        TransitionCount += 1;
        UpdateTransition();
      } else ApplyAppearance(stage);
    }

    /// <summary>
    /// Builds old and new slices for part 8 (form 0 and 1 meshes, old form split with the ribbon
    /// list), part 10, and renderers in model.weapons; every other renderer is skipped.
    /// </summary>
    void PrepareBands() {
      bands = new JudgeTransitionBands();
      foreach (SkinnedMeshRenderer renderer in model.renderers) {
        int part = int.Parse(renderer.name.Substring("ObbevanPart".Length));
        bool body = part == 8;
        string oldFile = body ? "judge-body-form-0.png" : part == 10 ? "00000007BE63.png" : model.weapons.Contains(renderer) ? "00000007A6A8.png" : null;
        if (oldFile == null) continue;
        string newFile = body ? "judge-body-form-1.png" : part == 10 ? "00000007B046.png" : "00000007AAF4.png";
        bands.Add(renderer, body ? JudgeForms.Form(0) : renderer.sharedMesh, body ? JudgeForms.Form(1) : renderer.sharedMesh, Map(oldFile), Map(newFile), body);
      }
      // Ribbon layers get only evolved slices, and their visibility follows the torso.
      foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        if (renderer.name == "JudgeLayer20") bands.AddEvolvedRibbon(renderer, torso, Map("00000007B048.png"));
    }

    /// <summary>
    /// progress runs 0 to 1 over the transition and pulse follows a sine arch, 0 at both ends and 1
    /// at age 0.5. The veil is re-bound whenever the torso's mesh differs from its own.
    /// </summary>
    void UpdateTransition() {
      if (bands != null) bands.Sample(age);
      float progress = Mathf.Clamp01(age / TransitionDuration);
      float pulse = Mathf.Sin(progress * Mathf.PI);
      if (veil.sharedMesh != torso.sharedMesh) {
        veil.sharedMesh = torso.sharedMesh;
        veil.bones = torso.bones;
        veil.rootBone = torso.rootBone;
      }
      veil.gameObject.layer = torso.gameObject.layer;
      veil.enabled = torso.enabled;
      veilMaterial.SetColor("_TintColor", new Color(.95f, .025f, .008f, pulse * .045f));
      for (int streak = 0; streak < streaks.Length; streak++) {
        LineRenderer line = streaks[streak];
        line.gameObject.layer = torso.gameObject.layer;
        line.enabled = torso.enabled;
        line.startColor = new Color(1f, .12f, .045f, pulse * .7f);
        line.endColor = new Color(1f, .025f, .008f, 0f);
        for (int p = 0; p < 9; p++) {
          float t = p / 8f;
          // Streaks are spaced by a quarter of pi, so the eight cover a full circle. The set turns
          // 4 radians over the transition, and the points of one streak trail across 0.65 radians.
          float angle = streak * Mathf.PI * .25f + progress * 4f + t * .65f;
          // Uses the same timing as Sample: rises from 0.72 to 1.42 over 0.4 s, then restarts at
          // 1.92 and falls to 0 over 0.6 s. At age 0.7 it is 1.92 - 1.92*0.5 = 0.96.
          float travel = age < .4f ? Mathf.Lerp(.72f, 1.42f, age / .4f) : Mathf.Lerp(1.92f, 0f, (age - .4f) / .6f);
          float height = travel - t * .16f;
          // Radius is 0.3 at heights 0 and 1.8 and widens to 0.42 at 0.9.
          float radius = .3f + Mathf.Sin(Mathf.Clamp01(height / 1.8f) * Mathf.PI) * .12f;
          line.SetPosition(p, model.transform.TransformPoint(new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius)));
        }
      }
    }

    /// <summary>
    /// Every step checks for null, so this can run before PrepareVisuals or after bands are gone.
    /// </summary>
    void StopTransition() {
      transition = false;
      if (bands != null) bands.Stop();
      if (veil) veil.enabled = false;
      if (streaks != null) foreach (LineRenderer line in streaks) if (line) line.enabled = false;
    }
    void OnDisable() { StopTransition(); }
    /// <summary>
    /// Destroys the band overlay objects and the per-instance veil material copy.
    /// </summary>
    void OnDestroy() { if (bands != null) bands.Destroy(); if (veilMaterial) Destroy(veilMaterial); }
  }

  /// <summary>
  /// Cuts meshes into 24 horizontal slices by triangle centre height and gives each slice its own
  /// overlay renderer. Sample then switches slices on and off to wipe the old form into the new.
  /// </summary>
  sealed class JudgeTransitionBands {
    sealed class Piece {
      public Mesh mesh;
      public float height;
      public bool ribbon;
    }
    sealed class View {
      public SkinnedMeshRenderer source;
      public SkinnedMeshRenderer renderer;
      public float height;
      public bool ribbon;
      public bool evolved;
    }
    /// <summary>
    /// Shared by all instances and keyed by mesh name, so two meshes with the same name share one
    /// set of slices.
    /// </summary>
    static readonly Dictionary<string, List<Piece>> cache = new Dictionary<string, List<Piece>>();
    readonly List<View> views = new List<View>();
    readonly List<SkinnedMeshRenderer> sources = new List<SkinnedMeshRenderer>();
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    public int VisibleOld { get; private set; }
    public int VisibleNew { get; private set; }
    /// <summary>
    /// Only the old form is split with the ribbon list when body is set; the new form never is.
    /// </summary>
    public void Add(SkinnedMeshRenderer source, Mesh oldMesh, Mesh newMesh, Texture oldTexture, Texture newTexture, bool body) {
      sources.Add(source);
      AddForm(source, oldMesh, oldTexture, false, body);
      AddForm(source, newMesh, newTexture, true, false);
    }
    /// <summary>
    /// The new views take visibility as their source, so their enabled state and layer follow that
    /// renderer instead of the ribbon's own.
    /// </summary>
    public void AddEvolvedRibbon(SkinnedMeshRenderer source, SkinnedMeshRenderer visibility, Texture texture) {
      sources.Add(source);
      int start = views.Count;
      AddForm(source, source.sharedMesh, texture, true, false);
      for (int i = start; i < views.Count; i++) views[i].source = visibility;
    }
    void AddForm(SkinnedMeshRenderer source, Mesh mesh, Texture texture, bool evolved, bool body) {
      string key = mesh.name + (body ? "_ribbon" : "");
      List<Piece> pieces;
      if (!cache.TryGetValue(key, out pieces)) {
        pieces = Split(mesh, body);
        cache.Add(key, pieces);
      }
      foreach (Piece piece in pieces) {
        // Each slice reuses the source's material and gets its texture through a property block.
        SkinnedMeshRenderer renderer = SurfaceEnergy.Overlay(source, source.sharedMaterial, "JudgeFormBand");
        renderer.sharedMesh = piece.mesh;
        block.Clear();
        block.SetTexture("_MainTex", texture);
        block.SetFloat("_EmPower", 0f);
        renderer.SetPropertyBlock(block);
        views.Add(new View { source = source, renderer = renderer, height = piece.height, ribbon = piece.ribbon, evolved = evolved });
      }
    }
    static List<Piece> Split(Mesh mesh, bool body) {
      HashSet<int> removed = new HashSet<int>();
      if (body) {
        // The file holds an int32 count followed by that many triangle numbers in
        // JudgeForms.Source.
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(System.IO.Path.Combine(Plugin.Assets, "skins/7/transition-front-ribbon.bin")))) {
          int count = reader.ReadInt32();
          for (int i = 0; i < count; i++) removed.Add(reader.ReadInt32());
        }
      }
      HashSet<ulong> removedEdges = new HashSet<ulong>();
      if (body) {
        int[] sourceTriangles = JudgeForms.Source.triangles;
        // triangle * 3 gives the first of that triangle's three indices.
        foreach (int triangle in removed) removedEdges.Add(Key(sourceTriangles, triangle * 3));
      }

      Vector3[] vertices = mesh.vertices;
      Vector3[] normals = mesh.normals;
      Vector2[] uvs = mesh.uv;
      BoneWeight[] weights = mesh.boneWeights;
      int[] triangles = mesh.triangles;
      Dictionary<int, List<int>> bands = new Dictionary<int, List<int>>();
      for (int i = 0; i < triangles.Length; i += 3) {
        float y = (vertices[triangles[i]].y + vertices[triangles[i + 1]].y + vertices[triangles[i + 2]].y) / 3f;
        // Each band is 1.92/24 = 0.08 tall. A centre height of 1.0 gives floor(12.5) = 12. Heights
        // outside the range go into band 0 or 23.
        int band = Mathf.Clamp(Mathf.FloorToInt(y / 1.92f * 24f), 0, 23);
        // Triangles are matched by their ordered vertex indices, not by their position in the
        // list; matches move to bands 24 to 47.
        if (body && removedEdges.Contains(Key(triangles, i))) band += 24;
        List<int> values;
        if (!bands.TryGetValue(band, out values)) bands.Add(band, values = new List<int>());
        values.Add(triangles[i]); values.Add(triangles[i + 1]); values.Add(triangles[i + 2]);
      }
      List<Piece> result = new List<Piece>();
      foreach (KeyValuePair<int, List<int>> band in bands) {
        // Remaps the source vertex indices to a compact list for each band.
        Dictionary<int, int> map = new Dictionary<int, int>();
        List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        List<Vector2> u = new List<Vector2>();
        List<BoneWeight> w = new List<BoneWeight>();
        List<int> t = new List<int>();
        foreach (int old in band.Value) {
          int index;
          if (!map.TryGetValue(old, out index)) {
            index = v.Count;
            map.Add(old, index);
            v.Add(vertices[old]); n.Add(normals[old]); u.Add(uvs[old]); w.Add(weights[old]);
          }
          t.Add(index);
        }
        Mesh piece = new Mesh();
        piece.name = "JudgeHeightBand" + band.Key;
        piece.vertices = v.ToArray();
        piece.normals = n.ToArray();
        piece.uv = u.ToArray();
        piece.boneWeights = w.ToArray();
        piece.bindposes = mesh.bindposes;
        piece.triangles = t.ToArray();
        piece.RecalculateBounds();
        // Height is the band centre: band 12 gives 12.5 * 0.08 = 1.0. Keys of 24 and above mark
        // ribbon slices.
        result.Add(new Piece { mesh = piece, height = ((band.Key % 24 + .5f) * 1.92f / 24f), ribbon = band.Key >= 24 });
      }
      return result;
    }
    /// <summary>
    /// Packs three indices, each cut to 16 bits, into one value; the order of the vertices matters.
    /// </summary>
    static ulong Key(int[] t, int i) { return (ulong)(ushort)t[i] | ((ulong)(ushort)t[i + 1] << 16) | ((ulong)(ushort)t[i + 2] << 32); }
    /// <summary>
    /// Hides the source renderers and toggles slices instead. Old slices show until revealed, and
    /// ribbon slices show only above evolvingTop. New slices show from age 0.4 once their height
    /// reaches revealedBottom: at age 0.7 that is 1.92 - 2.0*0.5 = 0.92.
    /// </summary>
    public void Sample(float age) {
      float evolvingTop = Mathf.Lerp(.72f, 1.42f, Mathf.Clamp01(age / .4f));
      float revealedBottom = Mathf.Lerp(1.92f, -.08f, Mathf.Clamp01((age - .4f) / .6f));
      VisibleOld = VisibleNew = 0;
      foreach (SkinnedMeshRenderer renderer in sources) {
        renderer.forceRenderingOff = true;
      }
      foreach (View view in views) {
        bool revealed = age >= .4f && view.height >= revealedBottom;
        bool visible = view.evolved ? revealed : !revealed && (!view.ribbon || view.height > evolvingTop);
        view.renderer.enabled = visible && view.source.enabled;
        view.renderer.gameObject.layer = view.source.gameObject.layer;
        if (visible) { if (view.evolved) VisibleNew++; else VisibleOld++; }
      }
    }
    /// <summary>
    /// Gives rendering back to the sources and hides every slice.
    /// </summary>
    public void Stop() {
      foreach (SkinnedMeshRenderer renderer in sources) {
        if (renderer) renderer.forceRenderingOff = false;
      }
      foreach (View view in views) if (view.renderer) view.renderer.enabled = false;
    }
    /// <summary>
    /// Destroys the slice objects but not the cached slice meshes.
    /// </summary>
    public void Destroy() { Stop(); foreach (View view in views) if (view.renderer) UnityEngine.Object.Destroy(view.renderer.gameObject); }
  }
}
