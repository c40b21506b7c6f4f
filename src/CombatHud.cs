/*
 * Shows a centered overlay while the "Body" machine is in SpreeState or JoyrideState, or the
 * "Weapon" machine is in an ExecutionVolley that has not fired yet. The overlay has a countdown
 * ring, a seconds label, a vertical charge bar, shot stocks and two key-hint labels. Update reads
 * whichever of these states is active each frame and builds the overlay lazily under the matching
 * HUD's main container. It derives the ring fill, timer text and bar value from that state's
 * clocks and from CombatController.charge. FillAmount, StatusText and DrawCount publicly expose
 * the last drawn values.
 */
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BravaRio
{
    public sealed class CombatHud : MonoBehaviour
    {
        private CharacterBody body;
        private CombatController combat;
        private EntityStateMachine bodyMachine;
        private EntityStateMachine weaponMachine;
        private HUD hud;
        private GameObject root;
        private ObbevanTimerRing ring;
        private HGTextMeshProUGUI timer, left, right;
        private ObbevanChargeBar charge;
        private ObbevanSpreeStocks stocks;

        public string StatusText { get; private set; }
        public float FillAmount { get; private set; }
        public int DrawCount { get; private set; }
        /// <summary>
        /// Counts down in unscaled seconds. The hint labels are rebuilt only when it reaches zero,
        /// after which it resets to 0.1, so localization and glyph lookups run about ten times a
        /// second rather than every frame.
        /// </summary>
        private float labelClock;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            combat = GetComponent<CombatController>();
            var machines = GetComponents<EntityStateMachine>();
            // A machine with no matching customName leaves its field null, and Update then treats
            // that machine as having no relevant state.
            bodyMachine = machines.FirstOrDefault(m => m.customName == "Body");
            weaponMachine = machines.FirstOrDefault(m => m.customName == "Weapon");
        }

        /// <summary>
        /// True only for the locally controlled, living player body during a run, and false while
        /// paused. A missing body or controller also makes it false.
        /// </summary>
        public bool Visible => body && combat && Run.instance && body.isPlayerControlled &&
                               body.healthComponent.alive && Util.HasEffectiveAuthority(gameObject) &&
                               !PauseManager.isPaused && !PauseManager.PauseScreenIsOpen();

        private HGTextMeshProUGUI Text(string name, Vector2 position, Vector2 size)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(root.transform, false);
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position; rect.sizeDelta = size;
            var text = obj.AddComponent<HGTextMeshProUGUI>();
            text.fontSize = 18f; text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false; text.color = Color.white;
            // Copies the font and sprite asset from the first text already in the HUD so these
            // labels match it. If none is found, the TextMeshPro defaults stay.
            var native = hud.GetComponentInChildren<HGTextMeshProUGUI>();
            if (native) { text.font = native.font; text.spriteAsset = native.spriteAsset; }
            return text;
        }

        private void Build()
        {
            // Picks the HUD that follows this body. If there is none yet, root stays null and
            // Update calls Build again on the next frame that needs the overlay.
            hud = HUD.readOnlyInstanceList.FirstOrDefault(h => h.targetBodyObject == gameObject);
            if (!hud) return;
            root = new GameObject("ObbevanReticleSkillHUD", typeof(RectTransform));
            // Parented to the HUD rather than to this object, which is why OnDestroy destroys it
            // explicitly.
            var rect = (RectTransform)root.transform; rect.SetParent(hud.mainContainer.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.sizeDelta = new Vector2(600, 240);
            rect.anchoredPosition = Vector2.zero;
            var ringObj = new GameObject("WhiteCountdownRing", typeof(RectTransform));
            ringObj.transform.SetParent(root.transform, false);
            ((RectTransform)ringObj.transform).sizeDelta = new Vector2(80, 80);
            ring = ringObj.AddComponent<ObbevanTimerRing>();
            ring.raycastTarget = false;
            timer = Text("Seconds", new Vector2(0, -52f), new Vector2(100, 28));
            var chargeObj = new GameObject("VerticalCharge", typeof(RectTransform));
            chargeObj.transform.SetParent(root.transform, false);
            charge = chargeObj.AddComponent<ObbevanChargeBar>();
            charge.raycastTarget = false;
            charge.rectTransform.sizeDelta = new Vector2(20f, 256f);
            charge.rectTransform.anchoredPosition = new Vector2(110f, 0f);
            var stockObj = new GameObject("SpreeShots", typeof(RectTransform));
            stockObj.transform.SetParent(root.transform, false);
            stocks = stockObj.AddComponent<ObbevanSpreeStocks>(); stocks.raycastTarget = false;
            stocks.rectTransform.sizeDelta = new Vector2(90, 30f);
            left = Text("PrimaryBinding", new Vector2(-235f, 0f), new Vector2(240f, 40f));
            right = Text("SecondaryEquipmentBinding", new Vector2(235, 0f), new Vector2(240f, 40f));
            // The hint labels use 15 instead of the 18 that Text sets.
            left.fontSize = right.fontSize = 15f;
        }

        /// <summary>
        /// Resolves an input action to its glyph string through the HUD's event system. It is
        /// called only after Update has confirmed hud is set.
        /// </summary>
        private string Key(string action) =>
            Glyphs.GetGlyphString(hud.GetComponent<MPEventSystemProvider>().eventSystem, action, Rewired.AxisRange.Full);

        private void Update()
        {
            if (!body || !combat) return;
            var spree = bodyMachine ? bodyMachine.state as SpreeState : null;
            var joyride = bodyMachine ? bodyMachine.state as JoyrideState : null;
            var execution = weaponMachine ? weaponMachine.state as ExecutionVolley : null;
            // The execution counts only while it is still charging. Once fired, the overlay drops
            // it.
            bool executionCharging = execution is { Fired: false };
            bool show = Visible && (spree != null || joyride != null || executionCharging);
            // Built only once something needs showing, so bodies that never enter these states
            // create no UI.
            if (!root
                && show) Build();
            if (!root) return;
            // If the HUD was destroyed or now follows another body, the overlay is dropped. The
            // next frame that shows it rebuilds it against the current HUD.
            if (!hud || hud.targetBodyObject != gameObject) { Destroy(root); return; }
            root.SetActive(show);
            if (!show) return;
            DrawCount++;
            // When neither spree nor joyride is active, show implies executionCharging, so execution
            // is non-null here.
            float cooldown = spree != null
                ? Mathf.Max(0f, spree.Remaining - spree.PhaseAge)
                : joyride != null
                    ? joyride.Charging ? Mathf.Max(0f, JoyrideState.MaxAirChargeDuration - joyride.ChargeAge)
                                       : Mathf.Max(0f, 6f - joyride.Elapsed)
                    : Mathf.Max(0f, 1.5f - execution.ChargeAge);
            float full = spree != null ? 8f
                : joyride is { Charging: false } ? 6f : 1.5f;
            // Worked example: a spree with Remaining 5 and PhaseAge 1 gives 4 of 8, a fill of 0.5
            // and "4.0s". An execution charged for 0.6s gives 0.9 of 1.5, a fill of 0.6 and
            // "0.9s". The clamp keeps the fill within 0 to 1 whatever the ratio.
            float value = Mathf.Clamp01(cooldown / full);
            FillAmount = value;
            ring.SetProgress(value, spree != null);
            timer.text = cooldown.ToString("0.0") + "s";
            StatusText = timer.text;
            // The bar is visible only while something charges, but its value is written every
            // frame: joyride supplies its own LaunchCharge, and otherwise the controller's
            // execution charge is used.
            bool charging = joyride is { Charging: true } || executionCharging;
            charge.gameObject.SetActive(charging);
            charge.SetProgress(joyride != null ? joyride.LaunchCharge : combat.charge);
            stocks.rectTransform.anchoredPosition = new Vector2(0f, -63f);
            // During a spree the stock row sits at -63 under the ring, so the seconds label moves
            // down to -105 to clear it.
            timer.rectTransform.anchoredPosition = new Vector2(0f, spree != null ? -105f : -52f);
            stocks.gameObject.SetActive(spree != null);
            // A spree allows three shots: Uses 1 shows 2 stocks, and more than three uses floors
            // at 0.
            if (spree != null) { int remainingShots = Mathf.Max(0, 3 - spree.Uses); stocks.SetCount(remainingShots); }
            // Unscaled time keeps the refresh ticking when game time is slowed.
            labelClock -= Time.unscaledDeltaTime;
            if (labelClock > 0f) return;
            labelClock = 0.1f;
            if (spree != null)
            {
                left.text = Language.GetString("OBBEVAN_HINT_RUSH") + "  " + Key("PrimarySkill");
                right.text = Key("SecondarySkill") + "  " + Language.GetString("OBBEVAN_HINT_BURST");
            }
            else if (joyride != null)
            {
                // While charging the hint says release, while airborne it says hold, and when
                // grounded or without a motor it says throw.
                left.text = Language.GetString(joyride.Charging ? "OBBEVAN_HINT_RELEASE"
                    : (body.characterMotor && !body.characterMotor.isGrounded) ? "OBBEVAN_HINT_HOLD" : "OBBEVAN_HINT_THROW")
                    + "  " + Key("PrimarySkill");
                right.text = Key("Equipment") + "  " + Language.GetString("OBBEVAN_HINT_THROW");
            }
            else
            {
                left.text = Language.GetString("OBBEVAN_HINT_HOLD") + "  " + Key("SecondarySkill");
                right.text = Key("SecondarySkill") + "  " + Language.GetString("OBBEVAN_HINT_RELEASE");
            }
        }

        /// <summary>
        /// Hides without destroying, and Update reactivates the overlay on the next frame that
        /// shows it.
        /// </summary>
        private void OnDisable() { if (root) root.SetActive(false); }
        /// <summary>
        /// Root lives under the HUD, so without this it would outlive the body.
        /// </summary>
        private void OnDestroy() { if (root) Destroy(root); }
    }
}
