/*
 * Plugin entry point: it binds config values, locates the assets folder beside the plugin
 * assembly, and registers the content pack provider and gameplay event handlers. It also applies
 * every Harmony patch in the assembly. OnDestroy removes each of these registrations in turn.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using System.IO;
using UnityEngine;

namespace BravaRio {
  [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
  [BepInPlugin(GUID, "Obbevan / 死怨", VERSION)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string GUID = "community.overwatch.obbevan", VERSION = "1.1.0";
    public static GameObject BikeProjectile;
    /// <summary>
    /// Absolute path of the assets folder next to the plugin DLL, set in Awake; AttachBike builds
    /// paths from it, so it is empty until Awake runs.
    /// </summary>
    public static string Assets;
    public static BuffDef EvadeHealth, UltimateCredit;
    Harmony harmony;
    public static ConfigEntry<float> OriginalSoundVolume, OriginalMixGain;
    public static EquipmentDef BikeEquipment;
    public static ConfigEntry<int> JudgeStageOneKills;
    void Awake() {
      JudgeStageOneKills = Config.Bind("Skins", "JudgeStageOneKills", 10,
        "Cumulative kills for the first adapted Adjudicator appearance stage.");
      OriginalMixGain = Config.Bind("Audio", "OriginalMixGain", 1.8f,
        "Additional gain for original skill sounds and ultimate voice; respects master/SFX mute.");
      // The saved key is OriginalWeaponVolume, not the field name, and values are held to the 0 to
      // 1 range.
      OriginalSoundVolume = Config.Bind("Audio", "OriginalWeaponVolume", 0.55f,
        new ConfigDescription("Original pistol volume; follows master and SFX volume.", new AcceptableValueRange<float>(0f, 1f)));
      Assets = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
      gameObject.AddComponent<OriginalSoundMixer>(); ContentManager.collectContentPackProviders += Collect;
      GlobalEventManager.onServerDamageDealt += ObbevanSustain.DamageDealt;
      GlobalEventManager.onCharacterDeathGlobal += JudgeSkinReaction.OnDeath;
      CharacterBody.onBodyStartGlobal += JudgeSkinReaction.BodyStarted;
      // Patches every Harmony-annotated class in this assembly; the instance is kept so OnDestroy
      // can remove only these patches.
      harmony = new Harmony(GUID); harmony.PatchAll(typeof(Plugin).Assembly);
    }
    void OnDestroy() {
      ContentManager.collectContentPackProviders -= Collect;
      GlobalEventManager.onServerDamageDealt -= ObbevanSustain.DamageDealt;
      GlobalEventManager.onCharacterDeathGlobal -= JudgeSkinReaction.OnDeath;
      CharacterBody.onBodyStartGlobal -= JudgeSkinReaction.BodyStarted;
      // The null check covers an Awake that stopped before the patches were applied.
      harmony?.UnpatchSelf();
    }
    /// <summary>
    /// Runs while the content manager collects providers and adds a new ObbevanContent on each
    /// call.
    /// </summary>
    void Collect(ContentManager.AddContentPackProviderDelegate add) => add(new ObbevanContent());
  }
}
