/*
 * Plays and mixes a scene's audio: pooled gameplay-effect and UI voices, menu music with timed
 * track previews, a looping slider-tracking sound, and the volume of a gameplay music source bound
 * from outside. Clips set on the main-menu instance are copied into a static array and written
 * over other scenes' clips in Initialize, and a queued navigation sound also crosses scene loads
 * through a static field. During a run, snapshots and impacts are compared with stored serial
 * counters so that each new judgement plays once. Defeat borrows the bound music source, sweeps
 * filters on it from LateUpdate, which also reapplies every volume each frame. Initialize comes
 * first in a scene, and BeginRun must come before snapshots, because runActive gates them.
 */
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public sealed class RhythmAudioManager : MonoBehaviour
{
    /// <summary>
    /// LastJudgement is compared with the two grades, and any other positive grade plays ew.
    /// LastHealthLossKind is compared with SliderBreakLossKind in ObserveSnapshot.
    /// </summary>
    private const int PerfectGrade = 300, AlrightGrade = 200, SliderBreakLossKind = 2;
    private const float DefaultMusicVolume = 0.72f, DefaultEffectsVolume = 1f, DefaultUIVolume = 0.70f;
    /// <summary>
    /// The combined effect volume is clamped to 1, so this gain only changes the level while master
    /// times sfx is below about 0.556 (1 / 1.8).
    /// </summary>
    private const float GameplayEffectGain = 1.8f;
    /// <summary>
    /// Multiplies music volume while runActive is set, so a run's music plays at 72% of its menu
    /// level.
    /// </summary>
    private const float GameplayMusicDuck = 0.72f;
    private const float SliderTrackingGain = 0.42f;
    /// <summary>
    /// In Unity a lower priority number is more important, so effect voices (64) outrank the slider
    /// loop (192) when voices run short.
    /// </summary>
    private const int GameplayEffectPriority = 64;
    private const int SliderTrackingPriority = 192;
    /// <summary>
    /// Has to match the number of clips in PublishMainMenuClipAssignments (24), or
    /// ApplyMainMenuClipAssignments ignores the published array.
    /// </summary>
    private const int ClipAssignmentCount = 24;
    /// <summary>
    /// The defeat filters ease over 3.2 s, the impact plays 1.18 s in, and the low-pass cutoff
    /// falls from 22000 Hz to 520 Hz.
    /// </summary>
    private const float DefeatAudioFadeDuration = 3.2f;
    private const float DefeatImpactDelay = 1.18f;
    private const float DefeatLowPassStartFrequency = 22000f;
    private const float DefeatLowPassEndFrequency = 520f;
    private const float DefeatDistortionAmount = 0.78f;
    /// <summary>
    /// The glitch is scheduled 3.4 s after the sequence starts and the final flash 2.1 s after
    /// that, at 5.5 s.
    /// </summary>
    private const float TVShutdownAudioStartDelay = 3.4f;
    private const float TVShutdownAudioGap = 2.1f;
    /// <summary>
    /// Each preview holds for 10 s at full gain, and each fade around it lasts 0.35 s.
    /// </summary>
    private const float MenuTrackPreviewDuration = 10f;
    private const float MenuTrackPreviewFadeDuration = 0.35f;
    /// <summary>
    /// Only the master volume is saved to PlayerPrefs; the other three sliders keep their
    /// serialized values.
    /// </summary>
    private const string MasterVolumePreferenceKey = "RhythmAudio.MasterVolume";
    private const string SliderBreakLabel = "SLIDER BREAK";

    /// <summary>
    /// Round-robin pool for effects; pausedEffects is sized to this array in Awake, one entry per
    /// voice.
    /// </summary>
    [SerializeField] private AudioSource[] effectsVoices = System.Array.Empty<AudioSource>();
    [SerializeField] private AudioSource[] uiVoices = System.Array.Empty<AudioSource>();
    [Header("Authored sources — no runtime source creation")]
    [SerializeField] private AudioSource menuMusicSource;
    [SerializeField] private AudioSource sliderTrackingSource;

    [Header("MASTER CLIPS — edit here on MainMenu; copied to other scenes")]
    public AudioClip menuLoop;

    [Header("Shared UI — assign on MainMenu Audio")]
    public AudioClip uiHover;
    public AudioClip uiClick;
    public AudioClip uiBack, songSelect, pause, resume;

    [Header("Shared song flow — assign on MainMenu Audio")]
    [FormerlySerializedAs("countdown")] public AudioClip countIn;
    [FormerlySerializedAs("encounterStart")] public AudioClip songStart;

    [Header("Shared judgement SFX — assign on MainMenu Audio")]
    public AudioClip perfect;
    [FormerlySerializedAs("good")] public AudioClip alright;
    [FormerlySerializedAs("meh")] public AudioClip ew;
    public AudioClip miss;
    [Tooltip("Replaces a generic miss when that miss actually breaks a nonzero combo.")]
    public AudioClip comboBreak;

    [Header("Shared slider SFX — assign on MainMenu Audio")]
    public AudioClip sliderHead;
    [FormerlySerializedAs("sliderTick")] public AudioClip sliderTickOrRepeat;
    [Tooltip("Plays once for an authoritative successful tail checkpoint, including sliders completed in the same Tick.")]
    public AudioClip sliderTail;
    public AudioClip sliderTrackingLoop;
    public AudioClip sliderBreak;

    [Header("Shared result and defeat SFX — assign on MainMenu Audio")]
    [FormerlySerializedAs("victory"), FormerlySerializedAs("bossFinale")] public AudioClip victoryResult;
    [FormerlySerializedAs("failure")] public AudioClip failureResult;
    [Tooltip("Impact played as the defeat sequence begins, before the results screen.")]
    public AudioClip defeatImpact;

    [Header("Shared TV shutdown SFX — assign on MainMenu Audio")]
    [Tooltip("Optional glitch or power-down sound, scheduled when the cookie begins collapsing into the TV-off line.")]
    public AudioClip tvShutdownGlitch;
    [Tooltip("Optional short impact/flash sound, played just before the screen goes fully black.")]
    public AudioClip tvShutdownFinalFlash;
    /// <summary>
    /// Static so it survives a scene load: QueueSceneTransitionUI sets it and the next Initialize
    /// plays it once and clears it.
    /// </summary>
    private static AudioClip pendingNavigationClip;
    /// <summary>
    /// Clips published by the menu instance; it stays null until a menu Initialize or
    /// QueueSceneTransitionUI runs in this session.
    /// </summary>
    private static AudioClip[] mainMenuClipAssignments;

    [Header("Volume — gameplay music scheduling is untouched")]
    [Range(0f, 1f)] public float masterVolume = 1f;
    [Range(0f, 1f)] public float musicVolume = DefaultMusicVolume;
    [Range(0f, 1f)] public float sfxVolume = DefaultEffectsVolume;
    [Range(0f, 1f)] public float uiVolume = DefaultUIVolume;

    /// <summary>
    /// Not one of this component's authored sources: it is bound through BindGameplayMusic and only
    /// has its volume set, or is filtered and stopped during defeat.
    /// </summary>
    private AudioSource gameplayMusicSource;
    private AudioSource defeatSource;
    private AudioSource tvShutdownGlitchVoice;
    private AudioSource tvShutdownFinalFlashVoice;
    private Coroutine menuTrackPreviewCoroutine;
    /// <summary>
    /// Holds the menu source's clip, position, loop flag and playing state from before the first
    /// preview, so they can be restored when the preview ends.
    /// </summary>
    private AudioClip menuTrackPreviewOriginalClip;
    private int menuTrackPreviewOriginalTimeSamples;
    private bool menuTrackPreviewOriginalLoop;
    private bool menuTrackPreviewOriginalWasPlaying;
    /// <summary>
    /// Active lasts from the first preview until the state is cleared. PlaybackStarted is true only
    /// while the preview clip, and not the original, sits on the source.
    /// </summary>
    private bool menuTrackPreviewActive;
    private bool menuTrackPreviewPlaybackStarted;
    private AudioLowPassFilter defeatLowPass;
    private AudioDistortionFilter defeatDistortion;
    private float defeatAudioAge;
    private int nextEffectVoice;
    private int nextUIVoice;
    /// <summary>
    /// The last judgement and combo-break serials already turned into sounds, compared with the
    /// snapshot's serials to find new events.
    /// </summary>
    private int lastJudgementSerial;
    private int lastComboBreakSerial;
    private bool runActive;
    private bool songStarted;
    private bool combatPaused;
    private bool trackingActive;
    private bool resultPlayed;
    private bool menuActive;
    private bool defeatAudioActive;
    private bool defeatImpactPlayed;
    /// <summary>
    /// Both gains multiply only the menu music volume; Initialize resets the transition gain to 1.
    /// </summary>
    private float menuTrackPreviewGain = 1f;
    private float transitionMenuGain = 1f;
    /// <summary>
    /// Records which effect voices this component paused, so resume unpauses those voices only.
    /// </summary>
    private bool[] pausedEffects = System.Array.Empty<bool>();

    /// <summary>
    /// Returns null outside menu mode, even though the field stays assigned.
    /// </summary>
    public AudioSource MenuMusicSource => menuActive ? menuMusicSource : null;

    /// <summary>
    /// Clamps, saves and applies at once; for example, 1.4 becomes 1.
    /// </summary>
    public void SetMasterVolume(float value)
    {
        masterVolume = Mathf.Clamp01(value);
        PlayerPrefs.SetFloat(MasterVolumePreferenceKey, masterVolume);
        ApplyVolumes();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetNavigationCue()
    {
        // New runtime loads must never inherit another mode's navigation SFX.
        pendingNavigationClip = null;
        // The clip table is also cleared, so a fresh start uses the scene's own serialized clips
        // until a menu publishes again.
        mainMenuClipAssignments = null;
    }

    private void Awake()
    {
        // Sized before any pause can happen, so SetPaused can index it alongside effectsVoices.
        pausedEffects = new bool[effectsVoices.Length];
        PrepareSources(effectsVoices); PrepareSources(uiVoices); PreloadAssignedClips();
        foreach (AudioSource source in effectsVoices) if (source != null) source.priority = GameplayEffectPriority;
        PrepareSource(menuMusicSource); PrepareSource(sliderTrackingSource);
        if (sliderTrackingSource != null) sliderTrackingSource.priority = SliderTrackingPriority;
        // The inspector value is the fallback when no preference is saved, and the stored value is
        // clamped in case it is out of range.
        masterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterVolumePreferenceKey, masterVolume));
        ApplyVolumes();
    }

    public void Initialize(bool showMenu)
    {
        // StopOwnedAudio clears runActive and menuActive and cancels any preview, defeat and
        // shutdown audio, so each scene starts from silence.
        StopOwnedAudio(); menuActive = showMenu; transitionMenuGain = 1f;
        // The menu publishes its own clips; other scenes replace their serialized clips with the
        // published ones if a menu has run this session.
        if (showMenu) PublishMainMenuClipAssignments();
        else if (mainMenuClipAssignments != null) ApplyMainMenuClipAssignments();
        // Runs after the copy, so clips taken from the menu are the ones loaded.
        PreloadAssignedClips();
        if (showMenu && menuMusicSource != null && menuLoop != null)
        {
            menuMusicSource.clip = menuLoop; menuMusicSource.loop = true; menuMusicSource.Play();
        }
        ApplyVolumes();
        // Cleared before playing so the cue plays only once; a null clip is ignored by PlayPooled.
        AudioClip navigationClip = pendingNavigationClip; pendingNavigationClip = null;
        PlayPooled(navigationClip, uiVoices, ref nextUIVoice, masterVolume * uiVolume);
    }

    /// <summary>
    /// The order here is the order ApplyMainMenuClipAssignments reads back; both must change
    /// together.
    /// </summary>
    private void PublishMainMenuClipAssignments()
    {
        mainMenuClipAssignments = new[]
        {
            menuLoop, uiHover, uiClick, uiBack, songSelect, pause, resume, countIn, songStart,
            perfect, alright, ew, miss, comboBreak, sliderHead, sliderTickOrRepeat, sliderTail,
            sliderTrackingLoop, sliderBreak, victoryResult, failureResult, defeatImpact,
            tvShutdownGlitch, tvShutdownFinalFlash

        };
    }

    private void ApplyMainMenuClipAssignments()
    {
        AudioClip[] assignments = mainMenuClipAssignments;
        // A missing or wrong-length table leaves this scene's own clips in place.
        if (assignments == null || assignments.Length != ClipAssignmentCount) return;
        int index = 0;
        menuLoop = assignments[index++];
        uiHover = assignments[index++];
        uiClick = assignments[index++];
        uiBack = assignments[index++];
        songSelect = assignments[index++];
        pause = assignments[index++];
        resume = assignments[index++];
        countIn = assignments[index++];
        songStart = assignments[index++];
        perfect = assignments[index++];
        alright = assignments[index++];
        ew = assignments[index++];
        miss = assignments[index++];
        comboBreak = assignments[index++];
        sliderHead = assignments[index++];
        sliderTickOrRepeat = assignments[index++];
        sliderTail = assignments[index++];
        sliderTrackingLoop = assignments[index++];
        sliderBreak = assignments[index++];
        victoryResult = assignments[index++];
        failureResult = assignments[index++];
        defeatImpact = assignments[index++];
        tvShutdownGlitch = assignments[index++];
        tvShutdownFinalFlash = assignments[index];
    }

    /// <summary>
    /// Passing null stops volume control, and BeginDefeat then falls back to playing the impact at
    /// once.
    /// </summary>
    public void BindGameplayMusic(AudioSource source)
    {
        gameplayMusicSource = source;
        ApplyVolumes();
    }

    public void SetMenuTransitionGain(float gain)
    {
        transitionMenuGain = Mathf.Clamp01(gain);
        ApplyVolumes();
    }

    /// <summary>
    /// Invalid input, or a call outside menu mode, cancels any preview at once and restores the
    /// original music.
    /// </summary>
    public void PreviewMenuTrack(AudioClip previewClip)
    {
        if (!menuActive || menuMusicSource == null || previewClip == null)
        {
            CancelMenuTrackPreviewImmediately(); return;
        }
        // A running fade or preview is stopped, and the new routine fades down from whatever gain
        // it had reached.
        if (menuTrackPreviewCoroutine != null) { StopCoroutine(menuTrackPreviewCoroutine); menuTrackPreviewCoroutine = null; }
        // The original state is captured only once, so chaining preview A into preview B still
        // restores the menu music and not A.
        if (!menuTrackPreviewActive)
        {
            menuTrackPreviewOriginalClip = menuMusicSource.clip;
            menuTrackPreviewOriginalTimeSamples = menuMusicSource.timeSamples;
            menuTrackPreviewOriginalLoop = menuMusicSource.loop;
            menuTrackPreviewOriginalWasPlaying = menuMusicSource.isPlaying;
            menuTrackPreviewPlaybackStarted = false; menuTrackPreviewActive = true;
        }
        menuTrackPreviewCoroutine = StartCoroutine(PlayMenuTrackPreview(previewClip));
    }

    /// <summary>
    /// Does nothing when no preview is active.
    /// </summary>
    public void StopMenuTrackPreview()
    {
        if (!menuTrackPreviewActive) return;
        if (menuTrackPreviewCoroutine != null) { StopCoroutine(menuTrackPreviewCoroutine); menuTrackPreviewCoroutine = null; }
        // While the original is still fading out it keeps playing, so its position is read again
        // before the restore.
        if (!menuTrackPreviewPlaybackStarted && menuMusicSource != null &&
            menuMusicSource.clip == menuTrackPreviewOriginalClip)
            menuTrackPreviewOriginalTimeSamples = menuMusicSource.timeSamples;
        menuTrackPreviewCoroutine = StartCoroutine(StopMenuTrackPreviewRoutine());
    }

    private System.Collections.IEnumerator PlayMenuTrackPreview(AudioClip previewClip)
    {
        // Fade first so that the current music is never hard-cut by the preview.
        yield return FadeMenuTrackPreviewGain(0f);
        // The original played through the fade, so its position is refreshed here; this is skipped
        // in a chained preview, where the preview clip is on the source.
        if (!menuTrackPreviewPlaybackStarted &&
            menuMusicSource.clip == menuTrackPreviewOriginalClip)
            menuTrackPreviewOriginalTimeSamples = menuMusicSource.timeSamples;
        // Timeline in unscaled time: fade out 0.35 s, preview fades in 0.35 s, holds 10 s, fades
        // out 0.35 s, original restored and faded in 0.35 s, about 11.4 s in all.
        menuMusicSource.Stop();
        menuMusicSource.clip = previewClip; menuMusicSource.loop = false;
        menuMusicSource.timeSamples = 0; menuMusicSource.Play();
        menuTrackPreviewPlaybackStarted = true;
        // The preview clip starts silent and fades in from zero.
        menuTrackPreviewGain = 0f; ApplyVolumes();
        yield return FadeMenuTrackPreviewGain(1f);
        yield return new WaitForSecondsRealtime(MenuTrackPreviewDuration);
        yield return FadeMenuTrackPreviewGain(0f);
        RestoreMenuTrackPreviewOriginal();
        yield return FadeMenuTrackPreviewGain(1f);
        ClearMenuTrackPreviewState();
    }

    private System.Collections.IEnumerator StopMenuTrackPreviewRoutine()
    {
        // If the preview clip never reached the source, the original is still there, so the gain
        // only has to come back to 1.
        if (menuTrackPreviewPlaybackStarted)
        {
            yield return FadeMenuTrackPreviewGain(0f);
            RestoreMenuTrackPreviewOriginal();
            yield return FadeMenuTrackPreviewGain(1f);
        }
        else yield return FadeMenuTrackPreviewGain(1f);
        ClearMenuTrackPreviewState();
    }

    /// <summary>
    /// Eases with SmoothStep from the current gain, so a restart mid-fade goes on from that level.
    /// At 0.175 s the progress is 0.5, and SmoothStep gives 0.5, the halfway gain.
    /// </summary>
    private System.Collections.IEnumerator FadeMenuTrackPreviewGain(float targetGain)
    {
        float startingGain = menuTrackPreviewGain, elapsed = 0f;
        while (elapsed < MenuTrackPreviewFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / MenuTrackPreviewFadeDuration);
            menuTrackPreviewGain = Mathf.Lerp(startingGain, targetGain, Mathf.SmoothStep(0f, 1f, progress));
            // The gain is pushed to the source by ApplyVolumes in LateUpdate each frame; the final
            // value is applied straight away below.
            yield return null;
        }
        menuTrackPreviewGain = targetGain; ApplyVolumes();
    }

    private void RestoreMenuTrackPreviewOriginal()
    {
        if (menuMusicSource == null) return;
        menuMusicSource.Stop();
        menuMusicSource.clip = menuTrackPreviewOriginalClip;
        menuMusicSource.loop = menuTrackPreviewOriginalLoop;
        // Keeps the saved position within [0, samples - 1]; a null original clip leaves the
        // position unset.
        if (menuTrackPreviewOriginalClip != null)
            menuMusicSource.timeSamples = Mathf.Clamp(menuTrackPreviewOriginalTimeSamples,
                0, menuTrackPreviewOriginalClip.samples - 1);
        // Music that was stopped before the preview stays stopped.
        if (menuTrackPreviewOriginalWasPlaying) menuMusicSource.Play();
        menuTrackPreviewPlaybackStarted = false;
    }

    /// <summary>
    /// No fade: the original is restored only if the preview clip was on the source, and the gain
    /// jumps back to 1.
    /// </summary>
    private void CancelMenuTrackPreviewImmediately()
    {
        if (menuTrackPreviewCoroutine != null) { StopCoroutine(menuTrackPreviewCoroutine); menuTrackPreviewCoroutine = null; }
        if (menuTrackPreviewActive && menuTrackPreviewPlaybackStarted) RestoreMenuTrackPreviewOriginal();
        menuTrackPreviewGain = 1f; ClearMenuTrackPreviewState(); ApplyVolumes();
    }

    private void ClearMenuTrackPreviewState()
    {
        menuTrackPreviewCoroutine = null;
        menuTrackPreviewOriginalClip = null; menuTrackPreviewOriginalTimeSamples = 0;
        menuTrackPreviewOriginalLoop = menuTrackPreviewOriginalWasPlaying = false;
        menuTrackPreviewActive = menuTrackPreviewPlaybackStarted = false;
    }

    public void BeginRun(RhythmSongChart songChart)
    {
        // Cancels the TV shutdown pair and clears pause state from any earlier run.
        CancelTVShutdownAudioSequence();
        StopCombatAudio();
        // With the serials at zero, the first snapshot with a positive JudgementSerial counts as
        // that many new notes.
        lastJudgementSerial = lastComboBreakSerial = 0;
        songStarted = resultPlayed = combatPaused = false;
        // A null chart leaves the run inactive, so no count-in plays and snapshots are ignored.
        runActive = songChart != null;
        if (runActive) PlayEffect(countIn);
    }

    /// <summary>
    /// Tears down run, preview, defeat and menu music, but, unlike StopOwnedAudio, leaves UI voices
    /// sounding.
    /// </summary>
    public void ResetEncounter()
    {
        CancelTVShutdownAudioSequence();
        CancelMenuTrackPreviewImmediately();
        ResetDefeatAudio();
        StopCombatAudio();
        runActive = false;
        resultPlayed = false;
        if (menuMusicSource != null) menuMusicSource.Stop();
        menuActive = false;
    }

    public void HandleImpact(string label, float damage, bool hit, RhythmCombatSnapshot state)
    {
        if (!runActive || state == null) return;
        // A slider break replaces whichever note grade this impact carried.
        if (label == SliderBreakLabel) { HandleSliderBreak(state); return; }
        EmitJudgement(state);
    }

    public void ObserveSnapshot(RhythmCombatSnapshot state)
    {
        if (!runActive || state == null) return;
        // songStart plays once per run, on the first snapshot whose SongTime is zero or more.
        if (!songStarted && state.SongTime >= 0f) { songStarted = true; PlayEffect(songStart); }
        // A new combo-break serial with the slider-break loss kind goes through HandleSliderBreak,
        // which records the serials, so EmitJudgement below finds no new notes and adds no miss.
        if (state.ComboBreakSerial != lastComboBreakSerial && state.LastHealthLossKind == SliderBreakLossKind)
            HandleSliderBreak(state);
        EmitJudgement(state);
        // Checked on every snapshot; SetTracking acts only when the result changes, so the loop is
        // not restarted.
        SetTracking(!combatPaused && !state.Paused && state.EnemyAlive &&
            state.SliderActive && state.SliderTracking);
    }

    public void SetPaused(bool isPaused)
    {
        // Repeated calls with the same state are ignored, so the pause or resume cue plays once
        // per change.
        if (combatPaused == isPaused) return;
        combatPaused = isPaused;
        for (int index = 0; index < effectsVoices.Length; index++)
        {
            AudioSource source = effectsVoices[index]; if (source == null) continue;
            // Only voices that were playing are paused and recorded; resume unpauses exactly those
            // and clears their records.
            if (isPaused) { pausedEffects[index] = source.isPlaying; if (pausedEffects[index]) source.Pause(); }
            else if (pausedEffects[index]) { source.UnPause(); pausedEffects[index] = false; }
        }
        // Tracking stays off after resume until the next ObserveSnapshot turns it back on.
        SetTracking(false);
        // UI voices are not gated by combatPaused, so the pause cue still sounds.
        PlayUI(isPaused ? RhythmUIAudioAction.Pause : RhythmUIAudioAction.Resume);
    }

    public void BeginDefeat()
    {
        // After either path, further calls do nothing until ResetDefeatAudio clears both flags.
        if (defeatAudioActive || defeatImpactPlayed) return;
        runActive = false; SetTracking(false);
        defeatImpactPlayed = false;
        if (gameplayMusicSource == null || !gameplayMusicSource.isPlaying)
        {
            // Missing, unloaded, or non-playing music cannot own the defeat sequence.
            PlayEffect(defeatImpact);
            defeatImpactPlayed = true;
            return;
        }
        // The bound music source is borrowed, and filters already on its GameObject are reused
        // rather than added again.
        defeatSource = gameplayMusicSource;
        defeatLowPass = defeatSource.GetComponent<AudioLowPassFilter>();
        if (defeatLowPass == null) defeatLowPass = defeatSource.gameObject.AddComponent<AudioLowPassFilter>();
        defeatDistortion = defeatSource.GetComponent<AudioDistortionFilter>();
        if (defeatDistortion == null) defeatDistortion = defeatSource.gameObject.AddComponent<AudioDistortionFilter>();
        // The sweep starts from an open 22000 Hz cutoff with no distortion, so nothing changes
        // audibly on the first frame.
        defeatLowPass.enabled = true; defeatLowPass.cutoffFrequency = DefeatLowPassStartFrequency;
        defeatDistortion.enabled = true; defeatDistortion.distortionLevel = 0f;
        defeatAudioAge = 0f; defeatAudioActive = true;
    }

    public void PlayResult(bool won)
    {
        // Plays once per run; BeginRun and ResetEncounter clear resultPlayed.
        if (resultPlayed) return;
        resultPlayed = true; runActive = false; SetTracking(false);
        PlayEffect(won ? victoryResult : failureResult);
    }

    public void StartTVShutdownAudioSequence()
    {
        CancelTVShutdownAudioSequence();
        // Scheduling on the DSP clock places both sounds on exact audio times, independent of
        // frame rate.
        double now = AudioSettings.dspTime;
        tvShutdownGlitchVoice = PlayEffectScheduled(tvShutdownGlitch,
            now + TVShutdownAudioStartDelay);
        // The returned voices are kept so CancelTVShutdownAudioSequence can stop them; each is
        // null when its clip is missing or combat is paused.
        tvShutdownFinalFlashVoice = PlayEffectScheduled(tvShutdownFinalFlash,
            now + TVShutdownAudioStartDelay + TVShutdownAudioGap);
    }

    /// <summary>
    /// Picks a voice like PlayPooled: it scans from the cursor, takes the first idle voice, or else
    /// the first non-null one. With 4 voices, cursor 2, voice 2 busy and voice 3 idle, it picks 3
    /// and the cursor becomes 0.
    /// </summary>
    private AudioSource PlayEffectScheduled(AudioClip clip, double scheduledDspTime)
    {
        if (clip == null || combatPaused || effectsVoices.Length == 0) return null;
        AudioSource voice = null; int selectedIndex = nextEffectVoice % effectsVoices.Length;
        for (int attempt = 0; attempt < effectsVoices.Length; attempt++)
        {
            int index = (nextEffectVoice + attempt) % effectsVoices.Length;
            AudioSource candidate = effectsVoices[index]; if (candidate == null) continue;
            if (voice == null) { voice = candidate; selectedIndex = index; }
            if (!candidate.isPlaying) { voice = candidate; selectedIndex = index; break; }
        }
        if (voice == null) return null;
        nextEffectVoice = (selectedIndex + 1) % effectsVoices.Length;
        // Stops the voice before the new clip is set, so a busy voice is cut rather than mixed.
        voice.Stop(); voice.clip = clip; voice.loop = false;
        voice.volume = Mathf.Clamp01(masterVolume * sfxVolume * GameplayEffectGain);
        voice.PlayScheduled(scheduledDspTime);
        return voice;
    }

    /// <summary>
    /// Also run at the start of a new sequence, a run or a reset, so a scheduled pair cannot fire
    /// later.
    /// </summary>
    private void CancelTVShutdownAudioSequence()
    {
        if (tvShutdownGlitchVoice != null) tvShutdownGlitchVoice.Stop();
        if (tvShutdownFinalFlashVoice != null) tvShutdownFinalFlashVoice.Stop();
        tvShutdownGlitchVoice = null; tvShutdownFinalFlashVoice = null;
    }

    public void QueueSceneTransitionUI(RhythmUIAudioAction action)
    {
        CancelMenuTrackPreviewImmediately();
        // Republishes so the next scene receives the menu's current clips.
        if (menuActive) PublishMainMenuClipAssignments();
        // The clip is resolved now from this instance's clips and played by the next Initialize,
        // which may belong to another instance.
        pendingNavigationClip = ResolveUIClip(action);
    }

    public void PlayUI(RhythmUIAudioAction action)
    {
        PlayPooled(ResolveUIClip(action), uiVoices, ref nextUIVoice, masterVolume * uiVolume);
    }

    /// <summary>
    /// Back, SongSelect, Pause and Resume fall back to uiClick; Hover and Click have no fallback,
    /// and unknown actions return null, which plays nothing.
    /// </summary>
    private AudioClip ResolveUIClip(RhythmUIAudioAction action)
    {
        switch (action)
        {
            case RhythmUIAudioAction.Hover: return uiHover;
            case RhythmUIAudioAction.Click: return uiClick;
            case RhythmUIAudioAction.Back: return FirstAssigned(uiBack, uiClick);
            case RhythmUIAudioAction.SongSelect: return FirstAssigned(songSelect, uiClick);
            case RhythmUIAudioAction.Pause: return FirstAssigned(pause, uiClick);
            case RhythmUIAudioAction.Resume: return FirstAssigned(resume, uiClick);
            default: return null;
        }
    }

    private void HandleSliderBreak(RhythmCombatSnapshot state)
    {
        // Records both serials so the same break is not detected again and the notes it covers are
        // not replayed as grades.
        lastComboBreakSerial = state.ComboBreakSerial;
        lastJudgementSerial = Mathf.Max(lastJudgementSerial, state.JudgementSerial);
        // Fallback chain: sliderBreak, then comboBreak, then miss.
        PlayEffect(FirstAssigned(sliderBreak, comboBreak, miss));
    }

    private void EmitJudgement(RhythmCombatSnapshot state)
    {
        // Last 5 and snapshot 8 give 3 new notes, and the chosen clip plays 3 times on separate
        // pool voices.
        int additionalNotes = state.JudgementSerial - lastJudgementSerial;
        if (additionalNotes <= 0 || !runActive) return;
        lastJudgementSerial = state.JudgementSerial;
        // comboBreak replaces miss only when a new combo break occurred and the broken combo was
        // above zero.
        bool comboChanged = state.ComboBreakSerial != lastComboBreakSerial &&
            state.LastBrokenCombo > 0;
        lastComboBreakSerial = state.ComboBreakSerial;
        // One clip is chosen from LastJudgement and used for every new note in this batch.
        AudioClip effect = state.LastJudgement <= 0
            ? FirstAssigned(comboChanged ? comboBreak : null, miss)
            : state.LastJudgement == PerfectGrade ? perfect
            : state.LastJudgement == AlrightGrade ? alright : ew;
        for (int index = 0; index < additionalNotes; index++) PlayEffect(effect);
    }

    public void HandleSliderCheckpoint(RhythmSliderCheckpointKind kind, RhythmCombatSnapshot state)
    {
        if (!runActive) return;
        // Raising the serial keeps EmitJudgement from playing this checkpoint's judgement again as
        // a note grade; a null state skips that.
        if (state != null)
            lastJudgementSerial = Mathf.Max(lastJudgementSerial, state.JudgementSerial);
        switch (kind)
        {
            // Kinds not listed play nothing.
            case RhythmSliderCheckpointKind.Head: PlayEffect(sliderHead); break;
            case RhythmSliderCheckpointKind.Tick:
            case RhythmSliderCheckpointKind.Repeat: PlayEffect(sliderTickOrRepeat); break;
            case RhythmSliderCheckpointKind.Tail: PlayEffect(sliderTail); break;
        }
    }

    private void SetTracking(bool wanted)
    {
        // Forced off unless a run is active and both the loop clip and source exist.
        wanted &= runActive && sliderTrackingLoop != null && sliderTrackingSource != null;
        if (trackingActive == wanted) return;
        trackingActive = wanted;
        if (sliderTrackingSource == null) return;
        if (!wanted) { sliderTrackingSource.Stop(); return; }
        sliderTrackingSource.clip = sliderTrackingLoop; sliderTrackingSource.loop = true; sliderTrackingSource.Play();
    }

    private void PlayEffect(AudioClip clip)
    {
        // Effects raised while paused are dropped, not queued.
        if (combatPaused) return;
        PlayPooled(clip, effectsVoices, ref nextEffectVoice, Mathf.Clamp01(masterVolume * sfxVolume * GameplayEffectGain));
    }

    /// <summary>
    /// Static and shared by both pools through the ref cursor. It prefers the first idle voice from
    /// the cursor and, if every voice is busy, takes the voice at the cursor.
    /// </summary>
    private static void PlayPooled(AudioClip clip, AudioSource[] voices, ref int cursor, float volume)
    {
        if (clip == null || voices.Length == 0) return;
        AudioSource voice = null; int selectedIndex = cursor % voices.Length;
        for (int attempt = 0; attempt < voices.Length; attempt++)
        {
            int index = (cursor + attempt) % voices.Length;
            if (voices[index] == null) continue;
            if (voice == null) { voice = voices[index]; selectedIndex = index; }
            if (!voices[index].isPlaying) { voice = voices[index]; selectedIndex = index; break; }
        }
        if (voice == null) return;
        cursor = (selectedIndex + 1) % voices.Length;
        voice.Stop(); voice.clip = clip; voice.loop = false; voice.volume = Mathf.Clamp01(volume);
        voice.Play();
    }

    /// <summary>
    /// Uses Unity's overloaded comparison, so a destroyed clip counts as unassigned.
    /// </summary>
    private static AudioClip FirstAssigned(AudioClip first, AudioClip second, AudioClip third = null)
    { return first != null ? first : second != null ? second : third; }

    private static void PrepareSources(AudioSource[] sources)
    { foreach (AudioSource source in sources) PrepareSource(source); }

    private static void PrepareSource(AudioSource source)
    {
        if (source == null) return;
        // Makes the source 2D, unmuted, enabled and silent, and stops it starting on its own.
        source.enabled = true; source.playOnAwake = false; source.spatialBlend = 0f; source.mute = false; source.Stop();
    }

    private void PreloadAssignedClips()
    {
        AudioClip[] clips = { menuLoop, uiHover, uiClick, uiBack, songSelect, pause, resume,
            countIn, songStart, perfect, alright, ew, miss, comboBreak, sliderBreak, sliderHead,
            sliderTickOrRepeat, sliderTail, sliderTrackingLoop, victoryResult, failureResult, defeatImpact,
            tvShutdownGlitch, tvShutdownFinalFlash };
        // Requests loading of any clip whose data is unloaded, so it is ready before its first
        // play.
        foreach (AudioClip clip in clips) if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
    }

    private void LateUpdate()
    {
        // Unscaled time keeps the defeat sweep moving when timeScale is 0.
        UpdateDefeatAudio(Time.unscaledDeltaTime);
        // Reapplied each frame so fade gains and the defeat curve reach the sources.
        ApplyVolumes();
    }

    private void UpdateDefeatAudio(float deltaTime)
    {
        if (!defeatAudioActive || defeatSource == null) return;
        // At 1.6 s the progress is 0.5 and SmoothStep gives 0.5, so the cutoff is 22000 + (520 -
        // 22000) * 0.5 = 11260 Hz and the distortion is 0.39.
        defeatAudioAge += Mathf.Max(0f, deltaTime);
        if (!defeatImpactPlayed && defeatAudioAge >= DefeatImpactDelay)
        {
            PlayEffect(defeatImpact);
            defeatImpactPlayed = true;
        }
        float progress = Mathf.Clamp01(defeatAudioAge / DefeatAudioFadeDuration);
        float eased = Mathf.SmoothStep(0f, 1f, progress);
        if (defeatLowPass != null)
            defeatLowPass.cutoffFrequency = Mathf.Lerp(DefeatLowPassStartFrequency,
                DefeatLowPassEndFrequency, eased);
        if (defeatDistortion != null)
            defeatDistortion.distortionLevel = Mathf.Lerp(0f, DefeatDistortionAmount, eased);
        // At 3.2 s the borrowed music is stopped and the filters are reset.
        if (progress < 1f) return;
        defeatSource.Stop();
        ResetDefeatAudio();
    }

    /// <summary>
    /// Filters are disabled and reset but left on the GameObject, so the next BeginDefeat finds
    /// them with GetComponent.
    /// </summary>
    private void ResetDefeatAudio()
    {
        if (defeatLowPass != null)
        {
            defeatLowPass.cutoffFrequency = DefeatLowPassStartFrequency;
            defeatLowPass.enabled = false;
        }
        if (defeatDistortion != null)
        {
            defeatDistortion.distortionLevel = 0f;
            defeatDistortion.enabled = false;
        }
        defeatLowPass = null;
        defeatDistortion = null;
        defeatSource = null;
        defeatAudioAge = 0f;
        defeatAudioActive = false;
        defeatImpactPlayed = false;
    }

    private void ApplyVolumes()
    {
        float music = Mathf.Clamp01(masterVolume * musicVolume);
        // With master 1 and music 0.72, a run plays at 0.72 * 0.72 = 0.5184.
        if (runActive) music *= GameplayMusicDuck; // foreground SFX owns the mix
        // BeginDefeat has already cleared runActive, so there is no duck here: at 1.6 s, 0.72 *
        // 0.5^1.15 gives about 0.324.
        if (defeatAudioActive)
            music *= Mathf.Pow(1f - Mathf.Clamp01(defeatAudioAge /
                DefeatAudioFadeDuration), 1.15f);
        float sfx = Mathf.Clamp01(masterVolume * sfxVolume * GameplayEffectGain), slider = Mathf.Clamp01(masterVolume * sfxVolume * SliderTrackingGain), ui = Mathf.Clamp01(masterVolume * uiVolume);
        // Menu music also takes the transition and preview gains, and the defeat fade applies to
        // it as well.
        if (menuMusicSource != null) menuMusicSource.volume = music * transitionMenuGain * menuTrackPreviewGain;
        if (gameplayMusicSource != null) gameplayMusicSource.volume = music;
        // The slider loop uses master times sfx times 0.42, so it sits below the effects.
        if (sliderTrackingSource != null) sliderTrackingSource.volume = slider;
        foreach (var voice in effectsVoices) if (voice != null) voice.volume = sfx;
        foreach (var voice in uiVoices) if (voice != null) voice.volume = ui;
    }

    private void StopCombatAudio()
    {
        foreach (AudioSource source in effectsVoices)
            if (source != null) source.Stop();
        // Clearing the records and combatPaused means the next run starts unpaused; trackingActive
        // is reset directly because the source is stopped below.
        System.Array.Clear(pausedEffects, 0, pausedEffects.Length); combatPaused = false; trackingActive = false;
        if (sliderTrackingSource != null) sliderTrackingSource.Stop();
    }
    /// <summary>
    /// Silences everything this component owns, UI voices included; the bound gameplay music is
    /// touched only when defeat filters are reset.
    /// </summary>
    private void StopOwnedAudio()
    {
        CancelMenuTrackPreviewImmediately();
        CancelTVShutdownAudioSequence();
        ResetDefeatAudio();
        StopCombatAudio();
        foreach (AudioSource source in uiVoices) if (source != null) source.Stop();
        // The flag assignment runs whether or not the menu source exists.
        if (menuMusicSource != null) menuMusicSource.Stop(); runActive = menuActive = false;
    }
    /// <summary>
    /// Disabling the component silences it; Initialize must run again to restart menu music.
    /// </summary>
    private void OnDisable() { StopOwnedAudio(); }
}
