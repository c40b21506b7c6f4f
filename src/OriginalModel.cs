/*
 * Loads a custom binary skinned model into a Unity hierarchy and builds one SkinnedMeshRenderer
 * and material per part. It also keeps static caches so later bikes can be attached as plain
 * static meshes. Load parses the file, wires up the bones, computes shared bind poses, and sets up
 * surfaces and the decal atlas through Texture, ConfigureSurface and ConfigureDecal. On its first
 * success it bakes the bike parts into the default bike cache. AttachBike places those baked
 * meshes under any parent, and the first time skin 7 is asked for it loads the "7" skin directory
 * to fill the second cache. None of these static caches is cleared here, so every caller shares
 * their meshes, materials and textures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;

namespace BravaRio {
  public sealed class OriginalModel : MonoBehaviour {
    /// <summary>
    /// Baked bike meshes and their materials, filled in step so index i of a mesh list pairs with
    /// index i of the matching material list; the judge pair comes from a load of a directory named
    /// "7".
    /// </summary>
    private static readonly List<Mesh> judgeBikeMeshes = new();
    private static readonly List<Material> judgeBikeMaterials = new();
    private static readonly List<Mesh> bikeMeshes = new();
    private static readonly List<Material> bikeMaterials = new();
    /// <summary>
    /// Atlases whose alpha has already been replaced by the decal mask, keyed by texture instance.
    /// </summary>
    private static readonly HashSet<Texture2D> coveredAtlases = new();
    /// <summary>
    /// Loaded textures keyed by full path, so different relative paths to the same file share one
    /// Texture2D.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new();
    public Transform[] bones;
    /// <summary>
    /// The 2x2 size is only a placeholder because LoadImage resizes the texture to the image, and
    /// mipmaps are kept. A file that fails to decode throws before it is cached, so a later call
    /// tries it again.
    /// </summary>
    internal static Texture2D Texture(string path) {
      path = Path.GetFullPath(path);
      if (!textures.TryGetValue(path, out Texture2D t)) {
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path)))
          throw new InvalidDataException("Invalid texture " + path);
        t.name = Path.GetFileName(path);
        textures.Add(path, t);
      }
      return t;
    }
    public static int CachedBikeParts => bikeMeshes.Count;
    /// <summary>
    /// Wall time of the most recent AttachBike call, including any one-time judge cache build.
    /// </summary>
    public static double LastBikeBuildMilliseconds { get; private set; }
    /// <summary>
    /// Builds one MeshFilter and MeshRenderer child per cached part under parent, sharing the baked
    /// meshes rather than copying them. Skin 7 draws from the judge cache and every other value
    /// uses the default cache, so no parts are added until a Load has filled that cache; skin 7
    /// also needs bikeMaterials[0] for its shader.
    /// </summary>
    public static void AttachBike(Transform parent, int skin = 0) {
      var clock = Stopwatch.StartNew();
      if (skin == 7 && judgeBikeMeshes.Count == 0) {
        var scratch = new GameObject("JudgeBikeCacheBuilder");
        // The scratch root is inactive so the temporary model is never drawn; Load fills the judge
        // cache because the directory's last name is "7".
        scratch.SetActive(false);
        var judge = Load(scratch.transform, Path.Combine(Plugin.Assets, "skins/7"), bikeMaterials[0].shader);
        // Only the baked bike meshes and the bike materials are kept; the rest of the scratch load goes.
        foreach (var renderer in judge.renderers) {
          // Destroys the skinned source meshes only, since the cache holds separate baked copies;
          // bike materials survive because the judge cache references them.
          Destroy(renderer.sharedMesh);
          if (!judge.bike.Contains(renderer)) Destroy(renderer.sharedMaterial);
        }
        Destroy(scratch);
      }
      var sourceMeshes = skin == 7 ? judgeBikeMeshes : bikeMeshes;
      var sourceMaterials = skin == 7 ? judgeBikeMaterials : bikeMaterials;
      for (int i = 0; i < sourceMeshes.Count; i++) {
        var part = new GameObject("CachedBike" + i);
        // Passing false gives the part an identity local transform, so it sits at the parent's
        // origin.
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = sourceMeshes[i];
        part.AddComponent<MeshRenderer>().sharedMaterial =
          ObbevanSkins.MaterialFor(sourceMaterials[i], i, skin);
      }
      LastBikeBuildMilliseconds = clock.Elapsed.TotalMilliseconds;
    }
    private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// Strings are an Int32 byte count followed by that many UTF-8 bytes; a count outside 0..4096
    /// throws before any bytes are read.
    /// </summary>
    private static string ReadString(BinaryReader r) {
      int length = r.ReadInt32();
      if (length < 0 || length > 4096) throw new InvalidDataException("Invalid string");
      return Encoding.UTF8.GetString(r.ReadBytes(length));
    }
    /// <summary>
    /// Touches only properties the shader declares, so these setters work with any shader.
    /// </summary>
    private static void Float(Material material, string property, float value) {
      if (material.HasProperty(property)) material.SetFloat(property, value);
    }
    /// <summary>
    /// Part id 10 gets the weakest, broadest highlight (strength 0.08, exponent 16), part 9 the
    /// strongest (0.25, exponent 24), and all others 0.18 at 24; emission and normal strength are
    /// set to zero.
    /// </summary>
    private static void ConfigureSurface(Material material, int part) {
      Float(material, "_EmPower", 0f);
      Float(material, "_NormalStrength", 0f);
      Float(material, "_DiffuseBoost", 1f);
      Float(material, "_RimStrength", 0.08f);
      Float(material, "_SpecularStrength", part == 10 ? 0.08f : part == 9 ? 0.25f : 0.18f);
      Float(material, "_SpecularExponent", part == 10 ? 16f : 24f);
      if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
      if (material.HasProperty("_SpecularColor"))
        material.SetColor("_SpecularColor", new Color(0.18f, 0.18f, 0.18f));
      if (material.HasProperty("_SpecularTint")) material.SetColor("_SpecularTint", Color.white);
    }
    /// <summary>
    /// Requires the material's main texture to be a live Texture2D and a bike-decal-mask.png of the
    /// same size in directory. The mask's red channel becomes the atlas alpha pixel by pixel, and
    /// the cutout is then switched on through the shader's own Toggle keyword.
    /// </summary>
    internal static void ConfigureDecal(Material material, string directory) {
      if (material.mainTexture is not Texture2D atlas || !atlas)
        throw new InvalidDataException("Missing motorcycle decal atlas");
      // Each atlas gets its alpha rewritten only once; it is marked covered only after the mask is
      // applied, so a shared atlas is not reprocessed and a failed one is tried again.
      if (!coveredAtlases.Contains(atlas)) {
        // A linear texture without mipmaps; the finally block destroys it whether or not the copy
        // succeeds.
        var coverage = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
        try {
          ImageConversion.LoadImage(coverage,
            File.ReadAllBytes(Path.Combine(directory, "bike-decal-mask.png")));
          if (coverage.width != atlas.width || coverage.height != atlas.height)
            throw new InvalidDataException("Decal coverage size mismatch");
          var colors = atlas.GetPixels32();
          var masks = coverage.GetPixels32();
          for (int i = 0; i < colors.Length; i++) colors[i].a = masks[i].r;
          atlas.SetPixels32(colors);
          // Regenerates mipmaps from the new pixels and leaves the atlas readable.
          atlas.Apply(true, false);
          coveredAtlases.Add(atlas);
        } finally {
          Destroy(coverage);
        }
      }
      Float(material, "_EnableCutout", 1f);
      Float(material, "_DecalLayer", 1f);
      bool resolved = false;
      var shader = material.shader;
      // Scans the shader for the _EnableCutout property and enables the keyword named in its
      // Toggle attribute. For "Toggle(ABC)", which is 11 characters long, Substring(7, 3) yields
      // "ABC". Setting the float alone does not enable the keyword, and a shader without such an
      // attribute throws.
      for (int i = 0; i < shader.GetPropertyCount(); i++) {
        if (shader.GetPropertyName(i) != "_EnableCutout") continue;
        foreach (var attribute in shader.GetPropertyAttributes(i)) {
          if (!attribute.StartsWith("Toggle(") || !attribute.EndsWith(")")) continue;
          material.EnableKeyword(attribute.Substring(7, attribute.Length - 8));
          resolved = true;
        }
      }
      if (!resolved) throw new InvalidDataException("Cutout shader toggle was not resolved");
      material.SetOverrideTag("RenderType", "TransparentCutout");
      // 2450 is Unity's AlphaTest queue, which matches the TransparentCutout tag.
      material.renderQueue = 2450;
    }
    /// <summary>
    /// Builds the model from Obbevan.shmesh in assetDirectory under parent and returns its
    /// component, with bike and weapon parts hidden. The file is read in order: magic value, bone
    /// and part counts, each bone, then each part. A bad count, index or leftover byte throws
    /// InvalidDataException.
    /// </summary>
    public static OriginalModel Load(Transform parent, string assetDirectory, Shader shader) {
      var root = new GameObject("ObbevanOriginalModel");
      root.transform.SetParent(parent, false);
      var model = root.AddComponent<OriginalModel>();
      using (var reader = new BinaryReader(
        File.OpenRead(Path.Combine(assetDirectory, "Obbevan.shmesh")))) try {
        if (reader.ReadUInt32() != 0x314D4853u) throw new InvalidDataException("Invalid Obbevan model");
        int boneCount = reader.ReadInt32(), partCount = reader.ReadInt32();
        if (boneCount < 1 || boneCount > 1024 || partCount < 1 || partCount > 64)
          throw new InvalidDataException("Invalid model count");
        model.bones = new Transform[boneCount]; var parentIndices = new int[boneCount];
        for (int i = 0; i < boneCount; i++) {
          // Each bone record holds a name, a parent index, a position, a rotation as x, y, z, w,
          // and a scale. Every bone first goes under the root so that parents can refer to bones
          // read later.
          var bone = new GameObject(ReadString(reader)).transform; parentIndices[i] = reader.ReadInt32();
          bone.SetParent(root.transform, false);
          bone.localPosition = ReadVector(reader);
          bone.localRotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle(), reader.ReadSingle());
          bone.localScale = ReadVector(reader); model.bones[i] = bone;
        }
        for (int i = 0; i < boneCount; i++) {
          // A negative parent leaves the bone directly under the root; self-parenting and
          // out-of-range indices throw.
          if (parentIndices[i] < 0) continue;
          if (parentIndices[i] >= boneCount || parentIndices[i] == i)
            throw new InvalidDataException("Invalid bone parent");
          model.bones[i].SetParent(model.bones[parentIndices[i]], false);
        }
        // Computed once the hierarchy is final, so each pose maps root-space vertices into that
        // bone's space; every part shares this array and the full bone list.
        var bindPoses = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
          bindPoses[i] = model.bones[i].worldToLocalMatrix * root.transform.localToWorldMatrix;
        for (int part = 0; part < partCount; part++) {
          // Each part record holds id, vertex count, index count and texture file name (empty for
          // none). Planar arrays follow: all positions, all normals, all UVs, four bone indices
          // per vertex, four weights per vertex, then the triangle indices.
          int id = reader.ReadInt32(), vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
          string texture = ReadString(reader);
          // The 65535 cap keeps vertices within the mesh's default 16-bit index format, and
          // indices must form whole triangles.
          if (vertexCount < 1 || vertexCount > 65535 || indexCount < 0 || indexCount > 1000000 ||
              indexCount % 3 != 0) throw new InvalidDataException("Invalid mesh size");
          var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
          var uv = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
          var triangles = new int[indexCount];
          for (int i = 0; i < vertexCount; i++) vertices[i] = ReadVector(reader);
          for (int i = 0; i < vertexCount; i++) normals[i] = ReadVector(reader);
          for (int i = 0; i < vertexCount; i++)
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
          for (int i = 0; i < vertexCount; i++) {
            weights[i].boneIndex0 = reader.ReadInt32(); weights[i].boneIndex1 = reader.ReadInt32();
            weights[i].boneIndex2 = reader.ReadInt32(); weights[i].boneIndex3 = reader.ReadInt32();
          }
          for (int i = 0; i < vertexCount; i++) {
            weights[i].weight0 = reader.ReadSingle(); weights[i].weight1 = reader.ReadSingle();
            weights[i].weight2 = reader.ReadSingle(); weights[i].weight3 = reader.ReadSingle();
          }
          for (int i = 0; i < indexCount; i++) {
            triangles[i] = reader.ReadInt32();
            if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Invalid triangle");
          }
          var mesh = new Mesh { name = "ObbevanPart" + id, vertices = vertices, normals = normals, uv = uv,
            triangles = triangles, boneWeights = weights, bindposes = bindPoses };
          mesh.RecalculateBounds();
          var partObject = new GameObject(mesh.name); partObject.transform.SetParent(root.transform, false);
          var renderer = partObject.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = mesh;
          renderer.bones = model.bones; renderer.rootBone = model.bones[0];
          // Fixed bounds, 5 units across and centred one unit up; updateWhenOffscreen keeps the
          // part skinned while it is off screen.
          renderer.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(5f, 5f, 5f));
          renderer.updateWhenOffscreen = true;
          var material = new Material(shader) { name = "ObbevanMaterial" + id, color = Color.white };
          if (texture.Length > 0)
            material.mainTexture = Texture(Path.Combine(assetDirectory, texture));
          ConfigureSurface(material, id);
          // Only part id 1 is a decal, and ConfigureDecal throws if that part has no texture.
          if (id == 1) ConfigureDecal(material, assetDirectory);
          renderer.sharedMaterial = material; model.renderers.Add(renderer);
          // Ids up to 3 are bike parts and ids 5, 6, 12 and 13 are weapons. Both groups start
          // disabled and are listed so callers can switch them on, while every part also goes into
          // renderers.
          if (id <= 3) {
            model.bike.Add(renderer);
            renderer.enabled = false;
          } else if (id == 5 || id == 6 || id == 12 || id == 13) {
            model.weapons.Add(renderer);
            renderer.enabled = false;
          }
        }
        // The whole file must be consumed, so extra bytes throw.
        if (reader.BaseStream.Position != reader.BaseStream.Length)
          throw new InvalidDataException("Trailing model data");
      } catch {
        // A failed load takes its partly built root with it.
        Destroy(root);
        throw;
      }
      // Whichever model loads first supplies the default bike cache. BakeMesh writes the current
      // pose into a fresh mesh, and the cache shares the material reference.
      if (bikeMeshes.Count == 0)
        foreach (var renderer in model.bike) {
          var cached = new Mesh { name = "ObbevanCachedBike" };
          renderer.BakeMesh(cached);
          bikeMeshes.Add(cached);
          bikeMaterials.Add(renderer.sharedMaterial);
        }
      // A load from a directory named "7" also fills the judge cache once; AttachBike relies on
      // this for skin 7.
      if (new DirectoryInfo(assetDirectory).Name == "7" && judgeBikeMeshes.Count == 0)
        foreach (var renderer in model.bike) {
          var cached = new Mesh { name = "JudgeCachedBike" };
          renderer.BakeMesh(cached);
          judgeBikeMeshes.Add(cached);
          judgeBikeMaterials.Add(renderer.sharedMaterial);
        }
      return model;
    }
    /// <summary>
    /// Renderers of every part, plus the subsets for bike and weapon parts, in file order.
    /// </summary>
    public readonly List<SkinnedMeshRenderer> renderers = new(),
      bike = new(), weapons = new();
  }
}
