/*
 * Short-lived visual effects for bodies whose name token is OBBEVAN_NAME, plus loading of skill
 * icons. A ray fades and shortens a LineRenderer over 0.35 s. An explosion burst reads its effect
 * data one frame late. A bike trail recolours itself every frame from the bike's skin index. Shot
 * visuals travel as networked EffectData: Send packs three flags into genericUInt, and the spawned
 * copy's Start unpacks them into the owner's BlueGunVfx. Icons are padded to squares and cached by
 * slot, and a ground sigil builds a 17 by 17 mesh that follows the terrain and fades after 1.25 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BravaRio
{
/// <summary>
/// Expects a LineRenderer on the same object whose first two positions are already set when Awake
/// runs; those two points become the ray's fixed ends.
/// </summary>
public sealed class BlueRayFade : MonoBehaviour
{
	float age;
	float initialWidth;
	LineRenderer line;
	Color initialStart;
	Color initialEnd;
	Vector3 origin;
	Vector3 endpoint;

	/// <summary>
	/// Width, colours and both endpoints are captured before positionCount goes to 6, because the
	/// SetPosition loop in Sample overwrites them.
	/// </summary>
	void Awake()
	{
		line = GetComponent<LineRenderer>();
		initialWidth = line.widthMultiplier;
		initialStart = line.startColor;
		initialEnd = line.endColor;
		origin = line.GetPosition(0);
		endpoint = line.GetPosition(1);
		line.positionCount = 6;
		Sample(0f);
	}

	public void Sample(float seconds)
	{
		age = seconds;
		// push eases out quadratically over 0.09 s: at age 0.045, age/.09 is 0.5, so push is 1 -
		// 0.25 = 0.75. fade falls linearly to zero at 0.35 s.
		float push = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / .09f), 2f);
		float fade = Mathf.Clamp01(1f - age / .35f);
		// The ray starts at 8% of its length and grows to full reach; with push 0.75, Lerp(.08, 1,
		// .75) places reach 77% of the way to the endpoint.
		Vector3 reach = Vector3.Lerp(origin, endpoint, Mathf.Lerp(.08f, 1f, push));
		// Six evenly spaced points from origin to reach, at fractions 0, 0.2, 0.4, 0.6, 0.8 and 1.
		for (int i = 0; i < 6; i++)
			line.SetPosition(i, Vector3.Lerp(origin, reach, i / 5f));
		// Width and both colour alphas scale by the same fade, so the ray thins and turns
		// transparent together.
		line.widthMultiplier = initialWidth * fade;
		Color a = initialStart, b = initialEnd;
		a.a *= fade;
		b.a *= fade;
		line.startColor = a;
		line.endColor = b;
	}

	void Update()
	{
		// Sample is public, so an outside caller can jump to any age; Update simply advances from
		// whatever age was sampled last.
		Sample(age + Time.deltaTime);
		// Destroyed once fade has reached zero.
		if (age >= .35f) Destroy(gameObject);
	}
}

/// <summary>Delays the burst one frame so the effect data's origin and scale can be applied.</summary>
public sealed class ObbevanExplosionVfx : MonoBehaviour
{
	/// <summary>
	/// Each enable starts a new burst, and OnDisable cancels a pending one so a disabled instance
	/// never bursts later.
	/// </summary>
	void OnEnable() { StartCoroutine(PlayBurst()); }

	IEnumerator PlayBurst()
	{
		yield return null;
		// Outside a run nothing plays.
		if (!Run.instance) yield break;
		EffectComponent component = GetComponent<EffectComponent>();
		float scale = 1f;
		if (component && component.effectData != null)
		{
			transform.position = component.effectData.origin;
			scale = component.effectData.scale;
		}
		// Scale defaults to 1 without effect data. Burst's flag is true only when genericUInt is
		// exactly 7; other values or missing data pass false.
		ObbevanVfx.Burst(transform, scale, component && component.effectData != null && component.effectData.genericUInt == 7u);
		OriginalSoundMixer.Skill(9, transform.position);
	}

	void OnDisable() { StopAllCoroutines(); }
}

public sealed class ObbevanBikeTrail : MonoBehaviour
{
	TrailRenderer trail;

	/// <summary>
	/// Warmup is called before TrailMaterial is read for the new trail, which keeps 0.22 s of
	/// history and tapers to zero width.
	/// </summary>
	void Start()
	{
		ObbevanVfx.Warmup();
		trail = gameObject.AddComponent<TrailRenderer>();
		trail.time = 0.22f;
		trail.startWidth = 0.22f;
		trail.endWidth = 0f;
		trail.minVertexDistance = 0.15f;
		trail.sharedMaterial = ObbevanVfx.TrailMaterial;
		trail.startColor = new Color(0.03f, 0.40f, 1f, 0.8f);
		trail.endColor = new Color(0.10f, 0.80f, 1f, 0f);
	}

	void LateUpdate()
	{
		// BikeFlight is looked up every frame; without it, the colours from Start remain. Skin
		// index 7 tints both colours through JudgePalette with judge set to true.
		BikeFlight bike = GetComponent<BikeFlight>();
		if (trail && bike)
		{
			bool judge = bike.SkinIndex == 7;
			Color bright = new Color(0.03f, 0.40f, 1f, 0.8f), edge = new Color(0.10f, 0.80f, 1f, 0f);
			trail.startColor = JudgePalette.Tint(judge, bright);
			trail.endColor = JudgePalette.Tint(judge, edge);
		}
	}
}

/// <summary>
/// Build makes a template, Send spawns a copy of it carrying packed flags, and each copy's Start
/// forwards the shot to the owner's BlueGunVfx.
/// </summary>
public sealed class ShotPresentation : MonoBehaviour
{
	public static GameObject Prefab;

	/// <summary>
	/// Left inactive so the template's components don't run. DestroyOnTimer removes a spawned copy
	/// after 0.5 s even when Start never destroys it.
	/// </summary>
	public static GameObject Build()
	{
		GameObject go = new GameObject("ObbevanShotPresentation");
		go.SetActive(false);
		go.AddComponent<EffectComponent>();
		go.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
		go.AddComponent<DestroyOnTimer>().duration = 0.5f;
		go.AddComponent<ShotPresentation>();
		return go;
	}

	IEnumerator Start()
	{
		// Outside a run, or when there is no effect data, the object is left for DestroyOnTimer to
		// remove.
		if (RoR2.Run.instance)
		{
			EffectComponent component = GetComponent<EffectComponent>();
			if (component && component.effectData != null)
			{
				EffectData data = component.effectData;
				// The 0.2 s retry window ends well before the 0.5 s timer.
				float deadline = Time.time + 0.2f;
				GameObject owner = null;
				// The owner's networked object may not resolve at once, so retry briefly.
				while (!(owner = data.ResolveNetworkedObjectReference()) && Time.time < deadline) yield return null;
				if (owner)
				{
					CharacterBody body = owner.GetComponent<CharacterBody>();
					// Only bodies with this name token receive the effect; BlueGunVfx is added the
					// first time a shot arrives.
					if (body && body.baseNameToken == "OBBEVAN_NAME")
					{
						BlueGunVfx gun = owner.GetComponent<BlueGunVfx>();
						if (!gun) gun = owner.AddComponent<BlueGunVfx>();
						// Bits unpack as Send packs them: 1 is left, 2 is flash, 4 is electric,
						// and data.start carries the endpoint. For example, left plus electric
						// arrives as 5.
						gun.QueueShot((data.genericUInt & 1u) != 0u, data.start, (data.genericUInt & 2u) != 0u, (data.genericUInt & 4u) != 0u);
					}
				}
				Destroy(gameObject);
			}
		}
	}

	public static void Send(GameObject owner, Vector3 origin, Vector3 endpoint, bool left, bool flash, bool electric = false)
	{
		// The endpoint travels in start. Flags occupy bits 0 to 2, so left with flash packs to 3.
		EffectData data = new EffectData { origin = origin, start = endpoint, genericUInt = (uint)((left ? 1 : 0) | (flash ? 2 : 0) | (electric ? 4 : 0)) };
		data.SetNetworkedObjectReference(owner);
		EffectManager.SpawnEffect(Prefab, data, true);
	}
}

internal static class SkillIcons
{
	/// <summary>
	/// Entries stay for the life of the process; each slot's texture and sprite are created once.
	/// </summary>
	static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

	public static Sprite Get(string slot)
	{
		Sprite existing;
		if (cache.TryGetValue(slot, out existing)) return existing;
		Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
		// Reads icons/<slot>.png under Plugin.Assets. A missing file throws from ReadAllBytes and
		// data that won't decode throws InvalidDataException; neither case is cached, so a later
		// call tries again.
		if (!ImageConversion.LoadImage(source, File.ReadAllBytes(Path.Combine(Plugin.Assets, "icons/" + slot + ".png"))))
			throw new InvalidDataException("Invalid Obbevan icon " + slot);

		// Pad the artwork to a centred square.
		int resolution = Mathf.Max(source.width, source.height);
		Texture2D normalized = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
		// A new Color32 array holds default values with alpha 0, so the whole canvas starts
		// transparent.
		normalized.SetPixels32(new Color32[resolution * resolution]);
		// Example: a 100x60 source gives resolution 100 and is placed at (0, 20), leaving 20
		// transparent rows above and below.
		normalized.SetPixels((resolution - source.width) / 2, (resolution - source.height) / 2, source.width, source.height, source.GetPixels());
		// Passing true frees the CPU-side copy after upload, so the pixels cannot be read back
		// afterwards.
		normalized.Apply(false, true);
		normalized.name = "Obbevan" + slot + "Icon";
		normalized.wrapMode = TextureWrapMode.Clamp;
		normalized.filterMode = FilterMode.Bilinear;
		UnityEngine.Object.Destroy(source);

		Sprite sprite = Sprite.Create(normalized, new Rect(0f, 0f, resolution, resolution), new Vector2(.5f, .5f));
		sprite.name = normalized.name;
		cache.Add(slot, sprite);
		return sprite;
	}
}

/// <summary>
/// Show rebuilds the mesh and the flourish lines on every call; Update then fades them and hides
/// them at 1.25 s.
/// </summary>
public sealed class SpreeGroundSigil : MonoBehaviour
{
	static Material shared;
	static Material red;
	CharacterBody owner;
	Mesh mesh;
	MeshRenderer renderer;
	GameObject surface;
	MaterialPropertyBlock properties;
	LineRenderer[] flourishes;
	float age = 10f;
	public bool Showing { get { return renderer && renderer.enabled; } }

	public void Show(CharacterBody body)
	{
		owner = body;
		// In batch mode only the owner is recorded, so no renderer exists and Showing stays false.
		if (Application.isBatchMode) return;

		// Aim is flattened to horizontal; a nearly vertical aim falls back to world forward.
		Vector3 facing = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized;
		if (facing.sqrMagnitude < .1f) facing = Vector3.forward;
		Vector3 right = Vector3.Cross(Vector3.up, facing);
		Vector3[] vertices = new Vector3[17 * 17];
		Vector2[] coordinates = new Vector2[17 * 17];
		bool[] valid = new bool[17 * 17];
		RaycastHit hit;
		// Probes from 0.2 m above the feet down to 1.1 m. On a miss the grid lies flat just below
		// the feet and no per-vertex raycasts run.
		bool onWorld = Physics.Raycast(body.footPosition + Vector3.up * .2f, Vector3.down, out hit, 1.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
		Vector3 center = onWorld ? hit.point : body.footPosition - Vector3.up * .08f;
		// The surface, mesh, renderer and twelve lines are created once and reused; the blue
		// material is static and shared by every instance.
		if (!surface)
		{
			if (!shared)
			{
				shared = new Material(ObbevanVfx.TrailMaterial);
				shared.name = "ObbevanBlueTigerSigil";
				Texture2D diffuse = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				ImageConversion.LoadImage(diffuse, File.ReadAllBytes(Path.Combine(Plugin.Assets, "tiger-sigil-blue.png")));
				diffuse.wrapMode = TextureWrapMode.Clamp;
				diffuse.filterMode = FilterMode.Bilinear;
				diffuse.name = "ObbevanBlueTigerTexture";
				shared.mainTexture = diffuse;
			}
			surface = new GameObject("SpreeTigerGroundSigil");
			surface.layer = 0;
			surface.transform.SetParent(transform, false);
			surface.AddComponent<MeshFilter>().sharedMesh = mesh = new Mesh();
			renderer = surface.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = shared;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			properties = new MaterialPropertyBlock();
			flourishes = new LineRenderer[12];
			for (int i = 0; i < 12; i++)
			{
				flourishes[i] = BlueGunVfx.Line(transform, "TigerSigilFlourish", .075f);
				flourishes[i].positionCount = 5;
				flourishes[i].endWidth = 0f;
			}
		}
		if (JudgePalette.IsJudge(owner))
		{
			// The red material is cloned from the blue one the first time it is needed, and only
			// its texture is replaced.
			if (!red)
			{
				red = new Material(shared);
				Texture2D diffuse = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				ImageConversion.LoadImage(diffuse, File.ReadAllBytes(Path.Combine(Plugin.Assets, "tiger-sigil-red.png")));
				diffuse.wrapMode = TextureWrapMode.Clamp;
				red.mainTexture = diffuse;
			}
			renderer.sharedMaterial = red;
		}
		else renderer.sharedMaterial = shared;
		for (int z = 0; z < 17; z++) for (int x = 0; x < 17; x++)
			{
				int index = z * 17 + x;
				coordinates[index] = new Vector2(x / 16f, z / 16f);
				// The grid spans 4.8 m around the centre: a uv of 0 lies 2.4 m back or left, and a
				// uv of 1 lies 2.4 m forward or right.
				Vector3 point = center + right * ((coordinates[index].x - .5f) * 4.8f) + facing * ((coordinates[index].y - .5f) * 4.8f);
				if (!onWorld) { vertices[index] = point; valid[index] = true; continue; }
				RaycastHit surfaceHit;
				// A vertex stays invalid when its ray misses or hits a slope steeper than about 69
				// degrees (normal.y at most .35). Valid vertices sit 3.5 cm out along the normal.
				if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out surfaceHit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && surfaceHit.normal.y > .35f)
				{
					vertices[index] = surfaceHit.point + surfaceHit.normal * .035f; valid[index] = true;
				}
			}
		List<int> triangles = new List<int>();
		for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++)
			{
				// A cell is drawn only when all four corners are valid and their heights differ by
				// at most 0.8 m, so the sigil does not stretch across ledges.
				int a = z * 17 + x, b = a + 1, c = a + 17, d = c + 1;
				if (!valid[a] || !valid[b] || !valid[c] || !valid[d]) continue;
				float high = Mathf.Max(vertices[a].y, vertices[b].y, vertices[c].y, vertices[d].y);
				if (high - Mathf.Min(vertices[a].y, vertices[b].y, vertices[c].y, vertices[d].y) <= .8f) triangles.AddRange(new[] { a, c, b, b, c, d });
			}
		for (int i = 0; i < 12; i++)
		{
			// Twelve spokes at 30 degree steps; each line runs from 1.70 m to 2.78 m out and
			// zigzags through alternating sideways offsets.
			float angle = i * Mathf.PI / 6f;
			Vector3 direction = right * Mathf.Cos(angle) + facing * Mathf.Sin(angle);
			Vector3 lateral = Vector3.Cross(Vector3.up, direction);
			for (int p = 0; p < 5; p++)
			{
				Vector3 point = center + direction * (1.70f + p * .27f) + lateral * (p % 2 == 0 ? .08f : -.16f);
				if (onWorld)
				{
					RaycastHit surfaceHit;
					if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out surfaceHit, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) point = surfaceHit.point + surfaceHit.normal * .04f;
				}
				flourishes[i].SetPosition(p, point);
			}
			flourishes[i].enabled = false;
		}
		// Vertices are in world space, so the surface is unparented and reset to identity;
		// otherwise the body's movement would drag the sigil along with it.
		surface.transform.SetParent(null, true);
		surface.transform.position = Vector3.zero;
		surface.transform.rotation = Quaternion.identity;
		surface.transform.localScale = Vector3.one;
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.uv = coordinates;
		mesh.triangles = triangles.ToArray();
		mesh.colors = Array.ConvertAll(vertices, v => Color.white);
		mesh.RecalculateBounds();
		age = 0f;
		// With no drawable cell the renderer stays off, and Update returns immediately.
		renderer.enabled = triangles.Count > 0;
		Update();
	}

	void Update()
	{
		if (!renderer || !renderer.enabled) return;
		age += Time.deltaTime;
		// Alpha ramps up over 0.09 s, holds, then falls across the 0.65 s ending at 1.25 s, scaled
		// by 0.38. At age 0.9: min(1, 0.35/0.65 = 0.54) × 0.38 ≈ 0.20.
		float alpha = Mathf.Min(Mathf.Clamp01(age / .09f), Mathf.Clamp01((1.25f - age) / .65f)) * .38f;
		// The property block sets the tint on this renderer alone, leaving the shared material
		// unchanged.
		properties.SetColor("_TintColor", new Color(1f, 1f, 1f, alpha));
		renderer.SetPropertyBlock(properties);
		foreach (LineRenderer beam in flourishes)
		{
			beam.startColor = JudgePalette.Tint(owner, new Color(.03f, .65f, 1f, alpha * .7f));
			beam.endColor = JudgePalette.Tint(owner, new Color(.02f, .40f, 1f, 0f));
			if (age >= 1.25f) beam.enabled = false;
		}
		if (age >= 1.25f) renderer.enabled = false;
	}

	void OnDisable()
	{
		if (renderer) renderer.enabled = false;
		if (flourishes != null) foreach (LineRenderer beam in flourishes) if (beam) beam.enabled = false;
	}

	void OnDestroy()
	{
		// The surface is unparented in Show and would otherwise outlive this component; the
		// runtime-created mesh also needs an explicit Destroy.
		if (surface) Destroy(surface); if (mesh) Destroy(mesh);
	}
}
}
