/*
 * Binds the authored canvas hierarchy to the rhythm game and animates its menu, battle, pause and
 * results screens. Build resolves every named child through Require, caches authored colors and
 * rest transforms, wires button callbacks, and only then sets IsBound; public entry points return
 * early while IsBound is false. During play the controller pushes a RhythmCombatSnapshot into
 * Render each frame, and serial counters on the snapshot are compared with last-seen copies so
 * each miss, judgement or combo change fires its feedback once. When concertGraphic is assigned,
 * presentation, defeat and captions go through it and the arena art stays hidden; otherwise the
 * arena graphics are animated here. Fades never overwrite authored colors: they scale each cached
 * color's alpha, so any fade can be reversed exactly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine; using UnityEngine.Rendering; using UnityEngine.Rendering.Universal; using RectTransform = UnityEngine.RectTransform;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Binds the authored EchoesUI Canvas to the playable rhythm runtime. Broken authoring is reported precisely and the UI is kept disabled.
/// </summary>
public sealed class GameUI : MonoBehaviour
{
    /// <summary>
    /// Root searched for the artboard path; Build throws, logs and disables this component and its
    /// owner when it is unassigned.
    /// </summary>
    public Canvas authoredCanvas;
    /// <summary>
    /// Its alpha is forced to GameplayOverlayAlpha on every bound Render and zeroed by
    /// ResetRuntimeUI; the object is deactivated whenever its alpha is zero.
    /// </summary>
    public Image gameplayDimmingOverlay;
    /// <summary>
    /// Selects the concert presentation: when assigned, Render, defeat, captions and enemy
    /// hit-testing use it and the arena enemy, hands and atmosphere are hidden.
    /// </summary>
    public ResonanceConcertGraphic concertGraphic;
    /// <summary>
    /// When assigned, the menu Update hides the dust atmosphere and calls PresentMenu each frame
    /// instead of animating that atmosphere.
    /// </summary>
    public ResonanceConcertGraphic menuConcertGraphic;
    public TMP_Text concertCaption;
    [Tooltip("Runtime cursor mirrors the Player Settings defaultCursor asset and uses its configured top-left hotspot.")]
    public Texture2D gameplayCursor;
    public TMP_FontAsset fontAsset;
    public TMP_Text scoreText;
    public TMP_Text sliderText;
    public Slider levelSlider;
    /// <summary>
    /// Public, yet ResetRuntimeUI sets it to null and Build reassigns it from the "Cathedral -
    /// battle" child of the artboard.
    /// </summary>
    public GameObject gameUI;
    public GameObject pauseUI;
    private const float ConcertCaptionFadeSeconds = 0.28f;
    private const float ConcertFinaleCaptionSeconds = 5.8f;
    private const float GameplayOverlayAlpha = 0.75f;
    /// <summary>
    /// Failure progress below this fraction shows the first failure caption; the remainder of the
    /// timeline shows the last caption.
    /// </summary>
    private const float ConcertCaptionSwitchFraction = 0.48f;
    /// <summary>
    /// The HUD pull toward the cookie starts at 12% of failure progress and completes at 86%,
    /// smoothstepped in between.
    /// </summary>
    private const float ConcertHudPullStart = 0.12f;
    private const float ConcertHudPullEnd = 0.86f;
    /// <summary>
    /// Normalized cookie centre with x measured from the left and y measured from the top, as
    /// GetTransitionFocal and AnimateConcertHudPull both read it.
    /// </summary>
    private const float ConcertCookieNormalizedX = 0.5f;
    private const float ConcertCookieNormalizedY = 0.47f;
    /// <summary>
    /// Length of the count-in: battles start presenting at SongTime -3.6, and the three intro
    /// captions split this span.
    /// </summary>
    private const float ConcertIntroSeconds = 3.6f;
    private const float ArtboardWidth = 1920f;
    private const float ArtboardHeight = 1080f;
    /// <summary>
    /// Multiplied by ArtboardHeight it gives the void transition radius, 0.11 × 1080 = 118.8 design
    /// pixels.
    /// </summary>
    private const float VoidRadiusNormalized = 0.11f;
    /// <summary>
    /// Separate fixed radius used by the cookie hit-test in ContainsEnemy and as extra vertical
    /// offset for judgement labels.
    /// </summary>
    private const float VoidRadiusPixels = 76.98376f;
    private const string IntroHungryCaption = "THE COOKIE IS HUNGRY";
    private const string IntroFeedCaption = "FEED THE VOID";
    private const string IntroBeatCaption = "STAY ON BEAT";
    private const string VictoryCaption = "THE COOKIE HAS BEEN FED";
    private const string FailureFirstCaption = "YOU ARE THE SNACK";
    private const string FailureLastCaption = "CONSUMED";
    private const float TrackHoverBlend = 0.15f;
    private const float TrackPressBlend = 0.22f;
    private const float ControlFadeDuration = 0.12f;
    private const float MenuSurroundFadeSeconds = 0.70f;
    private const float MenuPlayFadeSeconds = 0.38f;
    private const float MenuRevealFadeSeconds = 0.90f;
    private const float ScoreAccuracySize = 26.0f;
    private const float ResultsScoreSize = 62.0f;
    private const float ResultsBodySize = 24.0f;
    private const float ResultsCaptionSize = 16.0f;
    private const float ResultsRevealDuration = 0.84f;
    private const float ResultsCircleStartScale = 0.88f;
    private const float ResultsCircleBreath = 0.004f;
    private const float MenuVolumePopupAnimationSeconds = 0.14f;
    private const float MenuVolumePopupCloseDelaySeconds = 2.0f;
    private const float MenuVolumePopupStartScale = 0.88f;
    /// <summary>
    /// Every normalized playfield coordinate is multiplied by these design dimensions;
    /// PlayerMaximumHealth turns raw health into the 0..1 ward fill.
    /// </summary>
    private const float DesignWidth = 1920f; private const float DesignHeight = 1080f; private const float PlayerMaximumHealth = 100f;
    private const int SecondsPerMinute = 60;
    private const string SongClockLabel = "SONG ";
    private const string TempoLabel = "TEMPO  ";
    private const float HitDuration = 0.28f;
    private const float DeathDuration = 0.7f;
    private const float DefeatWindupDuration = 1.18f;
    private const float DefeatAttackDuration = 0.42f;
    private const float DefeatDownHoldDuration = 1.15f;
    private const float DefeatShakeDuration = 0.58f;
    private const float DefeatShakePixels = 26f;
    private const float DefeatShakeDegrees = 1.6f;
    private const float DefeatHandDropPixels = 155f;
    private const float DefeatHandScale = 0.82f;
    private const float DefeatBossLungeScale = 0.2f;
    private const float DefeatBossLungePixels = 52f;
    private const float DefeatHandFallDegrees = 13f;
    private const float DefeatVignetteDuration = 0.95f;
    private const float BurstDuration = 0.42f;
    private const float FloatingLifetime = 0.42f;
    private const float JudgementLifetime = 0.7f;
    private const float HandReturnSpeed = 9f;
    private const float HandCastDuration = 0.42f;
    private const float MissFeedbackDuration = 1.1f;
    private const float MissPriorityDuration = 0.55f;
    private const float FeedbackPunchDuration = 0.24f;
    private const float MissPunchScale = 0.22f;
    private const float ComboPunchScale = 0.12f;
    private const float ComboBreakPunchScale = 0.18f;
    private const float WardBeatScale = 0.035f;
    private const float WardBeatSharpness = 3f;
    private const float HealthFillRecoverySpeed = 7f;
    private const float LowHealthThreshold = 0.3f;
    private const float WarningHealthThreshold = 0.6f;
    private const float JudgementRise = 18f;
    private const float JudgementOffset = 34f;
    private const float InitialFlow = 0.5f;
    /// <summary>
    /// LastHealthLossKind value that makes the failure label read "break" instead of "miss".
    /// </summary>
    private const int SliderBreakLossKind = 2;
    private const float RuneReleaseDuration = 0.56f;
    private const float RuneSuspendDuration = 0.15f;
    private const float OnBeatThresholdMilliseconds = 10f;
    private const float ParryRecoilDuration = 0.42f;
    private const float FeedbackFadeDuration = 0.25f;
    private const float DamageFadeDuration = 0.24f;
    private const float FloatingRise = 55f;
    private const float FloatingDrift = 22f;
    private const float DeathRise = 36f;
    private const float DeathShrink = 0.08f;
    /// <summary>
    /// Size of the floating label pool; BindBattle requires children named "Damage 0" through
    /// "Damage 2" to fill it.
    /// </summary>
    private const int MaximumFloatingLabels = 3;
    /// <summary>
    /// Child path under the canvas that becomes stage, the root for every coordinate conversion and
    /// for the defeat shake.
    /// </summary>
    private const string ArtboardPath = "1920 x 1080 - fitted artboard";
    private RectTransform stage;
    private RhythmMagePrototype controller;
    private RhythmAudioManager audioManager;
    private GameObject menuRoot, resultRoot;
    private ArcaneArenaGraphic enemyArt, timingArt, handsArt, atmosphereArt, impactArt, menuAtmosphere;
    private ArcaneRhythmGraphic rhythmArt;
    private TMP_Text trackText,timeText,waveText,enemyNameText,enemyStatusText,comboText,wardText,castingText,hintText,judgementText,objectJudgementText,wardDamageText,resultTitle,resultReason,resultStats,trackSummary,resumeCountdownText,pauseTitleText;
    private RectTransform menuPlayCircleTransform,pauseCircleTransform,resultCircleTransform;
    /// <summary>
    /// Rest scales captured at bind time; transition focals measure radii from these rather than
    /// from the current animated scale.
    /// </summary>
    private Vector3 menuPlayCircleRestScale,pauseCircleRestScale,resultCircleRestScale;
    private float resultRevealAge;
    /// <summary>
    /// While true, UpdateResultsReveal stops writing results alpha so an external transition fade
    /// owns those graphics.
    /// </summary>
    private bool resultTransitionFadeActive;
    private Button pauseResumeButton,pauseReturnButton,menuPlayButton,menuVolumeButton;
    private Slider menuMasterVolumeSlider;
    private RhythmUISliderAudio menuMasterVolumeSliderAudio;
    private CanvasGroup menuVolumePopupCanvasGroup;
    private RectTransform menuVolumePopupTransform, menuVolumeButtonTransform;
    private Vector3 menuVolumePopupRestScale;
    private TMP_Text menuVolumeReadout;
    /// <summary>
    /// Kept so ResetRuntimeUI can remove exactly the delegate instance that BindMenus added to the
    /// slider.
    /// </summary>
    private UnityAction<float> menuVolumeChangedCallback;
    /// <summary>
    /// Blend runs 0..1 toward the requested popup state; idle age counts seconds the open popup has
    /// gone without hover or drag.
    /// </summary>
    private float menuVolumePopupBlend, menuVolumePopupIdleAge;
    private bool menuVolumePopupRequested;
    private TMP_Text menuPlayTitle;
    private GameObject pauseCircle;
    private Slider enemyHealthBar,wardBar;
    private Image enemyHealthFill,wardHealthFill;
    private Vector3 comboScale,wardScale,objectJudgementScale,judgementScale,wardDamageScale;
    /// <summary>
    /// Index-aligned with resultRevealColors: entry i of the colors list is the authored color of
    /// graphic i.
    /// </summary>
    private readonly List<Graphic> resultRevealGraphics = new List<Graphic>();
    private readonly List<Color> resultRevealColors = new List<Color>();
    /// <summary>
    /// Two fixed track slots; index 0 and index 1 map to the two authored track buttons and their
    /// labels.
    /// </summary>
    private readonly Button[] trackButtons = new Button[2];
    private readonly TMP_Text[] trackTitles = new TMP_Text[2];
    /// <summary>
    /// -1 means no track is hovered; the menu starts or stops the preview only when this value
    /// changes.
    /// </summary>
    private int hoveredTrackIndex = -1;
    /// <summary>
    /// Every listener added through BindButton, so a rebind replaces rather than stacks it and
    /// reset can remove each one.
    /// </summary>
    private readonly Dictionary<Button, UnityAction> buttonCallbacks = new Dictionary<Button,UnityAction>();
    /// <summary>
    /// Reused raycast buffer for TryGetPlayfieldPoint, cleared before each query.
    /// </summary>
    private readonly List<RaycastResult> uiHits = new List<RaycastResult>();
    private readonly FloatingLabel[] floatingLabels = new FloatingLabel[MaximumFloatingLabels];
    /// <summary>
    /// Each graphics list is index-aligned with the colors list of the same name on the next line.
    /// </summary>
    private readonly List<Graphic> menuSurroundGraphics = new List<Graphic>(), menuPlayGraphics = new List<Graphic>(), pauseSurroundGraphics = new List<Graphic>(), pauseControlGraphics = new List<Graphic>();
    private readonly List<Color> menuSurroundColors = new List<Color>(), menuPlayColors = new List<Color>(), pauseSurroundColors = new List<Color>(), pauseControlColors = new List<Color>();
    /// <summary>
    /// Starting the age at the punch duration makes Punch return zero, so no combo punch plays
    /// until one is armed.
    /// </summary>
    private float comboPunchAge=FeedbackPunchDuration;
    private float comboPunchStrength;
    /// <summary>
    /// displayedHealth is the ward fill shown on screen and lags targetHealth; the serial and combo
    /// fields hold the last values seen in a snapshot.
    /// </summary>
    private bool healthDamagePending,paused,enemyAlive,showingResults,empoweredImpact,defeatSequenceActive; private float defeatSequenceAge; private int lastCombo,lastComboBreakSerial,brokenCombo; private bool breakingCombo;private float displayedHealth=1f,targetHealth=1f,recentFlow=InitialFlow,recoveryMultiplier=1f;
    private const float TextGlowInner = 0.03f, TextGlowOuter = 0.08f, TextGlowPower = 0.75f;
    private const float GameplayBloomIntensity = 0.30f;
    private const float GameplayBloomThreshold = 0.85f;
    private const float GameplayBloomScatter = 0.65f;
    /// <summary>
    /// Ages start at their full durations so every effect begins already finished; deathAge of -1
    /// means no death animation is running.
    /// </summary>
    private float hitAge=HitDuration,burstAge=BurstDuration,deathAge=-1f,judgementAge=JudgementLifetime,objectJudgementAge=JudgementLifetime,missAge=MissFeedbackDuration,objectFeedbackLifetime=JudgementLifetime,globalFeedbackLifetime=JudgementLifetime;
    private float leftArmCastAge = HandCastDuration, rightArmCastAge = HandCastDuration;
    private float animationTime,menuTime;
    private int spellSequence,floatSequence,lastJudgementSerial,lastHealthLossSerial;
    /// <summary>
    /// pendingSpellKind is -1 when no spell is waiting; ShowSpell sets it and ShowImpact consumes
    /// it.
    /// </summary>
    private int pendingSpellKind=-1;private float runeReleaseAge=RuneReleaseDuration,parryRecoilAge=ParryRecoilDuration;private string lastRuneName="LIGHTNING",releasedRuneName;
    private Vector2 objectJudgementOrigin;
    private Vector2 enemyOrigin,stageOrigin, handsOrigin, objectJudgementSize;
    private Quaternion stageRotationOrigin, handsRotationOrigin;
    private Vector3 enemyScale, handsScale; readonly List<ConcertHudElement> concertHud = new List<ConcertHudElement>();
    private bool concertFinaleActive; private float concertFinaleAge;
    public bool IsBound { get; private set; }
    /// <summary>
    /// With a concert graphic this defers to it; otherwise it is true only while deathAge lies in
    /// [0, DeathDuration).
    /// </summary>
    public bool IsFinaleAnimating => IsBound && (concertGraphic != null ? concertGraphic.IsFinaleAnimating : deathAge>=0f && deathAge<DeathDuration);
    /// <summary>Gameplay may reveal results only after its own defeat timing has completed.</summary>
    public bool IsDefeatSequenceAnimating => IsBound && defeatSequenceActive;

    /// <summary>
    /// Results can only be reported as showing once binding has succeeded.
    /// </summary>
    public bool IsShowingResults => IsBound && showingResults;

    /// <summary>Delivery focus progress reverses the Play circle's resting grace scale.</summary>
    public Vector2 GetMenuPlayTransitionFocal(out float radiusPixels)
    {
        return GetTransitionFocal(menuPlayCircleTransform, menuPlayCircleRestScale, out radiusPixels);
    }

    /// <summary>The pause circle remains the focus under paused or countdown cutaways.</summary>
    public Vector2 GetPauseTransitionFocal(out float radiusPixels)
    {
        return GetTransitionFocal(pauseCircleTransform, pauseCircleRestScale, out radiusPixels);
    }

    /// <summary>Results wells retain their native negative-space scale while achieving full cover.</summary>
    public Vector2 GetResultsTransitionFocal(out float radiusPixels)
    {
        return GetTransitionFocal(resultCircleTransform, resultCircleRestScale, out radiusPixels);
    }

    /// <summary>
    /// The void focal ignores layout: a fixed normalized centre and a radius of 118.8 design
    /// pixels.
    /// </summary>
    public Vector2 GetVoidTransitionFocal(out float radiusPixels)
    {
        radiusPixels = VoidRadiusNormalized * ArtboardHeight;
        return new Vector2(ConcertCookieNormalizedX, ConcertCookieNormalizedY);
    }

    /// <summary>
    /// Converts a RectTransform into a normalized stage point and a radius in 1920×1080 design
    /// pixels. The centre is mapped into stage space, then x is measured from the left and y from
    /// the top. For the radius, the rect's width and height are scaled by the given rest scale,
    /// carried through parent and stage transforms, converted to design units and halved on the
    /// larger axis. Example: a 300-wide focal with rest scale 1 on a 1920-wide stage gives 300
    /// design units, so a radius of 150. Missing references yield the centre (0.5, 0.5) and radius
    /// 0.
    /// </summary>
    private Vector2 GetTransitionFocal(RectTransform focal, Vector3 restingScale, out float radiusPixels)
    {
        radiusPixels = 0f;
        if (stage == null || focal == null || focal.parent == null)
            return new Vector2(0.5f, 0.5f);

        Rect stageRect = stage.rect;
        Vector3 localCenter = stage.InverseTransformPoint(focal.position);
        // Dividing by at least 1 keeps a collapsed stage rect from producing infinities.
        float normalizedX = (localCenter.x - stageRect.xMin) / Mathf.Max(1f, stageRect.width);
        float normalizedY = (stageRect.yMax - localCenter.y) / Mathf.Max(1f, stageRect.height);

        // Using the rest scale instead of the current localScale keeps the radius stable while the
        // circle is mid-animation.
        Vector3 scaledX = stage.InverseTransformVector(focal.parent.TransformVector(
            Vector3.right * focal.rect.width * Mathf.Abs(restingScale.x)));
        Vector3 scaledY = stage.InverseTransformVector(focal.parent.TransformVector(
            Vector3.up * focal.rect.height * Mathf.Abs(restingScale.y)));
        float designScaleX = scaledX.magnitude * DesignWidth / Mathf.Max(1f, stageRect.width);
        float designScaleY = scaledY.magnitude * DesignHeight / Mathf.Max(1f, stageRect.height);
        // The radius never drops below one design pixel.
        radiusPixels = Mathf.Max(1f, Mathf.Max(designScaleX, designScaleY) * 0.5f);
        return new Vector2(Mathf.Clamp01(normalizedX), Mathf.Clamp01(normalizedY));
    }
    /// <summary>
    /// Registers this instance in The.gameUI before any Build runs, and applies the cursor once at
    /// startup.
    /// </summary>
    private void Awake() { The.gameUI=this; ApplyGameplayCursor(); }
    /// <summary>Keeps the custom spell pointer as the sole visible first-person targeting cursor.</summary>
    private void ApplyGameplayCursor()
    {
        // Hotspot at Vector2.zero is the texture's top-left corner; the cursor is also unlocked
        // and made visible.
        Cursor.SetCursor(gameplayCursor, Vector2.zero, CursorMode.Auto); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }
    /// <summary>
    /// The cursor is reapplied each time the application regains focus.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus) { if (hasFocus) ApplyGameplayCursor(); }
    /// <summary>
    /// Runs only while bound. An active results screen takes priority and returns early; otherwise
    /// work happens only while the menu is active. It uses unscaled time so it keeps running when
    /// Time.timeScale is zero. The menu background is either the concert menu graphic, with the
    /// dust atmosphere turned off, or the dust atmosphere advanced by menuTime.
    /// </summary>
    private void Update(){if(!IsBound)return;if(showingResults && resultRoot!=null && resultRoot.activeInHierarchy){UpdateResultsReveal();return;}if(menuRoot==null || !menuRoot.activeInHierarchy)return;UpdateTrackHoverLabels();float dt=Time.unscaledDeltaTime;menuTime+=dt;if(menuConcertGraphic!=null)
        {if(menuAtmosphere.gameObject.activeSelf)menuAtmosphere.gameObject.SetActive(false);menuConcertGraphic.PresentMenu(dt);}
    else {menuAtmosphere.Phase=menuTime;menuAtmosphere.RefreshGeometry();}}
    /// <summary>
    /// Reveals the results over 0.84 s: alpha follows a smoothstep, and the circle grows from 0.88
    /// to 1 of its rest scale. At age 0.42 s, linear is 0.5, eased is 0.5 and the scale is 0.94.
    /// Once fully revealed, the circle breathes by ±0.4% on a sine of 1.4 rad/s.
    /// </summary>
    private void UpdateResultsReveal()
    {
        // An external fade is driving these graphics, so the reveal must not overwrite its alpha.
        if (resultTransitionFadeActive)
            return;

        float dt = Time.unscaledDeltaTime;
        resultRevealAge += dt;
        float linear = Mathf.Clamp01(resultRevealAge / ResultsRevealDuration);
        float eased = Mathf.SmoothStep(0f, 1f, linear);
        SetGraphicGroupAlpha(resultRevealGraphics, resultRevealColors, eased);

        if (resultCircleTransform == null)
            return;
        float breath = linear >= 1f ? 1f + Mathf.Sin(resultRevealAge * 1.4f) * ResultsCircleBreath : 1f;
        float scale = Mathf.Lerp(ResultsCircleStartScale, 1f, eased) * breath;
        resultCircleTransform.localScale = resultCircleRestScale * scale;
    }
    /// <summary>Clears per-run Level UI references without destroying the authored prefab hierarchy.</summary>
    public void ResetRuntimeUI()
    {
        // Teardown restores authored state before dropping references, so the prefab hierarchy is
        // left as authored for the next Build.
        SetGameplayDimmingOverlay(0f, false);
        // Results graphics go back to full authored alpha before the lists are cleared; otherwise
        // they would stay transparent after the references are gone.
        SetGraphicGroupAlpha(resultRevealGraphics, resultRevealColors, 1f);
        if (resultCircleTransform != null) resultCircleTransform.localScale = resultCircleRestScale;
        resultRevealGraphics.Clear();resultRevealColors.Clear();resultCircleTransform=null;
        menuPlayCircleTransform=pauseCircleTransform=null;
        menuPlayCircleRestScale=pauseCircleRestScale=Vector3.one;
        // Removes the exact delegate that BindMenus registered; any other slider listeners are
        // left in place.
        if(menuMasterVolumeSlider!=null && menuVolumeChangedCallback!=null)menuMasterVolumeSlider.onValueChanged.RemoveListener(menuVolumeChangedCallback);
        if(menuVolumePopupCanvasGroup!=null)
        {
            menuVolumePopupCanvasGroup.alpha=0f;menuVolumePopupCanvasGroup.interactable=false;
            menuVolumePopupCanvasGroup.blocksRaycasts=false;
        }
        if(menuVolumePopupTransform!=null)
        {
            menuVolumePopupTransform.localScale=menuVolumePopupRestScale;
            menuVolumePopupTransform.gameObject.SetActive(false);
        }
        menuVolumeChangedCallback=null;
        menuVolumePopupBlend=0f;menuVolumePopupIdleAge=0f;
        menuVolumePopupRequested=false;
        resultRevealAge=0f;resultTransitionFadeActive=false;
        // These resets run while the art and text references are still set, so they can restore
        // transforms and scales before the fields are nulled below.
        IsBound=false;ResetDefeatPresentation();concertHud.Clear();ResetConcertCaptions();ResetFeedbackPresentation();ClearFloatingLabels();
        // Removes every click listener that BindButton added, then forgets them.
        foreach(KeyValuePair<Button, UnityAction> listener in buttonCallbacks)if(listener.Key!=null)listener.Key.onClick.RemoveListener(listener.Value);
        buttonCallbacks.Clear();
        // Puts the enemy back at its captured rest position and scale, undoing death or defeat
        // motion.
        if(enemyArt != null) { enemyArt.rectTransform.anchoredPosition=enemyOrigin;enemyArt.rectTransform.localScale=enemyScale; }
        // Public fields gameUI and pauseUI are also cleared here; Build reassigns them from the
        // hierarchy.
        stage=null;menuRoot=resultRoot=gameUI=pauseUI=null;
        scoreText=sliderText=null;levelSlider=null;
        enemyArt=timingArt=handsArt=atmosphereArt=impactArt=menuAtmosphere=null;
        leftArmCastAge = rightArmCastAge = HandCastDuration;
        trackText=timeText=waveText=enemyNameText=enemyStatusText=comboText=wardText=castingText=hintText=judgementText=objectJudgementText=wardDamageText=null;
        resumeCountdownText=null;rhythmArt=null;trackSummary=null;pauseCircle=null;menuPlayButton=null;
        menuVolumeButton=null;menuMasterVolumeSlider=null;menuMasterVolumeSliderAudio=null;menuVolumePopupCanvasGroup=null;
        menuVolumeButtonTransform=null;menuVolumePopupTransform=null;menuVolumePopupRestScale=Vector3.one;menuVolumeReadout=null;menuPlayTitle=null;
        // The menu preview is stopped before the audio manager reference is dropped.
        if(audioManager!=null)
            audioManager.StopMenuTrackPreview();
        audioManager=null;
        pauseResumeButton=pauseReturnButton=null;
        menuSurroundGraphics.Clear();menuSurroundColors.Clear();menuPlayGraphics.Clear();menuPlayColors.Clear();pauseSurroundGraphics.Clear();pauseSurroundColors.Clear();
        pauseControlGraphics.Clear();pauseControlColors.Clear();
        Array.Clear(trackButtons, 0, trackButtons.Length);Array.Clear(trackTitles, 0, trackTitles.Length);
        hoveredTrackIndex=-1;
        Array.Clear(floatingLabels, 0, floatingLabels.Length);
        resultTitle=resultReason=resultStats=null;enemyHealthBar=wardBar=null;enemyHealthFill=wardHealthFill=null;
        uiHits.Clear();paused=enemyAlive=showingResults=empoweredImpact=false;
        deathAge=-1f;hitAge=HitDuration;burstAge=BurstDuration;judgementAge=objectJudgementAge=JudgementLifetime;missAge=MissFeedbackDuration;
        animationTime=menuTime=0f;floatSequence=spellSequence=lastJudgementSerial=lastHealthLossSerial=0;
        pendingSpellKind=-1;lastRuneName="LIGHTNING";releasedRuneName=null;runeReleaseAge=RuneReleaseDuration;parryRecoilAge=ParryRecoilDuration;
        controller=null;
        // Keeps The.gameUI pointing at this instance after every reset.
        The.gameUI=this;
    }
    /// <summary>
    /// Resets first, so calling Build again gives the same result as the first call. Every lookup
    /// runs inside the try: a missing child makes Require throw InvalidOperationException, which
    /// logs, resets again and disables both this component and the owner. Other exception types are
    /// not caught here. IsBound becomes true only after BindBattle and BindMenus both succeed.
    /// </summary>
    public void Build(RhythmMagePrototype owner,bool showMainMenu)
    {
        ResetRuntimeUI();
        controller=owner;
        try
        {
            if (authoredCanvas==null)
                throw new InvalidOperationException("Assign GameUI.authoredCanvas to the scene's authored EchoesUI Canvas before Play.");
            // The audio manager is optional and may be inactive; menu volume and previews skip it
            // when it is null.
            audioManager=authoredCanvas.GetComponentInChildren<RhythmAudioManager>(true);
            ConfigureGameplayBloom(authoredCanvas);
            stage=Require<RectTransform>(authoredCanvas.transform,ArtboardPath);
            // Rest pose of the stage, restored after every defeat shake.
            stageOrigin = stage.anchoredPosition;
            stageRotationOrigin = stage.localRotation;
            gameUI=Require<RectTransform>(stage,"Cathedral - battle").gameObject;
            menuRoot=Require<RectTransform>(stage,"ECHOES - main menu").gameObject;
            pauseUI=Require<RectTransform>(stage,"Pause - timing calibration").gameObject;
            resultRoot=Require<RectTransform>(stage,"Run complete").gameObject;
            BindBattle();BindMenus();
            IsBound=true;
            enabled=true;
            // showMainMenu chooses which of the two roots starts visible; pause and results always
            // start hidden.
            menuRoot.SetActive(showMainMenu);
            gameUI.SetActive(!showMainMenu);
            pauseUI.SetActive(false);
            resultRoot.SetActive(false);
            // Returns both menu groups to their authored alpha in case a previous transition left
            // them faded.
            SetMenuTransitionAlpha(1f);
            judgementText.text=objectJudgementText.text=wardDamageText.text=string.Empty;
            // The HUD starts at zero score, zero combo and full health.
            RefreshHud(0,0,PlayerMaximumHealth,PlayerMaximumHealth,0f);
            ClearFloatingLabels();
            RefreshTrackSelection();
        }
        catch(InvalidOperationException exception)
        {
            Debug.LogError("GameUI could not bind its authored hierarchy: "+exception.Message+" Repair the EchoesUI prefab/scene instance; runtime UI construction is disabled.",this);
            ResetRuntimeUI();
            enabled=false;
            if(owner!=null)owner.enabled=false;
        }
    }
    /// <summary>
    /// Resolves the battle children under gameUI and records their rest transforms for later
    /// resets. It sets up glow on every text, binds Pause and fills the floating label pool. Some
    /// text elements and arena art are then emptied and hidden, and the concert layout is applied
    /// when a concert graphic exists.
    /// </summary>
    private void BindBattle()
    {
        enemyArt=Require<ArcaneArenaGraphic>(gameUI.transform,"02 - Armored fallen mage");
        enemyOrigin=enemyArt.rectTransform.anchoredPosition;enemyScale=enemyArt.rectTransform.localScale;enemyArt.color=Color.white;
        atmosphereArt=Require<ArcaneArenaGraphic>(gameUI.transform,"03 - Suspended embers");
        timingArt=Require<ArcaneArenaGraphic>(gameUI.transform,"04 - One chest approach circle");
        impactArt=Require<ArcaneArenaGraphic>(gameUI.transform,"05 - Spell impact");
        handsArt=Require<ArcaneArenaGraphic>(gameUI.transform,"06 - First person gauntlets");handsArt.color=Color.white;handsOrigin=handsArt.rectTransform.anchoredPosition;handsRotationOrigin=handsArt.rectTransform.localRotation;handsScale=handsArt.rectTransform.localScale;
        rhythmArt=Require<ArcaneRhythmGraphic>(gameUI.transform,"07 - Spatial runes and spell trajectories");
        trackText=Require<TMP_Text>(gameUI.transform,"Track - section");
        timeText=Require<TMP_Text>(gameUI.transform,"Track clock");
        waveText=Require<TMP_Text>(gameUI.transform,"Pattern - phrase");
        enemyNameText=Require<TMP_Text>(gameUI.transform,"Enemy name");
        enemyStatusText=Require<TMP_Text>(gameUI.transform,"Enemy state");
        scoreText=Require<TMP_Text>(gameUI.transform,"Score");
        comboText=Require<TMP_Text>(gameUI.transform,"Combo - accuracy");
        wardText=Require<TMP_Text>(gameUI.transform,"Ward");
        castingText=Require<TMP_Text>(gameUI.transform,"Section - casting");
        hintText=Require<TMP_Text>(gameUI.transform,"Rune guidance");
        objectJudgementText=Require<TMP_Text>(gameUI.transform,"Object judgement - authoritative");
        judgementText=Require<TMP_Text>(gameUI.transform,"Judgement");
        wardDamageText=Require<TMP_Text>(gameUI.transform,"Ward damage - capped feedback");
        sliderText=Require<TMP_Text>(gameUI.transform,"Track remaining");
        enemyHealthBar=Require<Slider>(gameUI.transform,"Enemy vitality");enemyHealthFill=Require<Image>(gameUI.transform,"Enemy vitality/Fill");
        wardBar=Require<Slider>(gameUI.transform,"Ward vitality");
        // The ward fill image may be null when the slider has no fillRect; AnimateHud checks
        // before tinting it.
        wardHealthFill=wardBar.fillRect!=null?wardBar.fillRect.GetComponent<Image>():null;
        comboScale=comboText.rectTransform.localScale;
        wardScale=wardText.rectTransform.localScale;
        objectJudgementScale=objectJudgementText.rectTransform.localScale;
        objectJudgementSize=objectJudgementText.rectTransform.sizeDelta;
        // Rest scales captured here are what the punch animations multiply and what
        // ResetFeedbackPresentation restores.
        judgementScale=judgementText.rectTransform.localScale;wardDamageScale=wardDamageText.rectTransform.localScale;
        // Includes inactive texts, so elements hidden now still carry the glow if shown later.
        foreach(TMP_Text text in gameUI.GetComponentsInChildren<TMP_Text>(true))ConfigureEmissiveText(text);
        levelSlider=Require<Slider>(gameUI.transform,"Song progress");
        // The null-conditional makes a click harmless once the controller reference has been
        // cleared.
        BindButton(gameUI.transform,"Pause",()=>controller?.TogglePause());
        for(int index=0;index<floatingLabels.Length;index++)
        {
            // Pool slots are found by index-suffixed names, so the pool size must match the
            // authored children.
            TMP_Text label=Require<TMP_Text>(gameUI.transform,"Damage feedback pool/Damage "+index);
            floatingLabels[index]=new FloatingLabel{Text=label,Origin=label.rectTransform.anchoredPosition};
        }
        timeText.gameObject.SetActive(true);UpdateSongClock(0f,0f);
        // These texts keep their references, so code that writes to them does not throw, but they
        // are emptied and deactivated.
        foreach (TMP_Text retired in new[] { trackText, waveText, enemyNameText, enemyStatusText, castingText, hintText, judgementText, wardDamageText, sliderText })
        {
            retired.text=string.Empty;
            retired.gameObject.SetActive(false);
        }
        Require<RectTransform>(gameUI.transform,"Damage feedback pool").gameObject.SetActive(false);
        impactArt.gameObject.SetActive(false);
        timingArt.gameObject.SetActive(false);
        // Concert layout hides the nave, enemy, hands, atmosphere and enemy bar. It also records
        // the score, combo, ward and progress elements so the failure animation can pull them into
        // the cookie.
        if(concertGraphic!=null)
        {
            // Scene selection remains visible, but retired board presentations do not draw over the cookie.
            Require<RectTransform>(gameUI.transform,"01 - The ruined nave").gameObject.SetActive(false);
            enemyArt.gameObject.SetActive(false);handsArt.gameObject.SetActive(false);atmosphereArt.gameObject.SetActive(false);
            enemyHealthBar.gameObject.SetActive(false);
            rhythmArt.abstractPresentation=true;
            CacheConcertHud(scoreText.rectTransform);
            CacheConcertHud(comboText.rectTransform);
            CacheConcertHud(wardText.rectTransform);
            CacheConcertHud(wardBar.GetComponent<RectTransform>());
            CacheConcertHud(levelSlider.GetComponent<RectTransform>());
        }
        // The caption starts invisible and never intercepts pointer input.
        if (concertCaption != null)
        {
            concertCaption.raycastTarget=false;
            concertCaption.text=string.Empty;
            concertCaption.alpha=0f;
        }
    }
    /// <summary>
    /// Resolves the menu, pause and results children and wires their buttons. It sets up the volume
    /// popup in its closed state and caches the color groups that the transition fades use. The
    /// pause section must run before CachePauseTransitionGraphics, which dereferences the pause
    /// circle, title and both pause buttons.
    /// </summary>
    private void BindMenus()
    {
        Transform m=menuRoot.transform;
        menuAtmosphere=Require<ArcaneArenaGraphic>(m,"Dust in the nave");
        menuAtmosphere.gameObject.SetActive(menuConcertGraphic==null);
        // Track buttons call SelectMenuTrack with their slot index.
        trackButtons[0]=BindButton(m,"Track - Break the line",()=>SelectMenuTrack(0));
        trackButtons[1]=BindButton(m,"Track - Scorcher",()=>SelectMenuTrack(1));
        trackTitles[0]=Require<TMP_Text>(m,"Track - Break the line/Label");
        trackTitles[1]=Require<TMP_Text>(m,"Track - Scorcher/Label");
        trackSummary=Require<TMP_Text>(m,"Selected track summary");
        menuPlayButton=BindButton(m,"Begin the ritual",()=>controller?.StartBattle());
        menuPlayTitle=Require<TMP_Text>(m,"Begin the ritual/Label");
        // Resting Play label; UpdateTrackHoverLabels swaps it to "PLAY" while the pointer is over
        // the button.
        menuPlayTitle.text="NØM";
        menuPlayCircleTransform = menuPlayButton.transform as RectTransform;
        // Falls back to unit scale if the button is not a RectTransform.
        menuPlayCircleRestScale = menuPlayCircleTransform!=null ? menuPlayCircleTransform.localScale : Vector3.one;
        menuVolumeButton=BindButton(m,"Audio volume control/Volume toggle",ToggleMenuVolumePopup);
        menuVolumeButtonTransform=menuVolumeButton.transform as RectTransform;
        menuVolumePopupTransform=Require<RectTransform>(m,"Audio volume control/Volume popout");
        // The popout object carries both the RectTransform and the CanvasGroup used for its fade.
        menuVolumePopupCanvasGroup=Require<CanvasGroup>(m,"Audio volume control/Volume popout");
        menuMasterVolumeSlider=Require<Slider>(m,"Audio volume control/Volume popout/Master volume slider");
        menuMasterVolumeSliderAudio=menuMasterVolumeSlider.GetComponent<RhythmUISliderAudio>();
        menuVolumeReadout=Require<TMP_Text>(m,"Audio volume control/Volume popout/Audio volume value");
        menuVolumePopupRestScale=menuVolumePopupTransform.localScale;
        // Without an audio manager the slider shows full volume.
        float initialVolume=audioManager!=null?audioManager.masterVolume:1f;
        // Setting without notify keeps any listeners already on the slider from firing during
        // binding.
        menuMasterVolumeSlider.SetValueWithoutNotify(initialVolume);
        UpdateMenuVolumeReadout(initialVolume);
        menuVolumeChangedCallback=SetMenuMasterVolume;
        menuMasterVolumeSlider.onValueChanged.AddListener(menuVolumeChangedCallback);
        // The popup starts closed, transparent, non-interactive and inactive.
        menuVolumePopupRequested=false;
        menuVolumePopupBlend=0f;
        menuVolumePopupCanvasGroup.alpha=0f;
        menuVolumePopupCanvasGroup.interactable=false;
        menuVolumePopupCanvasGroup.blocksRaycasts=false;
        menuVolumePopupTransform.gameObject.SetActive(false);
        // Color baselines are taken here, so they reflect the menu graphics' colors at bind time.
        CacheMenuTransitionGraphics(m,menuPlayButton.transform);
        Require<TMP_Text>(m,"Mechanics").text=string.Empty;
        TMP_Text controls=Require<TMP_Text>(m,"Controls");controls.text=string.Empty;controls.gameObject.SetActive(false);

        pauseCircleTransform=Require<RectTransform>(pauseUI.transform,"Pause circle");
        pauseCircle=pauseCircleTransform.gameObject;
        pauseCircleRestScale=pauseCircleTransform.localScale;
        pauseTitleText=Require<TMP_Text>(pauseUI.transform,"Pause title");pauseTitleText.gameObject.SetActive(false);
        pauseResumeButton=BindButton(pauseUI.transform,"Resume",()=>controller?.Resume());
        pauseReturnButton=BindButton(pauseUI.transform,"Return to menu",()=>controller?.ReturnToMenu());
        resumeCountdownText=Require<TMP_Text>(pauseUI.transform,"Resume countdown");
        resumeCountdownText.text=string.Empty;
        resumeCountdownText.gameObject.SetActive(false);
        // Needs pauseCircle, pauseTitleText and both pause buttons assigned above.
        CachePauseTransitionGraphics();
        resultTitle=Require<TMP_Text>(resultRoot.transform,"Results title");
        resultReason=Require<TMP_Text>(resultRoot.transform,"Results reason");
        resultStats=Require<TMP_Text>(resultRoot.transform,"Run statistics");
        resultCircleTransform=Require<RectTransform>(resultRoot.transform,"Heat - statistics well");
        // The circle's authored scale is the target of the reveal and the basis for the results
        // focal radius.
        resultCircleRestScale=resultCircleTransform.localScale;
        BindButton(resultRoot.transform,"Play again",()=>controller?.StartBattle());
        BindButton(resultRoot.transform,"Return to menu",()=>controller?.ReturnToMenu());
        CacheResultRevealGraphics();
    }

    /// <summary>
    /// Splits every Graphic under the menu, inactive ones included, into the Play button group and
    /// everything else, storing each color at the same index. The two groups can then fade
    /// independently: the surround goes out while the Play circle stays visible.
    /// </summary>
    private void CacheMenuTransitionGraphics(Transform menu, Transform playButton)
    {
        menuSurroundGraphics.Clear();menuSurroundColors.Clear();
        menuPlayGraphics.Clear();menuPlayColors.Clear();

        foreach (Graphic graphic in menu.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic == null)
                continue;

            // Matches the Play button's own transform and any descendant of it.
            bool isPlayGroup = graphic.transform == playButton || graphic.transform.IsChildOf(playButton);
            if (isPlayGroup)
            {
                menuPlayGraphics.Add(graphic);
                menuPlayColors.Add(graphic.color);
            }
            else
            {
                menuSurroundGraphics.Add(graphic);
                menuSurroundColors.Add(graphic.color);
            }
        }
    }

    /// <summary>
    /// Builds the two pause fade groups. The surround group holds every battle graphic, every
    /// results graphic, and pause graphics that are not part of the circle, title or the two
    /// buttons; those four and their descendants form the control group. FadePauseForTransition
    /// fades only the surround, leaving the controls to SetPauseControlsTransitionAlpha.
    /// </summary>
    private void CachePauseTransitionGraphics()
    {
        pauseSurroundGraphics.Clear();
        pauseSurroundColors.Clear();
        pauseControlGraphics.Clear();
        pauseControlColors.Clear();

        Transform resumeTransform = pauseResumeButton.transform;
        Transform returnTransform = pauseReturnButton.transform;
        Graphic[] battleSurface = gameUI.GetComponentsInChildren<Graphic>(true);
        Graphic[] resultSurface = resultRoot.GetComponentsInChildren<Graphic>(true);
        Graphic[] pauseSurface = pauseUI.GetComponentsInChildren<Graphic>(true);

        foreach (Graphic graphic in battleSurface)
        {
            if (graphic == null)
                continue;
            pauseSurroundGraphics.Add(graphic);
            pauseSurroundColors.Add(graphic.color);
        }

        foreach (Graphic graphic in resultSurface)
        {
            if (graphic == null)
                continue;
            pauseSurroundGraphics.Add(graphic);
            pauseSurroundColors.Add(graphic.color);
        }

        foreach (Graphic graphic in pauseSurface)
        {
            if (graphic == null)
                continue;

            // A graphic counts as a pause control if it is one of the four control transforms or
            // sits beneath one.
            bool isPauseControl = graphic.transform == pauseCircle.transform ||
                graphic.transform.IsChildOf(pauseCircle.transform) ||
                graphic.transform == pauseTitleText.transform ||
                graphic.transform.IsChildOf(pauseTitleText.transform) ||
                graphic.transform == resumeTransform ||
                graphic.transform.IsChildOf(resumeTransform) ||
                graphic.transform == returnTransform ||
                graphic.transform.IsChildOf(returnTransform);

            List<Graphic> targetGraphics = isPauseControl ? pauseControlGraphics : pauseSurroundGraphics;
            List<Color> targetColors = isPauseControl ? pauseControlColors : pauseSurroundColors;
            targetGraphics.Add(graphic);
            targetColors.Add(graphic.color);
        }
    }

    /// <summary>
    /// Caches every Graphic under the results root except one on the root itself, which is never
    /// faded by the reveal.
    /// </summary>
    private void CacheResultRevealGraphics()
    {
        resultRevealGraphics.Clear();resultRevealColors.Clear();
        foreach(Graphic graphic in resultRoot.GetComponentsInChildren<Graphic>(true))
        {
            if(graphic==null || graphic.transform==resultRoot.transform)
                continue;
            resultRevealGraphics.Add(graphic);resultRevealColors.Add(graphic.color);
        }
    }

    /// <summary>
    /// Drives both menu groups together, each relative to its cached authored alpha.
    /// </summary>
    public void SetMenuTransitionAlpha(float alpha)
    {
        SetGraphicGroupAlpha(menuSurroundGraphics, menuSurroundColors, alpha);
        SetGraphicGroupAlpha(menuPlayGraphics, menuPlayColors, alpha);
    }

    /// <summary>
    /// Forces both groups to full alpha, then fades only the surround to zero over 0.70 s. The same
    /// eased alpha is passed each frame to setAudioGain, so sound and visuals dissolve in lockstep.
    /// The Play group stays visible.
    /// </summary>
    public System.Collections.IEnumerator FadeMenuForTransition(Action<float> setAudioGain)
    {
        SetMenuTransitionAlpha(1f);
        // Background and track audio dissolve simultaneously until complete silence.
        yield return FadeGraphicGroup(menuSurroundGraphics, menuSurroundColors,
            1f, 0f, MenuSurroundFadeSeconds, setAudioGain);
        setAudioGain?.Invoke(0f);
    }

    public void SetMenuPlayTransitionAlpha(float alpha)
    {
        SetGraphicGroupAlpha(menuPlayGraphics, menuPlayColors, alpha);
    }

    /// <summary>
    /// Caches lazily if the list is empty and raises resultTransitionFadeActive, which keeps
    /// UpdateResultsReveal from driving alpha until ShowResults or a reset clears the flag.
    /// </summary>
    public void SetResultsTransitionAlpha(float alpha)
    {
        if(resultRevealGraphics.Count==0 && resultRoot!=null)CacheResultRevealGraphics();
        resultTransitionFadeActive=true;
        SetGraphicGroupAlpha(resultRevealGraphics, resultRevealColors, alpha);
    }

    public void SetPauseControlsTransitionAlpha(float alpha)
    {
        SetGraphicGroupAlpha(pauseControlGraphics, pauseControlColors, alpha);
    }

    /// <summary>
    /// Runs in two stages with audio held at zero at first. The Play group fades in over 0.38 s,
    /// the vignette is released, and then the surround and audio rise together over 0.90 s. The
    /// whole reveal takes about 1.28 s, and it ends by forcing full alpha and full gain.
    /// </summary>
    public System.Collections.IEnumerator FadeMenuIn(Action<float> setAudioGain)
    {
        SetMenuTransitionAlpha(0f);
        setAudioGain?.Invoke(0f);
        yield return FadeGraphicGroup(menuPlayGraphics, menuPlayColors,
            0f, 1f, MenuPlayFadeSeconds, null);
        // The scene-transition-only veil hands off here; clear it before the
        // surrounding menu fades back in.
        SceneTransitionVignette.ReleaseIncomingMenuBackground();
        yield return FadeGraphicGroup(menuSurroundGraphics, menuSurroundColors,
            0f, 1f, MenuRevealFadeSeconds, setAudioGain);
        SetMenuTransitionAlpha(1f);
        setAudioGain?.Invoke(1f);
    }

    /// <summary>
    /// The surround group includes the results graphics, so resultTransitionFadeActive is held for
    /// the fade's duration to stop the results reveal from fighting over those alphas. The flag is
    /// cleared when the fade completes. Nothing happens while unbound.
    /// </summary>
    public System.Collections.IEnumerator FadePauseForTransition()
    {
        if (!IsBound)
            yield break;
        if (pauseSurroundGraphics.Count == 0)
            CachePauseTransitionGraphics();
        resultTransitionFadeActive=true;
        yield return FadeGraphicGroup(pauseSurroundGraphics, pauseSurroundColors, 1f, 0f, MenuSurroundFadeSeconds, null);
        resultTransitionFadeActive=false;
    }

    /// <summary>
    /// Steps a smoothstep fade on unscaled time, yielding once per frame, and reports each alpha to
    /// onFade. Example: from 1 to 0 over 0.7 s, at 0.35 s linear and eased are both 0.5, so alpha
    /// is 0.5. The final explicit set lands exactly on the target even after frame overshoot; a
    /// zero duration skips the loop and jumps straight there.
    /// </summary>
    private static System.Collections.IEnumerator FadeGraphicGroup(List<Graphic> graphics,
        List<Color> colors, float from, float to, float duration, Action<float> onFade)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float linear = Mathf.Clamp01(elapsed / duration);
            float eased = Mathf.SmoothStep(0f, 1f, linear);
            float alpha = Mathf.Lerp(from, to, eased);
            SetGraphicGroupAlpha(graphics, colors, alpha);
            onFade?.Invoke(alpha);
            yield return null;
        }
        SetGraphicGroupAlpha(graphics, colors, to);
        onFade?.Invoke(to);
    }

    /// <summary>
    /// Multiplies each cached authored color's alpha instead of the current one, so repeated calls
    /// never compound. An authored alpha of 0.8 at group alpha 0.5 gives 0.4, and returning to 1
    /// gives back 0.8. The two lists must stay index-aligned. Destroyed graphics are skipped.
    /// </summary>
    private static void SetGraphicGroupAlpha(List<Graphic> graphics, List<Color> colors, float alpha)
    {
        alpha = Mathf.Clamp01(alpha);
        for (int index = 0; index < graphics.Count; index++)
        {
            Graphic graphic = graphics[index];
            if (graphic == null)
                continue;
            Color color = colors[index];
            color.a *= alpha;
            graphic.color = color;
        }
    }

    /// <summary>Gives the authored bright timing colors a visible bloom without changing game-over emphasis.</summary>
    private static void ConfigureGameplayBloom(Canvas canvas)
    {
        // Only the first Volume under the canvas is configured; without one, or without a profile,
        // bloom is left alone.
        Volume volume=canvas.GetComponentInChildren<Volume>(true);
        if(volume==null)return;
        VolumeProfile profile=volume.profile;
        if(profile==null)return;
        Bloom bloom;
        // A missing Bloom is added with its parameter overrides off, then the three values below
        // are overridden explicitly.
        if(!profile.TryGet(out bloom))bloom=profile.Add<Bloom>(false);
        bloom.active=true;
        bloom.threshold.Override(GameplayBloomThreshold);
        bloom.intensity.Override(GameplayBloomIntensity);
        bloom.scatter.Override(GameplayBloomScatter);
    }

    /// <summary>
    /// Turns on the glow keyword and sets glow color, inner, outer and power on the text's font
    /// material. Materials without a _GlowColor property are left untouched.
    /// </summary>
    private static void ConfigureEmissiveText(TMP_Text text)
    {
        if (text == null)
            return;

        Material material = text.fontMaterial;
        if (material == null || !material.HasProperty(TextGlowColorId))
            return;

        material.EnableKeyword(TextGlowKeyword);
        material.SetColor(TextGlowColorId, TextGlowColor);
        material.SetFloat(TextGlowInnerId, TextGlowInner);
        material.SetFloat(TextGlowOuterId, TextGlowOuter);
        material.SetFloat(TextGlowPowerId, TextGlowPower);
    }

    /// <summary>
    /// Finds a component by a slash-separated path relative to root. If the child or component is
    /// missing it throws InvalidOperationException naming the type and full path; this is the
    /// failure Build catches.
    /// </summary>
    private static T Require<T>(Transform root,string path)where T:Component
    {Transform t=root.Find(path);T value=t!=null?t.GetComponent<T>():null;if(value==null)throw new InvalidOperationException("Missing "+typeof(T).Name+" at '"+root.name+"/"+path+"'.");return value;}

    /// <summary>
    /// Any listener this class added earlier to the same button is removed before the new one is
    /// added, so rebinding never doubles a callback. The callback is recorded for removal on reset.
    /// </summary>
    private Button BindButton(Transform root,string path,UnityAction callback)
    {
        Button button=Require<Button>(root,path);
        if(buttonCallbacks.TryGetValue(button,out UnityAction prior))button.onClick.RemoveListener(prior);
        button.onClick.AddListener(callback);buttonCallbacks[button]=callback;return button;
    }

    /// <summary>
    /// Prepares a fresh battle: clears defeat and caption state, shows the battle root, hides the
    /// others and zeroes every age and serial. The concert graphic is primed at SongTime -3.6, the
    /// start of the count-in. The rhythm art is hidden until Render sees non-negative song time.
    /// </summary>
    public void BeginBattleVisuals()
    {
        if(!IsBound)return;ResetDefeatPresentation();ResetConcertCaptions();
        if(concertGraphic!=null && !concertGraphic.gameObject.activeSelf)concertGraphic.gameObject.SetActive(true);
        concertGraphic?.ResetPresentation();
        if(concertGraphic!=null)concertGraphic.Present(new RhythmCombatSnapshot{SongTime=-ConcertIntroSeconds},0f);
        if(concertGraphic!=null)rhythmArt.gameObject.SetActive(false);
        SetGameplayDimmingOverlay(GameplayOverlayAlpha, true);
        gameUI.SetActive(true);
        menuRoot.SetActive(false);
        pauseUI.SetActive(false);
        resultRoot.SetActive(false);
        paused=showingResults=false;
        UpdateSongClock(0f,0f);
        ResetFeedbackPresentation();
        enemyAlive=false;
        // Last-seen serials return to zero, so feedback fires on the first snapshot whose serials
        // differ from zero.
        deathAge=-1f;hitAge=HitDuration;burstAge=BurstDuration;judgementAge=objectJudgementAge=JudgementLifetime;animationTime=0f;missAge=MissFeedbackDuration;floatSequence=spellSequence=lastHealthLossSerial=lastJudgementSerial=0;
        pendingSpellKind=-1;runeReleaseAge=RuneReleaseDuration;releasedRuneName=null;parryRecoilAge=ParryRecoilDuration;
        handsArt.RightHandOffset=Vector2.zero;handsArt.RightHandTracking=false;handsArt.LeftCastProgress=handsArt.RightCastProgress=-1f;leftArmCastAge=rightArmCastAge=HandCastDuration;
        judgementText.text=objectJudgementText.text=wardDamageText.text=string.Empty;ClearFloatingLabels();
        SetEnemy(0,"THE FALLEN SOVEREIGN",true);
        timingArt.gameObject.SetActive(false);impactArt.Burst=0f;
        impactArt.RefreshGeometry();
    }

    /// <summary>
    /// Handles one frame of battle. The order matters: the overlay is refreshed, an active defeat
    /// sequence takes over and returns, and pause is synced before paused frames return early.
    /// Effect ages advance with scaled Time.deltaTime, so they freeze with time scale. Serial
    /// changes then trigger combo and failure feedback once each, and the HUD is refreshed. The
    /// concert path returns after presenting; the arena path animates the enemy, hands, atmosphere
    /// and labels.
    /// </summary>
    public void Render(RhythmCombatSnapshot state)
    {
        if(!IsBound || state==null || !gameUI.activeInHierarchy)return;
        EnsureGameplayDimmingOverlay();
        if(defeatSequenceActive){AdvanceDefeatSequence(Time.unscaledDeltaTime);return;}
        if(!showingResults && state.Paused!=paused)ShowPause(state.Paused);
        if(state.Paused || paused || showingResults)return;
        UpdateSongClock(state.SongTime,state.SongDuration);
        float dt=Time.deltaTime;animationTime+=dt;
        // Arm cast ages are capped at HandCastDuration, the value that marks a hand as idle.
        hitAge+=dt;burstAge+=dt;judgementAge+=dt;missAge+=dt;runeReleaseAge+=dt;parryRecoilAge+=dt;leftArmCastAge=Mathf.Min(HandCastDuration,leftArmCastAge+dt);rightArmCastAge=Mathf.Min(HandCastDuration,rightArmCastAge+dt);comboPunchAge+=dt;
        // A changed break serial means a combo break happened since the last frame; a rising Combo
        // arms the smaller punch instead.
        bool comboBreak=state.ComboBreakSerial!=lastComboBreakSerial;
        lastComboBreakSerial=state.ComboBreakSerial;
        if(comboBreak)
        {
            brokenCombo=Mathf.Max(0,state.LastBrokenCombo);breakingCombo=true;comboPunchAge=0f;comboPunchStrength=ComboBreakPunchScale;
        }
        else if(state.Combo>lastCombo){comboPunchAge=0f;comboPunchStrength=ComboPunchScale;}
        lastCombo=state.Combo;
        // Each new health-loss serial shows the failure feedback once. At zero health the defeat
        // sequence starts and advances in the same frame, and the rest of the frame is skipped.
        if(state.HealthLossSerial!=lastHealthLossSerial)
        {
            lastHealthLossSerial=state.HealthLossSerial;
            ShowFailure(state, comboBreak);
            if(state.PlayerHealth<=0f)
            {
                BeginDefeatSequence(state);
                AdvanceDefeatSequence(Time.unscaledDeltaTime);return;
            }
        }
        // Operator precedence groups this as (EnemyAlive and no death running) or IsSealing.
        recentFlow=Mathf.Clamp01(state.Flow);recoveryMultiplier=Mathf.Max(0f,state.HealthRecoveryMultiplier);enemyAlive=state.EnemyAlive && deathAge<0f || state.IsSealing;
        RefreshHud(state.Score,state.Combo,state.Accuracy,state.PlayerHealth,state.EnemyHealth);AnimateHud(state,dt);
        // A zero maximum shows an empty bar instead of dividing by zero.
        enemyHealthBar.value=state.EnemyMaximumHealth>0f ? Mathf.Clamp01(state.EnemyHealth/state.EnemyMaximumHealth):0f;
        enemyHealthFill.color=Violet;
        levelSlider.value=state.SongDuration>0f?Mathf.Clamp01(state.SongTime/state.SongDuration):0f;
        if(concertGraphic!=null)
        {
            concertGraphic.Present(state,dt);UpdateConcertCaption(state.SongTime,dt);
            // Lyrics and judgement text appear only once song time is non-negative; during the
            // count-in the judgement label is blanked.
            bool combatLyricsActive=state.SongTime>=0f;rhythmArt.gameObject.SetActive(combatLyricsActive);
            if(combatLyricsActive)
            {
                rhythmArt.Present(state,dt);
                UpdateObjectJudgement(state,dt);
            }
            else
            {
                objectJudgementText.text=string.Empty;
                objectJudgementText.alpha=0f;
            }
            return;
        }
        // Hand tracking pauses during rests and the count-in unless a seal is in progress.
        bool motionPaused=!state.IsSealing && (state.IsRest || state.SongTime<0f);
        // Hit flash starts at 1 on a hit and falls linearly to 0 over 0.28 s.
        float hitFlash=Mathf.Clamp01(1f-hitAge/HitDuration);
        enemyArt.Phase=animationTime;enemyArt.BeatPhase=state.BeatPhase;
        enemyArt.SectionIntensity=state.SectionIntensity;
        enemyArt.BossAttackProgress=state.BossAttackProgress;
        enemyArt.BossFinaleProgress=state.BossFinaleProgress;
        enemyArt.ParryRecoil=Mathf.Clamp01(1f-parryRecoilAge/ParryRecoilDuration);enemyArt.Hit=hitFlash;enemyArt.Staggered=false;
        enemyArt.Empowered=empoweredImpact;enemyArt.Dissolve=0f;
        // Over 0.7 s the enemy dissolves, rises 36 px and shrinks by 8%, then is hidden. At p =
        // 0.5 it has risen 18 px at scale 0.96.
        if(deathAge>=0f)
        {
            deathAge+=dt;float p=Mathf.Clamp01(deathAge/DeathDuration);enemyArt.Dissolve=p;enemyArt.rectTransform.anchoredPosition=enemyOrigin+Vector2.up*p*DeathRise;
            enemyArt.rectTransform.localScale=enemyScale*(1f-p*DeathShrink);if(p>=1f)enemyArt.gameObject.SetActive(false);
        }
        else if(!state.EnemyAlive)enemyArt.gameObject.SetActive(false);
        if(enemyArt.gameObject.activeSelf)enemyArt.RefreshGeometry();
        timingArt.gameObject.SetActive(false);
        rhythmArt.SetBossCastOrigin(enemyArt.GetBossCastOrigin());
        rhythmArt.Present(state,dt);
        impactArt.Burst=Mathf.Clamp01(1f-burstAge/BurstDuration);
        impactArt.Empowered=empoweredImpact;impactArt.RefreshGeometry();
        handsArt.Phase=animationTime;
        handsArt.Hit=hitFlash;
        handsArt.Empowered=false;
        Vector2 rightHandOffset=Vector2.zero;bool rightHandTracking=false;
        // The right hand follows the first started, non-preview slider cue. Its point is computed
        // by RhythmPatternMath from Path when that has at least two points, otherwise from the
        // start, control and end coordinates.
        if(!motionPaused && state.SliderActive)
        {
            foreach(RhythmCueView cue in state.Cues ?? Array.Empty<RhythmCueView>())
            {
                if(cue==null || cue.Kind!=RhythmNoteKind.Slider || !cue.Started || cue.Preview)
                    continue;
                float cursorX;
                float cursorY;
                if(cue.Path!=null && cue.Path.Length>=2)
                    RhythmPatternMath.PathPoint(cue.Path,cue.Progress,out cursorX,out cursorY);
                else
                    RhythmPatternMath.Point(cue.X,cue.Y,cue.ControlX,cue.ControlY,
                        cue.EndX,cue.EndY,cue.Progress,out cursorX,out cursorY);
                // Normalized cursor to design pixels, relative to the hand's neutral origin: (0.5,
                // 0.5) gives (960, 540) − (1570, 740) = (−610, −200).
                rightHandOffset=new Vector2(cursorX*DesignWidth,cursorY*DesignHeight)-RightHandNeutralOrigin;
                rightHandTracking=true;
                break;
            }
        }
        handsArt.RightHandTracking=rightHandTracking;
        // While tracking, the offset snaps to the cursor. Otherwise it eases back toward zero at a
        // rate of 9 per second: at 60 fps each frame covers 1 − e^−0.15, about 14%, of the
        // remaining gap.
        handsArt.RightHandOffset=rightHandTracking
            ? rightHandOffset
            : Vector2.Lerp(handsArt.RightHandOffset,rightHandOffset,1f-Mathf.Exp(-HandReturnSpeed*dt));
        // Cast progress runs 0..1 while a cast is running and is -1 when the hand is idle.
        handsArt.LeftCastProgress=leftArmCastAge<HandCastDuration?leftArmCastAge/HandCastDuration:-1f;
        handsArt.RightCastProgress=rightArmCastAge<HandCastDuration?rightArmCastAge/HandCastDuration:-1f;
        handsArt.RefreshGeometry();
        atmosphereArt.Phase=animationTime;atmosphereArt.BeatPhase=state.BeatPhase;atmosphereArt.SectionIntensity=state.SectionIntensity;atmosphereArt.RefreshGeometry();
        UpdateObjectJudgement(state,dt);
        // The judgement fades out over the last 0.25 s of its lifetime, and the damage text over
        // the last 0.24 s of its 1.1 s.
        judgementText.alpha=Mathf.Clamp01((globalFeedbackLifetime-judgementAge)/FeedbackFadeDuration);
        wardDamageText.alpha=Mathf.Clamp01((MissFeedbackDuration-missAge)/DamageFadeDuration);AnimateFloatingLabels(dt);
    }

    /// <summary>Offsets the whole interface during the brief first-person lunge before results appear.</summary>
    private void BeginDefeatSequence(RhythmCombatSnapshot state)
    {
        // The defeat age starts at zero here and AdvanceDefeatSequence accumulates it.
        defeatSequenceActive=true;
        defeatSequenceAge=0f;
        // Concert defeat refreshes the HUD once and starts the rhythm, concert and audio failure
        // effects; AdvanceDefeatSequence drives the rest.
        if(concertGraphic!=null)
        {
            enemyAlive=false;
            RefreshHud(state.Score,state.Combo,state.Accuracy,state.PlayerHealth,state.EnemyHealth);
            rhythmArt.BeginDefeat();concertGraphic.BeginFailure();controller?.BeginDefeatAudio();return;
        }
        // The arena enemy is reset to a full, alive pose and any dissolve is cancelled, so the
        // lunge starts from rest.
        enemyAlive=true;
        deathAge=-1f;
        RefreshHud(state.Score,state.Combo,state.Accuracy,state.PlayerHealth,state.EnemyHealth);
        enemyHealthBar.value=state.EnemyMaximumHealth>0f ? Mathf.Clamp01(state.EnemyHealth/state.EnemyMaximumHealth):0f;
        levelSlider.value=state.SongDuration>0f?Mathf.Clamp01(state.SongTime/state.SongDuration):0f;
        enemyArt.gameObject.SetActive(true);
        enemyArt.color=Color.white;
        enemyArt.Dissolve=0f;enemyArt.BossFinaleProgress=0f;enemyArt.BossAttackProgress=0f;
        enemyArt.Hit=enemyArt.ParryRecoil=0f;enemyArt.Staggered=false;
        enemyArt.rectTransform.anchoredPosition=enemyOrigin;
        enemyArt.rectTransform.localScale=enemyScale;
        enemyArt.RefreshGeometry();
        timingArt.gameObject.SetActive(false);
        rhythmArt.BeginDefeat();
        controller?.BeginDefeatAudio();
        handsArt.RightHandOffset=Vector2.zero;
        handsArt.RightHandTracking=false;
        handsArt.LeftCastProgress=handsArt.RightCastProgress=-1f;leftArmCastAge=rightArmCastAge=HandCastDuration;
        handsArt.rectTransform.anchoredPosition=handsOrigin;
        handsArt.rectTransform.localRotation=handsRotationOrigin;
        handsArt.rectTransform.localScale=handsScale;
        impactArt.Burst=0f;
        impactArt.DefeatVignette=0f;
        impactArt.Empowered=true;
        impactArt.gameObject.SetActive(true);
        impactArt.RefreshGeometry();
        stage.anchoredPosition=stageOrigin;
    }

    /// <summary>Eases the player forward, shakes the world, drops the hands, then hands off to results.</summary>
    private void AdvanceDefeatSequence(float deltaTime)
    {
        // Concert defeat follows the graphic's failure progress. The HUD pull is applied and the
        // failure captions are split at 0.48. At progress 0.74 the second caption is at (0.74 −
        // 0.48) / 0.52 = 0.5, the middle of its slot. The sequence ends when the graphic stops
        // reporting failure animation.
        if(concertGraphic!=null)
        {
            concertGraphic.AdvanceEnding(deltaTime);
            rhythmArt.AdvanceTransientEffects(deltaTime);
            float progress=concertGraphic.FailureProgress;
            AnimateConcertHudPull(progress);
            ShowConcertCaption(progress < ConcertCaptionSwitchFraction ? FailureFirstCaption : FailureLastCaption,
                progress < ConcertCaptionSwitchFraction ? progress/ConcertCaptionSwitchFraction
                : (progress-ConcertCaptionSwitchFraction)/(1f-ConcertCaptionSwitchFraction));
            defeatSequenceActive=concertGraphic.IsFailureAnimating;return;
        }
        defeatSequenceAge+=Mathf.Max(0f,deltaTime);rhythmArt.AdvanceTransientEffects(deltaTime);
        // Timeline: windup to 1.18 s, attack to 1.60 s, hold to 2.75 s.
        float windupEnd=DefeatWindupDuration;
        float attackEnd=windupEnd+DefeatAttackDuration;
        float totalEnd=attackEnd+DefeatDownHoldDuration;
        // At the end, stage shake and impact are cleared and the flag is dropped, which lets
        // results be revealed.
        if(defeatSequenceAge>=totalEnd)
        {
            defeatSequenceActive=false;defeatSequenceAge=totalEnd;
            stage.anchoredPosition=stageOrigin;
            stage.localRotation=stageRotationOrigin;
            impactArt.Burst=0f;
            impactArt.DefeatVignette=0f;
            impactArt.gameObject.SetActive(false);
            impactArt.RefreshGeometry();
            return;
        }
        float attackLocal=-1f;
        float lungeProgress=0f;
        float lunge;
        float handDrop;
        // Lunge rises linearly to 0.7 during windup, then from 0.7 to 1 during the attack while
        // the hands drop on a smoothstep; during the hold both stay at 1.
        if(defeatSequenceAge<windupEnd)
        {
            lunge=Mathf.Clamp01(defeatSequenceAge/DefeatWindupDuration)*0.7f;
            handDrop=0f;
        }
        else if(defeatSequenceAge<attackEnd)
        {
            attackLocal=defeatSequenceAge-windupEnd;
            lungeProgress=Mathf.Clamp01(attackLocal/DefeatAttackDuration);
            lunge=Mathf.Lerp(0.7f,1f,lungeProgress);
            handDrop=Mathf.SmoothStep(0f,1f,lungeProgress);
        }
        else
        {
            attackLocal=DefeatAttackDuration+(defeatSequenceAge-attackEnd);
            lunge=1f;
            handDrop=1f;
        }
        // The pulse is 1 at the start of the attack and fades to 0 over 0.42 s; the clamp keeps it
        // at 0 through the hold.
        float attackPulse=attackLocal<0f ? 0f
            : Mathf.Clamp01(1f-attackLocal/DefeatAttackDuration);
        // Boss approach grows to 0.035 during windup, then follows 0.035 + 0.2·sin(π/2·p) during
        // the attack, reaching 0.235. It is 0.12 throughout the hold.
        float bossApproach=attackLocal < 0f
            ? Mathf.Clamp01(defeatSequenceAge/DefeatWindupDuration)*0.035f
            : attackLocal < DefeatAttackDuration
                ? 0.035f + DefeatBossLungeScale
                    * Mathf.Sin(lungeProgress*Mathf.PI*0.5f)
                : 0.12f;
        // The boss scales by 1 + approach and moves down 52 px per unit: at 0.12 that is 6.24 px.
        enemyArt.rectTransform.localScale=enemyScale*(1f+bossApproach);
        enemyArt.rectTransform.anchoredPosition=enemyOrigin+Vector2.down*(DefeatBossLungePixels*bossApproach);
        enemyArt.Phase+=Mathf.Max(0f,deltaTime);
        enemyArt.BossAttackProgress=lunge;
        enemyArt.Hit=attackPulse;
        enemyArt.RefreshGeometry();
        handsArt.Hit=attackPulse;
        // Fully dropped hands sit 155 px lower, at 82% scale, rotated 13 degrees.
        handsArt.rectTransform.anchoredPosition=handsOrigin+Vector2.down*(DefeatHandDropPixels*handDrop);
        handsArt.rectTransform.localScale=Vector3.Lerp(handsScale,handsScale*DefeatHandScale,handDrop);
        handsArt.rectTransform.localRotation=handsRotationOrigin*Quaternion.Euler(
            0f,0f,DefeatHandFallDegrees*handDrop);
        handsArt.RefreshGeometry();
        impactArt.Burst=attackPulse;
        // The vignette starts at full strength with the attack and fades over 0.95 s.
        impactArt.DefeatVignette=attackLocal<0f
            ? 0f
            : Mathf.Clamp01(1f-attackLocal/DefeatVignetteDuration);
        impactArt.RefreshGeometry();
        // Shake starts at full strength with the attack and decays to nothing over 0.58 s.
        float shakeStrength=attackLocal<0f
            ? 0f
            : Mathf.Clamp01(1f-attackLocal/DefeatShakeDuration);
        if(shakeStrength>0f)
        {
            // Different frequencies on x, y and rotation keep the shake from tracing a repeating
            // line. Amplitude scales with shakeStrength up to 26 pixels and 1.6 degrees.
            Vector2 shakeDirection=new Vector2(
                Mathf.Sin(attackLocal*76f+1.2f),
                Mathf.Cos(attackLocal*63f+0.4f));
            stage.anchoredPosition=stageOrigin+shakeDirection*DefeatShakePixels*shakeStrength;
            stage.localRotation=stageRotationOrigin*Quaternion.Euler(
                0f,0f,Mathf.Sin(attackLocal*84f)*DefeatShakeDegrees*shakeStrength);
        }
        else
        {
            stage.anchoredPosition=stageOrigin;
            stage.localRotation=stageRotationOrigin;
        }
    }

    /// <summary>
    /// Restores the pulled HUD, stage, hands, enemy and impact art to their rest values. Every
    /// reference is null-checked, so this is also called during reset before binding has completed.
    /// </summary>
    private void ResetDefeatPresentation()
    {
        RestoreConcertHud();
        defeatSequenceActive=false;defeatSequenceAge=0f;
        if(stage!=null)
        {
            stage.anchoredPosition=stageOrigin;
            stage.localRotation=stageRotationOrigin;
        }
        if(handsArt!=null)
        {
            handsArt.rectTransform.anchoredPosition=handsOrigin;
            handsArt.rectTransform.localRotation=handsRotationOrigin;
            handsArt.rectTransform.localScale=handsScale;
            handsArt.RightHandOffset=Vector2.zero;
            handsArt.RightHandTracking=false;
            handsArt.LeftCastProgress=handsArt.RightCastProgress=-1f;leftArmCastAge=rightArmCastAge=HandCastDuration;
            handsArt.Hit=0f;
            handsArt.Empowered=false;
            handsArt.RefreshGeometry();
        }
        if(enemyArt!=null)
        {
            enemyArt.rectTransform.anchoredPosition=enemyOrigin;
            enemyArt.rectTransform.localScale=enemyScale;
            enemyArt.color=Color.white;
            // -1 is the idle attack value, the same one SetEnemy uses.
            enemyArt.BossAttackProgress=-1f;
            enemyArt.BossFinaleProgress=0f;
            enemyArt.Hit=0f;
            enemyArt.ParryRecoil=0f;
            enemyArt.RefreshGeometry();
        }
        if(impactArt!=null)
        {
            impactArt.Burst=0f;
            impactArt.DefeatVignette=0f;
            impactArt.Empowered=false;
            impactArt.gameObject.SetActive(false);
            impactArt.RefreshGeometry();
        }
    }

    /// <summary>
    /// Maps a screen point to the playfield with x from the left and y from the top. It fails when
    /// unbound, paused, on results, or when the menu or battle state is wrong, and also when the
    /// point is outside the stage or over an active, interactable Selectable such as the Pause
    /// button. Example: a stage rect from (−960, −540) to (960, 540) maps local (−480, 270) to
    /// (0.25, 0.25).
    /// </summary>
    public bool TryGetPlayfieldPoint(Vector2 screenPosition,out Vector2 normalized)
    {
        normalized=Vector2.zero;
        if(!IsBound || paused || showingResults || !gameUI.activeInHierarchy || menuRoot.activeInHierarchy)return false;
        // Overlay canvases use a null camera for the conversion; other render modes use the
        // canvas's world camera.
        Camera camera=authoredCanvas.renderMode==RenderMode.ScreenSpaceOverlay?null:authoredCanvas.worldCamera;
        if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(stage,screenPosition,camera,out Vector2 local))return false;
        Rect r=stage.rect;
        if(!r.Contains(local))return false;
        if(EventSystem.current!=null)
        {
            uiHits.Clear();
            var data=new PointerEventData(EventSystem.current){position=screenPosition};
            EventSystem.current.RaycastAll(data,uiHits);
            foreach(RaycastResult hit in uiHits)
            {
                Selectable selectable=hit.gameObject.GetComponentInParent<Selectable>();
                if(selectable!=null && selectable.IsActive() && selectable.IsInteractable())return false;
            }
        }
        normalized=new Vector2((local.x-r.xMin)/r.width,(r.yMax-local.y)/r.height);
        return true;
    }

    public bool ContainsEnemy(Vector2 screenPosition)
    {
        // Only a living enemy can be hit, and only through a point that TryGetPlayfieldPoint
        // accepts.
        if(!enemyAlive || enemyArt==null || !TryGetPlayfieldPoint(screenPosition,out Vector2 normalized))return false;
        // With the enemy art hidden, as in the concert layout, the hit test becomes a distance
        // check around the cookie centre.
        if(!enemyArt.gameObject.activeInHierarchy)
        {
            return RhythmPatternMath.Near(normalized.x,normalized.y,
                ConcertCookieNormalizedX,ConcertCookieNormalizedY,
                VoidRadiusPixels);
        }
        Rect r=enemyArt.rectTransform.rect;
        // The normalized stage point is spread across the enemy art's own rect, flipping y back to
        // a bottom-up local coordinate.
        var local=new Vector2(r.xMin+normalized.x*r.width,r.yMax-normalized.y*r.height);
        return enemyArt.ContainsEnemyPoint(local);
    }

    public void ShowSpell(int kind,float targetX,float targetY)
    {
        if(!IsBound || paused || showingResults || !gameUI.activeInHierarchy)return;
        // Recorded for the next ShowImpact call.
        pendingSpellKind=kind;
        if(concertGraphic!=null)
        {
            concertGraphic.QueueSpell(kind,targetX,targetY);
            return;
        }
        // A kind 2 spell also releases the most recently named rune and restarts its release
        // animation.
        if(kind==2)
        {
            releasedRuneName=lastRuneName;
            runeReleaseAge=0f;
        }
        // Post-increment alternates hands: sequence 0 casts left, 1 right, 2 left, and so on.
        bool rightHand=spellSequence++%2!=0;
        if(rightHand)rightArmCastAge=0f;else leftArmCastAge=0f;
        rhythmArt.QueueSpell(kind,handsArt.GetGemOrigin(rightHand),
            new Vector2(targetX,targetY));
    }

    /// <summary>Forwards an exact-target projectile feedback request to the concert graphic.</summary>
    public void QueueFeedingProjectile(int kind,float normalizedX,float normalizedY)
    {
        // Only forwarded while a concert graphic exists and battle input is live.
        if(!IsBound || paused || showingResults || !gameUI.activeInHierarchy || concertGraphic==null)return;
        concertGraphic.QueueFeedingProjectile(kind,normalizedX,normalizedY);
    }

    public void SetEnemy(int variant,string enemyName,bool isBoss)
    {
        if(!IsBound)return;
        // Resets the death, hit and burst timers whichever presentation is active.
        enemyAlive=true;deathAge=-1f;hitAge=HitDuration;
        burstAge=BurstDuration;
        if(concertGraphic!=null)
        {
            enemyArt.gameObject.SetActive(false);return;
        }
        // The arena art is always set to variant 0 with Sovereign on, and starts in an idle,
        // undamaged pose at its rest transform.
        enemyArt.Variant=0;enemyArt.Sovereign=true;
        enemyArt.BossFinaleProgress=0f;enemyArt.BossAttackProgress=-1f;
        enemyArt.ParryRecoil=enemyArt.Dissolve=enemyArt.Hit=0f;enemyArt.Staggered=false;
        enemyArt.color=Color.white;enemyArt.rectTransform.anchoredPosition=enemyOrigin;
        enemyArt.rectTransform.localScale=enemyScale;enemyArt.gameObject.SetActive(true);enemyArt.RefreshGeometry();
        enemyHealthBar.value=1f;timingArt.Approach=-1f;timingArt.gameObject.SetActive(false);
    }

    public void ShowImpact(string judgement,float damage,bool empowered)
    {
        // Consumes the pending spell kind, so each impact pairs with the most recent spell. Kinds
        // 4 and 2 count as empowered.
        if(!IsBound || !gameUI.activeInHierarchy || paused || showingResults)return;int spellKind=pendingSpellKind;pendingSpellKind=-1;empoweredImpact=spellKind==4 || spellKind==2;
        // Kind 4 also starts the parry recoil.
        if(spellKind==4)parryRecoilAge=0f;
        // The hit flash restarts only when damage landed or the impact was empowered.
        if(damage>0f || empoweredImpact)hitAge=0f;
    }
    /// <summary>Signals a cleared Concert without overriding its rhythmic void capture.</summary>
    public void BeginSuccessfulRun()
    {
        // The guards keep a finale that is already running, or results on screen, from restarting
        // the finale.
        if(!IsBound || concertGraphic==null || showingResults || concertFinaleActive)return;
        enemyAlive=false;concertFinaleActive=true;concertFinaleAge=0f;
        concertGraphic.BeginFinale();timingArt.gameObject.SetActive(false);
    }

    /// <summary>Starts a boss defeat on the concert graphic; legacy enemy graphics remain only as fallback.</summary>
    public void EnemyDefeated(bool isBoss)
    {
        // Zeroing deathAge and burstAge starts the dissolve and burst that Render animates on the
        // arena path.
        if(!IsBound)return;enemyAlive=false;deathAge=burstAge=0f;empoweredImpact=isBoss;
        // On the concert path only a boss defeat starts the finale and its victory caption.
        if(concertGraphic!=null && isBoss)
        {
            concertFinaleActive=true;concertFinaleAge=0f;
            concertGraphic.BeginFinale();
        }
        timingArt.gameObject.SetActive(false);judgementText.text=string.Empty;
    }

    public void ShowPause(bool show)
    {
        // The pause overlay is shown only when results are not on screen; any countdown is always
        // cleared.
        if(!IsBound)return;paused=show;bool active=show && !showingResults;pauseUI.SetActive(active);
        pauseCircle?.SetActive(active);pauseTitleText?.gameObject.SetActive(active);pauseResumeButton?.gameObject.SetActive(active);pauseReturnButton?.gameObject.SetActive(active);
        if(resumeCountdownText!=null)
        {
            resumeCountdownText.text=string.Empty;resumeCountdownText.gameObject.SetActive(false);
        }
    }

    /// <summary>Shows the resume countdown on the pause overlay with its controls hidden.</summary>
    public void ShowResumeCountdown(string value)
    {
        // Shows the pause overlay with its circle, title and buttons hidden; a null or empty value
        // hides the countdown text while the overlay stays up.
        if(!IsBound || showingResults || resumeCountdownText==null)return;
        pauseUI.SetActive(true);pauseCircle?.SetActive(false);pauseTitleText?.gameObject.SetActive(false);
        pauseResumeButton?.gameObject.SetActive(false);pauseReturnButton?.gameObject.SetActive(false);
        resumeCountdownText.text=value ?? string.Empty;
        resumeCountdownText.gameObject.SetActive(!string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// Clears defeat and caption state, hides pause and the concert graphic, and sets the results
    /// to alpha 0 with the circle at 0.88 scale so Update can reveal them. It then fills the text
    /// and opens the vignette on the results circle.
    /// </summary>
    public void ShowResults(RhythmRunResult result,bool setupFailure=false)
    {
        if(!IsBound || result==null)return;
        ResetDefeatPresentation();
        ResetConcertCaptions();
        showingResults=true;
        paused=false;
        pauseUI.SetActive(false);
        timingArt.gameObject.SetActive(false);
        resultRevealAge=0f;resultTransitionFadeActive=false;
        if(resultCircleTransform!=null)resultCircleTransform.localScale=resultCircleRestScale*ResultsCircleStartScale;
        SetGraphicGroupAlpha(resultRevealGraphics,resultRevealColors,0f);
        if(concertGraphic!=null && concertGraphic.gameObject.activeSelf)concertGraphic.gameObject.SetActive(false);
        resultRoot.SetActive(true);
        resultTitle.text="RUN COMPLETE";
        // A reason is shown only for setup failures, and only when it is non-empty.
        if(setupFailure)
        {
            resultReason.text=result.Reason??string.Empty;
            resultReason.gameObject.SetActive(!string.IsNullOrEmpty(resultReason.text));
        }
        else
        {
            resultReason.text=string.Empty;
            resultReason.gameObject.SetActive(false);
        }
        // Score is zero-padded to seven digits (12345 becomes 0012345) and accuracy is shown with
        // two decimals.
        resultStats.text="<size="+ResultsScoreSize+">"+result.Score.ToString("0000000")+"</size>\n<size="+ResultsCaptionSize+"><color=#98A6C0>SCORE</color></size>\n\n<size="+ResultsBodySize+">"+result.Accuracy.ToString("0.00")+"% accuracy    ·    "+result.BestCombo+
            "× best combo\n\n<color=#83F3F2>Perfect  "+result.PerfectHits+"</color>    Alright  "+result.AlrightHits+"    Ew  "+result.EwHits+
            "    <color=#F79BAF>Miss  "+result.Misses+"</color></size>";
        // The focal uses the circle's rest scale, not the 0.88 start scale just applied.
        Vector2 focalCenter=GetResultsTransitionFocal(out float focalRadius);
        SceneTransitionVignette.RevealResults(focalCenter,focalRadius);
    }

    /// <summary>
    /// Every text is null-checked, so this can run before or after binding. The tempo readout shows
    /// health clamped to 0..100 and rounded up: 42.3 shows as 43. Drops in health snap the ward
    /// fill down at once. Rises only move targetHealth, so with 0.8 shown a new 0.9 keeps showing
    /// 0.8 until AnimateHud eases it up.
    /// </summary>
    public void RefreshHud(int score,int combo,float accuracy,float playerHealth,float enemyHealth)
    {
        if(scoreText!=null)
            scoreText.text=score.ToString("0000000")+"\n<size="+ScoreAccuracySize+">"+accuracy.ToString("0.00")+"%</size>";
        if(comboText!=null)
            comboText.text=combo+"×";
        if(wardText!=null)
            wardText.text=TempoLabel+Mathf.CeilToInt(Mathf.Clamp(playerHealth,0f,PlayerMaximumHealth));
        float normalizedHealth=Mathf.Clamp01(playerHealth/PlayerMaximumHealth);
        // A wrong press's authoritative penalty must start the fill deteriorating on the same
        // frame; smooth recovery still runs independently when health did not decrease.
        if(healthDamagePending || normalizedHealth<displayedHealth)displayedHealth=normalizedHealth;
        healthDamagePending=false;targetHealth=normalizedHealth;
        if(wardBar!=null)wardBar.SetValueWithoutNotify(displayedHealth);
    }

    private void UpdateSongClock(float elapsed,float duration)
    {
        if(timeText!=null)
            timeText.text=SongClockLabel+FormatSongTime(elapsed)+" / "+FormatSongTime(duration);
    }

    /// <summary>
    /// Negative times clamp to zero; minutes are unpadded and seconds two digits, so 125.7 becomes
    /// "2:05".
    /// </summary>
    private static string FormatSongTime(float seconds)
    {
        int whole=Mathf.FloorToInt(Mathf.Max(0f,seconds));
        return (whole/SecondsPerMinute).ToString()+":"+(whole%SecondsPerMinute).ToString("00");
    }
    /// <summary>
    /// Eases the fill toward its target at a rate of 7 per second, about 11% of the gap per frame
    /// at 60 fps. Health color bands are: at or below 0.3, at or below 0.6, and above. A miss punch
    /// flashes the fill and ward text toward white and Paper. Combo, judgement and damage labels
    /// scale by their own punches.
    /// </summary>
    private void AnimateHud(RhythmCombatSnapshot state,float dt)
    {
        displayedHealth=Mathf.Lerp(displayedHealth,targetHealth,1f-Mathf.Exp(-HealthFillRecoverySpeed*dt));
        wardBar.SetValueWithoutNotify(displayedHealth);

        Color healthColor=targetHealth<=LowHealthThreshold?Rose:targetHealth<=WarningHealthThreshold?Gold:Cyan;
        float miss=Punch(missAge);
        if(wardHealthFill!=null)
            wardHealthFill.color=Color.Lerp(healthColor,Color.white,miss);

        wardText.color=Color.Lerp(healthColor,Paper,miss);
        // The beat pulse is (1 − fractional beat phase)³: 1 on the beat, 0.125 at half a beat. It
        // only runs while play is live, and adds at most 3.5% scale.
        float beat=state.SongTime>=0f && !state.IsRest && (state.EnemyAlive || state.IsSealing)?Mathf.Pow(1f-Mathf.Repeat(state.BeatPhase,1f),WardBeatSharpness):0f;
        wardText.rectTransform.localScale=wardScale*(1f+beat*WardBeatScale+miss*0.12f);

        comboText.rectTransform.localScale=comboScale*(1f+Punch(comboPunchAge)*comboPunchStrength);
        // Rose only while a break's miss window is still open; otherwise the color depends on
        // whether a combo is held.
        comboText.color=breakingCombo && missAge<MissFeedbackDuration?Rose:state.Combo>0?Cyan:Paper;
        judgementText.rectTransform.localScale=judgementScale*(1f+miss*MissPunchScale);
        wardDamageText.rectTransform.localScale=wardDamageScale*(1f+miss*MissPunchScale);
    }

    /// <summary>Shows the miss or break readout at the failed cue and arms the health and combo punches.</summary>
    private void ShowFailure(RhythmCombatSnapshot state,bool comboBroke)
    {
        // Restarts the miss, global and object judgement timers together.
        missAge=judgementAge=objectJudgementAge=0f;
        objectFeedbackLifetime=JudgementLifetime;
        // A positive loss makes the next RefreshHud snap the fill down even if the value did not
        // drop.
        healthDamagePending=state.LastHealthLoss>0f;breakingCombo=comboBroke;
        rhythmArt.ShowMiss(state.HealthLossX,state.HealthLossY);
        objectJudgementText.text=state.LastHealthLossKind==SliderBreakLossKind?"break":"miss";
        objectJudgementText.color=Rose;
        // The label is placed at the failure point, converted to design pixels and shifted 34
        // design pixels on y.
        PlaceArtLabel(objectJudgementText,new Vector2(
            state.HealthLossX*DesignWidth,
            state.HealthLossY*DesignHeight+JudgementOffset));
        objectJudgementOrigin=objectJudgementText.rectTransform.anchoredPosition;
    }

    /// <summary>
    /// Quadratic fall-off from 1 at age 0 to 0 at 0.24 s; at 0.12 s it is 0.25.
    /// </summary>
    private static float Punch(float age) { float n=1f-Mathf.Clamp01(age/FeedbackPunchDuration);return n*n; }

    /// <summary>
    /// Returns text scales and size to their captured rest values and clears every combo, health
    /// and feedback counter. Each reference is null-checked.
    /// </summary>
    private void ResetFeedbackPresentation()
    {
        if(comboText!=null)comboText.rectTransform.localScale=comboScale;
        if(wardText!=null)wardText.rectTransform.localScale=wardScale;
        if(objectJudgementText!=null)
        {
            objectJudgementText.rectTransform.localScale=objectJudgementScale;
            objectJudgementText.rectTransform.sizeDelta=objectJudgementSize;
        }
        if(judgementText!=null)judgementText.rectTransform.localScale=judgementScale;
        if(wardDamageText!=null)wardDamageText.rectTransform.localScale=wardDamageScale;
        if(rhythmArt!=null)rhythmArt.ResetEffects();
        lastCombo=lastComboBreakSerial=brokenCombo=0;breakingCombo=false;comboPunchAge=FeedbackPunchDuration;comboPunchStrength=0f;
        displayedHealth=targetHealth=recoveryMultiplier=1f;recentFlow=InitialFlow;
        objectFeedbackLifetime=globalFeedbackLifetime=JudgementLifetime;
        healthDamagePending=false;objectJudgementOrigin=Vector2.zero;
    }

    /// <summary>
    /// Animates judgement text centered immediately above its target void
    /// without retriggering on later frames.
    /// </summary>
    private void UpdateObjectJudgement(RhythmCombatSnapshot state,float deltaTime)
    {
        // Ages before checking the serial, so a new judgement restarts its own age from zero this
        // frame.
        objectJudgementAge+=deltaTime;
        if(state.JudgementSerial!=lastJudgementSerial)
        {
            lastJudgementSerial=state.JudgementSerial;
            // Misses replace the label unless this frame already showed a slider "break". Positive
            // scores replace it only after a miss has aged 0.55 s: a 300 at missAge 0.3 is
            // dropped, and at 0.6 it shows PERFECT.
            int score=state.LastJudgement;
            // Protect the dedicated Miss readout throughout its red-failure window, and keep the
            // "break" label that ShowFailure gave a slider break this frame.
            if((score<=0 && !(missAge<=0f && state.LastHealthLossKind==SliderBreakLossKind)) || missAge>=MissPriorityDuration)
            {
                objectJudgementAge=0f;
                objectFeedbackLifetime=JudgementLifetime;
                // Scores 300, 200 and 100 have labels; any other score reads as MISS.
                objectJudgementText.text=score==300?"PERFECT":score==200?"ALRIGHT":score==100?"EW":"MISS";
                objectJudgementText.color=score==300?Cyan:score==200?Gold:score==100?Paper:Rose;
                PlaceArtLabel(objectJudgementText,new Vector2(
                    state.JudgementX*DesignWidth,
                    state.JudgementY*DesignHeight+VoidRadiusPixels+JudgementOffset));
                objectJudgementOrigin=objectJudgementText.rectTransform.anchoredPosition;
            }
        }
        // Over the lifetime the label rises 18 px and fades in its final 0.25 s. With lifetime 0.7
        // and age 0.5, alpha is 0.8 and the rise is about 12.9 px.
        float normalizedAge=Mathf.Clamp01(objectJudgementAge/objectFeedbackLifetime);
        objectJudgementText.alpha=Mathf.Clamp01((objectFeedbackLifetime-objectJudgementAge)/
            FeedbackFadeDuration);
        objectJudgementText.rectTransform.anchoredPosition=
            objectJudgementOrigin+Vector2.up*normalizedAge*JudgementRise;
        objectJudgementText.rectTransform.localScale=objectJudgementScale*
            (1f+Punch(objectJudgementAge)*MissPunchScale);
    }

    /// <summary>
    /// Returns the first started non-preview cue; failing that the first non-preview cue; otherwise
    /// null.
    /// </summary>
    private static RhythmCueView CurrentCue(RhythmCombatSnapshot state)
    {
        RhythmCueView resident=null;
        foreach(RhythmCueView cue in state.Cues ?? Array.Empty<RhythmCueView>())
        {
            if(cue==null || cue.Preview)continue;
            if(cue.Started)return cue;
            if(resident==null)resident=cue;
        }
        return resident;
    }

    /// <summary>
    /// Shapes 1 and 3 have their own names; every other value uses the lightning name.
    /// </summary>
    private static string RuneName(int shape)
    {
        switch(shape)
        {
            case 1:return "ISA / SHORT STROKE";
            case 3:return "KENAZ / ANGLED STROKE";
            default:return"SOWILO / LIGHTNING";
        }
    }

    private const string TextGlowKeyword="GLOW_ON";
    /// <summary>
    /// Property IDs are resolved once and reused by ConfigureEmissiveText.
    /// </summary>
    private static readonly int TextGlowColorId=Shader.PropertyToID("_GlowColor");
    private static readonly int TextGlowInnerId=Shader.PropertyToID("_GlowInner");
    private static readonly int TextGlowOuterId=Shader.PropertyToID("_GlowOuter");
    private static readonly int TextGlowPowerId=Shader.PropertyToID("_GlowPower");
    /// <summary>
    /// Components above 1 give the glow an HDR color, so it can pass the 0.85 bloom threshold.
    /// </summary>
    private static readonly Color TextGlowColor=new Color(0.32f,1.25f,1.4f,0.62f);

    /// <summary>Keeps arbitrary enemy-relative feedback inside the shared battle art board.</summary>
    private static void PlaceArtLabel(TMP_Text label,Vector2 point)
    {
        // Clamps the label's centre so the whole label stays inside 1920×1080, then converts the
        // top-left design point to a centre-origin anchored position. A label 200 wide placed at
        // (10, 500) is clamped to x = 100 and anchored at (−860, 40).
        Rect rect=label.rectTransform.rect;
        float halfWidth=Mathf.Min(rect.width*0.5f,DesignWidth*0.5f);
        float halfHeight=Mathf.Min(rect.height*0.5f,DesignHeight*0.5f);
        point.x=Mathf.Clamp(point.x,halfWidth,DesignWidth-halfWidth);
        point.y=Mathf.Clamp(point.y,halfHeight,DesignHeight-halfHeight);
        label.rectTransform.anchoredPosition=new Vector2(
            point.x-DesignWidth*0.5f,
            DesignHeight*0.5f-point.y);
    }

    /// <summary>Registers an authored graphic for the concert's HUD pull.</summary>
    private void CacheConcertHud(RectTransform rect)
    {
        // Records the rest position, scale and every child graphic's color, so the pull can be
        // undone by RestoreConcertHud.
        if(rect==null)return;Graphic[] graphics=rect.GetComponentsInChildren<Graphic>(true);
        Color[] colors=new Color[graphics.Length];
        for(int index=0;index<graphics.Length;index++)colors[index]=graphics[index].color;
        concertHud.Add(new ConcertHudElement{Rect=rect,
            AnchoredPosition=rect.anchoredPosition,
            LocalPosition=rect.localPosition,Scale=rect.localScale,
            Graphics=graphics,Colors=colors});
    }

    /// <summary>Draws HUD graphics into the cookie's authored orbit without changing input anchors.</summary>
    private void AnimateConcertHudPull(float progress)
    {
        // Pulls each recorded HUD element toward the cookie centre as failure progress moves
        // between 0.12 and 0.86. The cookie point is taken into each parent's local space, and the
        // anchored position shifts by that same local delta. Scale and alpha shrink toward zero by
        // the same amount. At progress 0.49 the amount is 0.5: halfway there, at half scale and
        // half alpha.
        if(concertGraphic==null)return;
        Rect r=concertGraphic.rectTransform.rect;
        Vector3 target=concertGraphic.rectTransform.TransformPoint(new Vector3(
            Mathf.Lerp(r.xMin,r.xMax,ConcertCookieNormalizedX),
            Mathf.Lerp(r.yMax,r.yMin,ConcertCookieNormalizedY),0f));
        float amount=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(
            ConcertHudPullStart,ConcertHudPullEnd,progress));
        foreach(ConcertHudElement element in concertHud)
        {
            if(element.Rect==null || element.Rect.parent==null)continue;
            Vector3 targetLocal=element.Rect.parent.InverseTransformPoint(target);
            Vector2 destination=element.AnchoredPosition+
                (Vector2)(targetLocal-element.LocalPosition);
            element.Rect.anchoredPosition=Vector2.Lerp(element.AnchoredPosition,destination,amount);
            element.Rect.localScale=element.Scale*(1f-amount);
            for(int index=0;index<element.Graphics.Length;index++)
            {
                if(element.Graphics[index]==null)continue;
                Color color=element.Colors[index];color.a*=1f-amount;
                element.Graphics[index].color=color;
            }
        }
    }

    /// <summary>
    /// Puts every recorded element back at its rest anchored position, scale and colors.
    /// </summary>
    private void RestoreConcertHud()
    {
        foreach(ConcertHudElement element in concertHud)
        {
            if(element.Rect==null)continue;
            element.Rect.anchoredPosition=element.AnchoredPosition;
            element.Rect.localScale=element.Scale;
            for(int index=0;index<element.Graphics.Length;index++)
            {
                if(element.Graphics[index]!=null)
                    element.Graphics[index].color=element.Colors[index];
            }
        }
    }

    /// <summary>
    /// Clears the finale timer too, so a later finale restarts its caption from the beginning.
    /// </summary>
    private void ResetConcertCaptions()
    {
        concertFinaleActive=false;concertFinaleAge=0f;
        if(concertCaption==null)return;
        concertCaption.text=string.Empty;concertCaption.alpha=0f;
    }

    private void EnsureGameplayDimmingOverlay()
    {
        if(gameplayDimmingOverlay==null)
            return;
        // Keeps the battle overlay at its fixed alpha on every frame.
        SetGameplayDimmingOverlay(GameplayOverlayAlpha, true);
    }

    private void SetGameplayDimmingOverlay(float alpha, bool visible)
    {
        if(gameplayDimmingOverlay==null)
            return;
        Color color=gameplayDimmingOverlay.color;
        color.a=Mathf.Clamp01(alpha);
        gameplayDimmingOverlay.color=color;
        // A zero alpha also deactivates the overlay, so it never draws while fully transparent.
        gameplayDimmingOverlay.gameObject.SetActive(visible && color.a > 0f);
    }

    /// <summary>Shows the intro captions during the count-in and the victory caption during the finale.</summary>
    private void UpdateConcertCaption(float songTime,float deltaTime)
    {
        // The victory caption spans 5.8 s once the finale starts. Before that, negative song time
        // splits the count-in into three equal slots: −3.6 s begins the first slot, and −1.8 s
        // lands at the middle of the second. Once song time reaches zero the caption is blanked.
        if(concertFinaleActive)
        {
            concertFinaleAge+=Mathf.Max(0f,deltaTime);
            float progress=Mathf.Clamp01(concertFinaleAge/ConcertFinaleCaptionSeconds);
            ShowConcertCaption(VictoryCaption,progress);
            return;
        }
        if(songTime<0f)
        {
            // Three intro captions share the count-in in equal, cross-faded slots.
            float slot=Mathf.Clamp01(1f+songTime/ConcertIntroSeconds)*3f;
            // Clamped to 2 so slot values reaching exactly 3 stay on the last caption.
            int index=Mathf.Min(2,Mathf.FloorToInt(slot));
            ShowConcertCaption(index==0?IntroHungryCaption:index==1?IntroFeedCaption:IntroBeatCaption,
                slot-index);
            return;
        }
        if(concertCaption!=null)
        {
            concertCaption.text=string.Empty;concertCaption.alpha=0f;
        }
    }

    /// <summary>
    /// Fades in and out at each end of the segment. The fade width is 0.28/3.6 ≈ 0.078 of the
    /// segment, whatever its length, so the victory caption's fades last about 0.45 s. At segment
    /// progress 0.04 the alpha is about 0.51.
    /// </summary>
    private void ShowConcertCaption(string caption,float segmentProgress)
    {
        if(concertCaption==null || concertGraphic==null)return;
        concertCaption.gameObject.SetActive(true);concertCaption.text=caption;
        float fade = ConcertCaptionFadeSeconds / ConcertIntroSeconds;
        concertCaption.alpha = Mathf.Clamp01(Mathf.Min(segmentProgress, 1f-segmentProgress)/fade);
    }
    /// <summary>
    /// Reads the pointer every menu frame and updates the volume popup first. The Play label and
    /// track labels swap to their hover text. When the hovered track changes, its clip is
    /// previewed, or the preview stops once no track is hovered.
    /// </summary>
    private void UpdateTrackHoverLabels()
    {
        var pointer = (Vector2)Input.mousePosition;
        Camera hoverCamera = authoredCanvas != null && authoredCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? authoredCanvas.worldCamera
            : null;
        UpdateMenuVolumePopup(pointer, hoverCamera);
        RectTransform playArea=menuPlayButton!=null ? menuPlayButton.transform as RectTransform:null;
        bool playHovered=playArea!=null && RectTransformUtility.RectangleContainsScreenPoint(playArea,pointer,hoverCamera);
        if(menuPlayTitle!=null)menuPlayTitle.text=playHovered?"PLAY":"NØM";
        int nextHover=-1;
        for(int index=0;index<trackButtons.Length;index++)
        {
            Button button=trackButtons[index];TMP_Text title=trackTitles[index];
            if(button==null || title==null)continue;
            RectTransform area=button.transform as RectTransform;
            bool hovered=area!=null && RectTransformUtility.RectangleContainsScreenPoint(area,pointer,hoverCamera);
            if(hovered)nextHover=index;
            title.text=hovered ? index==0 ? "HARDER" : "EASIER"
                : index==0 ? "BREAK THE LINE" : "SCORCHER";
        }
        // Unchanged hover does not restart the preview.
        if(nextHover==hoveredTrackIndex)return;
        hoveredTrackIndex=nextHover;
        if(hoveredTrackIndex < 0)
        {
            if(audioManager != null)
                audioManager.StopMenuTrackPreview();
            return;
        }
        AudioClip preview = controller != null
            ? controller.GetTrackAudioClip(hoveredTrackIndex)
            : null;
        if(audioManager != null)
            audioManager.PreviewMenuTrack(preview);
    }

    /// <summary>
    /// The idle timer counts only while the popup is open and the pointer is neither over the
    /// button nor the popup, nor dragging the slider; 2 s of idleness closes it. The blend moves
    /// linearly at 1/0.14 per second and is smoothstepped into alpha and a scale from 0.88 to 1.
    /// Raycasts stay blocked during the fade-out, and the object is deactivated once fully closed.
    /// </summary>
    private void UpdateMenuVolumePopup(Vector2 pointerPosition,Camera eventCamera)
    {
        if(menuVolumePopupCanvasGroup==null || menuVolumePopupTransform==null)return;
        bool buttonHovered=menuVolumeButtonTransform!=null &&
            RectTransformUtility.RectangleContainsScreenPoint(
                menuVolumeButtonTransform,pointerPosition,eventCamera);
        bool popupHovered=menuVolumePopupTransform.gameObject.activeSelf &&
            RectTransformUtility.RectangleContainsScreenPoint(
                menuVolumePopupTransform,pointerPosition,eventCamera);
        if(!menuVolumePopupRequested)
            menuVolumePopupIdleAge=0f;
        else if(buttonHovered || popupHovered || (menuMasterVolumeSliderAudio!=null &&
            menuMasterVolumeSliderAudio.IsPointerDragging))
            menuVolumePopupIdleAge=0f;
        else
        {
            menuVolumePopupIdleAge+=Time.unscaledDeltaTime;
            if(menuVolumePopupIdleAge >= MenuVolumePopupCloseDelaySeconds)
            {
                menuVolumePopupRequested=false;
                menuVolumePopupIdleAge=0f;
            }
        }
        if(menuVolumePopupRequested && !menuVolumePopupTransform.gameObject.activeSelf)
            menuVolumePopupTransform.gameObject.SetActive(true);
        float target=menuVolumePopupRequested?1f:0f;
        // At 0.07 s of frame time the blend moves halfway in one step.
        float step=Time.unscaledDeltaTime/MenuVolumePopupAnimationSeconds;
        menuVolumePopupBlend=Mathf.MoveTowards(menuVolumePopupBlend,target,step);
        float eased=Mathf.SmoothStep(0f,1f,menuVolumePopupBlend);
        menuVolumePopupCanvasGroup.alpha=eased;
        menuVolumePopupCanvasGroup.interactable=menuVolumePopupRequested;
        menuVolumePopupCanvasGroup.blocksRaycasts=menuVolumePopupRequested||
            menuVolumePopupBlend>0f;
        menuVolumePopupTransform.localScale=menuVolumePopupRestScale*
            Mathf.Lerp(MenuVolumePopupStartScale,1f,eased);
        if(!menuVolumePopupRequested && menuVolumePopupBlend<=0f)
        {
            menuVolumePopupCanvasGroup.interactable=false;
            menuVolumePopupCanvasGroup.blocksRaycasts=false;
            menuVolumePopupTransform.gameObject.SetActive(false);
        }
    }

    private void ToggleMenuVolumePopup()
    {
        // Toggling also resets the idle timer, so a reopened popup gets the full close delay.
        menuVolumePopupRequested=!menuVolumePopupRequested;
        menuVolumePopupIdleAge=0f;
    }

    private void SetMenuMasterVolume(float value)
    {
        // The readout updates even when no audio manager exists.
        if(audioManager!=null)
            audioManager.SetMasterVolume(value);
        UpdateMenuVolumeReadout(value);
    }

    private void UpdateMenuVolumeReadout(float value)
    {
        // Clamped and rounded to a percentage: 0.456 shows "46%".
        if(menuVolumeReadout!=null)
            menuVolumeReadout.text=Mathf.RoundToInt(Mathf.Clamp01(value)*100f)+"%";
    }

    private void SelectMenuTrack(int index)
    {
        // Track selection is accepted only from the live menu.
        if(!IsBound || paused || showingResults || !menuRoot.activeInHierarchy)return;
        controller?.SelectTrack(index);
        RefreshTrackSelection();
    }

    private void RefreshTrackSelection()
    {
        // With no controller, the first track counts as selected.
        int selected=controller!=null ? controller.SelectedTrackIndex:0;
        for(int index=0;index<trackButtons.Length;index++)
        {
            Button button=trackButtons[index];
            if(button==null)continue;
            bool active=index==selected;
            // Normal, hover, selected and pressed colors all derive from the slot's idle or
            // selected color, so a selected track keeps its tint while hovered or pressed.
            UnityEngine.UI.ColorBlock colors=button.colors;Color stateColor=active?TrackSelected:TrackIdle;
            colors.normalColor=stateColor;
            colors.highlightedColor=Color.Lerp(stateColor,Violet,TrackHoverBlend);
            colors.selectedColor=Color.Lerp(stateColor,Violet,TrackHoverBlend);
            colors.pressedColor=Color.Lerp(stateColor,Color.black,TrackPressBlend);
            colors.fadeDuration=ControlFadeDuration;
            button.colors=colors;
            ArcaneHUDControlFeedback feedback=button.GetComponent<ArcaneHUDControlFeedback>();
            if(feedback!=null)feedback.SetLatched(active);
            trackTitles[index].color=active?Paper:Muted;
            // Labels are reset to their resting text here; hover text returns on the next menu
            // Update.
            trackTitles[index].text=index==0?"BREAK THE LINE":"SCORCHER";
        }
        if(trackSummary!=null)
            trackSummary.text=selected==0?"174 BPM  ·  2:12":"107 BPM  ·  2:24";
    }

    /// <summary>
    /// Only labels whose age was set below the lifetime move. Each rises 55 px and drifts
    /// horizontally, staying fully opaque until halfway and then fading: at three quarters of the
    /// lifetime the alpha is 0.5. A label reaching the lifetime is released.
    /// </summary>
    private void AnimateFloatingLabels(float dt)
    {
        foreach(FloatingLabel item in floatingLabels)
        {
            if(item==null || item.Text==null || item.Age>=FloatingLifetime)continue;
            item.Age+=dt;if(item.Age>=FloatingLifetime){ReleaseFloatingLabel(item);continue;}
            float n=item.Age/FloatingLifetime;item.Text.rectTransform.anchoredPosition=item.Origin+new Vector2(item.Drift*n,n*FloatingRise);
            item.Text.alpha=Mathf.Clamp01((1f-n)*2f);
        }
    }

    /// <summary>
    /// Marks the label expired, blanks and disables its text, and returns it to its origin so it is
    /// ready for reuse.
    /// </summary>
    private static void ReleaseFloatingLabel(FloatingLabel label)
    {
        if(label==null || label.Text==null)return;
        label.Age=FloatingLifetime;label.Text.text=string.Empty;
        label.Text.alpha=0f;label.Text.enabled=false;label.Text.rectTransform.anchoredPosition=label.Origin;
    }

    private void ClearFloatingLabels()
    {
        foreach(FloatingLabel label in floatingLabels)ReleaseFloatingLabel(label);
    }

    /// <summary>
    /// Formats whole seconds as zero-padded minutes and seconds: 65.9 becomes "01:05".
    /// </summary>
    private static string Clock(float seconds)
    {
        int whole=Mathf.FloorToInt(Mathf.Max(0f,seconds));return (whole/SecondsPerMinute).ToString("00")+":"+(whole%SecondsPerMinute).ToString("00");
    }

    /// <summary>
    /// Prepends '#' so six-digit hex strings parse as HTML colors.
    /// </summary>
    private static Color Hex(string hex)
    {
        ColorUtility.TryParseHtmlString("#"+hex,out Color color);return color;
    }

    /// <summary>
    /// Design-pixel point that slider tracking offsets are measured from.
    /// </summary>
    private static readonly Vector2 RightHandNeutralOrigin=new Vector2(1570f,740f);
    private static readonly Color
        Paper=Hex("F0EEFF"),Muted=Hex("98A6C0"),Cyan=Hex("83F3F2"),
        Violet=Hex("B9A0FF"),Gold=Hex("FFD693"),Rose=Hex("F79BAF"),
        TrackIdle=Hex("101B31"),
        TrackSelected=Hex("302746");

    /// <summary>
    /// One pooled label; Age defaults to the lifetime, so a new entry counts as idle.
    /// </summary>
    private sealed class FloatingLabel
    {
        public TMP_Text Text;public Vector2 Origin;public float Drift;public float Age=FloatingLifetime;
    }
    /// <summary>
    /// Rest pose of one HUD element for the concert pull; Colors is index-aligned with Graphics.
    /// </summary>
    private sealed class ConcertHudElement
    {
        public RectTransform Rect;public Vector2 AnchoredPosition;
        public Vector3 LocalPosition,Scale;
        public Graphic[] Graphics;public Color[] Colors;
    }
}
