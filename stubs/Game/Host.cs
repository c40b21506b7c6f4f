// Stand-in for the host game's running part (the loader's start, runs, spawning, player input), not its code: what the example and the tests drive.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public enum Button { Primary, Secondary, Utility, Special, Equipment, Jump }

    /// <summary>The local player's controls: pushed into the body's input bank every fixed step while the body lives, starting skills and equipment.</summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class PlayerInput : MonoBehaviour
    {
        public Vector3 aim = Vector3.forward, move;
        public readonly HashSet<Button> held = new HashSet<Button>();

        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            if (!body.healthComponent.alive) return;
            var bank = body.inputBank;
            bank.aimDirection = aim;
            bank.moveVector = move;
            bank.skill1.PushState(held.Contains(Button.Primary));
            bank.skill2.PushState(held.Contains(Button.Secondary));
            bank.skill3.PushState(held.Contains(Button.Utility));
            bank.skill4.PushState(held.Contains(Button.Special));
            bank.jump.PushState(held.Contains(Button.Jump));
            bank.activateEquipment.PushState(held.Contains(Button.Equipment));
            var skills = body.skillLocator;
            Activate(skills.primary, bank.skill1);
            Activate(skills.secondary, bank.skill2);
            Activate(skills.utility, bank.skill3);
            Activate(skills.special, bank.skill4);
            if (bank.activateEquipment.justPressed && body.equipmentSlot) body.equipmentSlot.ExecuteIfReady();
        }

        /// <summary>A held button runs its skill every step; a must-press skill only on the press.</summary>
        static void Activate(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && button.down && (!skill.skillDef.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }
    }

    /// <summary>Keeps the game camera behind its target.</summary>
    public sealed class CameraFollow : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset = new Vector3(0, 2.5f, -6f);
        void LateUpdate() { if (target) transform.position = target.position + offset; }
    }

    /// <summary>The loader's and the game's part: the plug-in's start, content, runs, spawning and the player's input.</summary>
    public sealed class Game
    {
        public const float Frame = 0.02f;
        public BaseUnityPlugin Plugin { get; private set; }
        public CharacterBody Player { get; private set; }
        public HUD Hud { get; private set; }
        public Camera Camera { get; private set; }
        public SurvivorMannequinSlotController Mannequin { get; private set; }
        public LoadoutPanelController.Row SkinRow { get; private set; }
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        public int SelectedSkin { get; private set; }
        PlayerInput Input => Player.GetComponent<PlayerInput>();

        /// <summary>Loads the plug-in from its DLL with the config folder given, loads content and raises onLoad.</summary>
        public static Game Start(string pluginPath, string configFolder, System.Action beforeContent = null)
        {
            var game = new Game { Plugin = Chainloader.Load(pluginPath, configFolder) };
            beforeContent?.Invoke();
            ContentManager.LoadContent();
            return game;
        }

        public static SurvivorDef Survivor(string name) =>
            ContentManager.Loaded.SelectMany(p => p.survivorDefs).First(s => s.name == name);

        void NewScene()
        {
            Engine.ClearScene();
            Enemies.Clear();
            Player = null; Hud = null; Mannequin = null; SkinRow = null;
            PauseManager.isPaused = PauseManager.pauseScreenOpen = false;
            var camera = new GameObject("Main Camera");
            camera.transform.position = new Vector3(0, 2.5f, -6f);
            Camera = camera.AddComponent<Camera>();
            camera.AddComponent<AkAudioListener>();
        }

        /// <summary>The select screen: the survivor's display as the mannequin in the skin, and the loadout's skin row.</summary>
        public void Select(int skin, string survivor = "Obbevan")
        {
            var def = Survivor(survivor);
            var skins = def.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length;
            if (skin < 0 || skin >= skins) throw new System.ArgumentException($"{survivor} has no skin {skin}; its skins are 0-{skins - 1}");
            NewScene();
            SelectedSkin = skin;
            var loadout = new Loadout();
            loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(def.bodyPrefab.name), (uint)skin);
            Mannequin = new GameObject("SurvivorMannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            Mannequin.Show(def, loadout);
            var panel = new GameObject("LoadoutPanel", typeof(RectTransform));
            ((RectTransform)panel.transform).sizeDelta = new Vector2(240, 160);
            SkinRow = LoadoutPanelController.Row.FromSkin(panel.AddComponent<LoadoutPanelController>(), BodyCatalog.FindBodyIndex(def.bodyPrefab.name));
            Engine.Step(Frame);
        }

        /// <summary>A run with the selected skin: ground, a camera, the player's body with its master, inventory and HUD.</summary>
        public void StartRun(string body = "ObbevanBody")
        {
            NewScene();
            var run = new GameObject("Run");
            run.AddComponent<Run>();
            run.AddComponent<GlobalEventManager>();
            Wall(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400)).name = "Ground";
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<Inventory>();
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(body));
            master.teamIndex = TeamIndex.Player;
            Player = master.SpawnBody(Vector3.up * CharacterBody.HalfHeight, Quaternion.identity);
            Player.isPlayerControlled = true;
            Player.skinIndex = (uint)SelectedSkin;
            Player.GetComponent<NetworkIdentity>().hasAuthority = true;
            Player.gameObject.AddComponent<PlayerInput>();
            Camera.gameObject.AddComponent<CameraFollow>().target = Player.transform;
            var hud = new GameObject("HUD", typeof(RectTransform));
            ((RectTransform)hud.transform).sizeDelta = new Vector2(1920, 1080);
            hud.AddComponent<MPEventSystemProvider>().eventSystem = new MPEventSystem();
            var container = new GameObject("MainContainer", typeof(RectTransform));
            var rect = (RectTransform)container.transform;
            rect.SetParent(hud.transform, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            var label = new GameObject("SkillLabel", typeof(RectTransform));
            label.transform.SetParent(container.transform, false);
            var text = label.AddComponent<HGTextMeshProUGUI>();
            text.font = new TMPro.TMP_FontAsset { name = "HUDFont" };
            Hud = hud.AddComponent<HUD>();
            Hud.mainContainer = container;
            Hud.targetBodyObject = Player.gameObject;
            Engine.Step(Frame);
        }

        /// <summary>A Commando body on the team given, standing with its feet at the position.</summary>
        public CharacterBody Spawn(Vector3 feet, float health = 0, TeamIndex team = TeamIndex.Monster)
        {
            var master = Object.Instantiate((GameObject)GameAssets.Load("Prefabs/CharacterMasters/CommandoMonsterMaster")).GetComponent<CharacterMaster>();
            master.teamIndex = team;
            var body = master.SpawnBody(feet + Vector3.up * CharacterBody.HalfHeight, Quaternion.identity);
            if (health > 0) { body.baseMaxHealth = health; body.healthComponent.health = health; }
            Enemies.Add(body);
            return body;
        }

        /// <summary>A box of world geometry.</summary>
        public GameObject Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall");
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        public void Aim(Vector3 direction) => Input.aim = direction.normalized;
        public void Move(Vector3 direction) => Input.move = direction;
        public void Press(Button button) => Input.held.Add(button);
        public void Release(Button button) => Input.held.Remove(button);

        /// <summary>Pressed on the first frame, held, released at the end: one more frame lets the game see the release.</summary>
        public void Hold(Button button, float seconds)
        {
            Press(button);
            Wait(seconds);
            Release(button);
            Engine.Step(Frame);
        }

        public void Wait(float seconds) => Engine.Run(seconds, Frame);

        /// <summary>The game damages the player, as a fall when asked.</summary>
        public void Hurt(float amount, bool fall = false) => Player.healthComponent.TakeDamage(new DamageInfo
        {
            damage = amount, position = Player.corePosition, damageType = fall ? DamageType.FallDamage : DamageType.Generic
        });

        /// <summary>The game offers the player another equipment through a pickup at its feet.</summary>
        public GenericPickupController Pickup(string equipment = "Fruit")
        {
            var pickup = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            pickup.transform.position = Player.footPosition;
            pickup.equipment = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(equipment));
            pickup.AttemptGrant(Player);
            return pickup;
        }
    }
}
