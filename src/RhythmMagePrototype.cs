/*
 * Loads the JSON beatmap for the selected track, checks it, schedules the music on the audio DSP
 * clock, and then drives a combat session each frame with pointer input and song time.
 * RhythmSongChart.IsValid is the gate: it checks the header, the note order, that sections cover
 * the song end to end, and that rest sections and bursts hold no notes, and it rewrites legacy
 * notes in place. RhythmMagePrototype.Start wires the components, then either fades in the menu
 * or, after the scene reveal, calls BeginEncounter, which leads to PrepareAudio and finally sets
 * ready. Song time is the DSP time minus songStartDspTime and is frozen while paused; resuming
 * shifts songStartDspTime by the paused span. selectedTrackIndex is static, so the menu choice
 * carries into the battle scene.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using TheHitOrDie;

/// <summary>
/// Saved beatmap container. Version 2 uses normalized coordinates and strictly ordered event times.
/// </summary>
[Serializable]
public sealed class RhythmSongChart
{
    /// <summary>
    /// IsValid rejects any other schema number outright, so older saved charts cannot be upgraded
    /// here.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Slider repeats must fall in the range 0 to this value, inclusive.
    /// </summary>
    public const int MaximumSliderRepeats = 2;
    /// <summary>
    /// A chart cannot tune these difficulty values: IsValid requires each stored value to match its
    /// constant within 0.0001.
    /// </summary>
    public const float ApproachRate = 7f;
    public const float OverallDifficulty = 5f;
    public const float CircleSize = 4f;
    public const float SliderTickRate = 1f;

    /// <summary>
    /// JsonUtility fills these fields by name, so renaming one breaks loading of existing chart
    /// files.
    /// </summary>
    public int schemaVersion;
    public float approachRate;
    public float overallDifficulty;
    public float circleSize;
    public float sliderTickRate;
    /// <summary>
    /// Length in seconds; PrepareAudio compares it with the clip length, and every note, section
    /// and burst must fit inside it.
    /// </summary>
    public float duration;
    public float bpm;
    public float offset;
    public string title;
    public string artist;
    public RhythmChartNote[] notes;
    public RhythmChartSection[] sections;
    public RhythmChartBurst[] bursts;

    /// <summary>
    /// Validates required fields, difficulty settings, coordinates, and time ordering.
    /// </summary>
    public bool IsValid()
    {
        // The header is checked first; failing here returns before any note is touched, so nothing
        // is rewritten.
        if (schemaVersion != CurrentSchemaVersion
            || !Close(approachRate, ApproachRate)
            || !Close(overallDifficulty, OverallDifficulty)
            || !Close(circleSize, CircleSize)
            || !Close(sliderTickRate, SliderTickRate)
            || !Finite(bpm)
            || bpm <= 0f
            || !Finite(duration)
            || duration <= 0f
            || notes == null
            || notes.Length == 0
            || sections == null
            || sections.Length == 0)
        {
            return false;
        }

        // Starting at -1 lets a note sit at time 0 and still pass the strictly increasing check.
        // previousExclusiveEnd holds the end of the previous slider, so a slider at 10 s lasting 2
        // s forces the next note to start at 12 s or later.
        float previousTime = -1f;
        float previousExclusiveEnd = -1f;
        foreach (RhythmChartNote note in notes)
        {
            if (note == null)
            {
                return false;
            }

            // Legacy notes become hit circles at the enemy centre during validation, before they
            // are checked. The chart is changed even if a later check fails, and callers rely on
            // IsValid having run before they read notes.
            if (note.kind == RhythmNoteKind.Legacy)
            {
                note.kind = RhythmNoteKind.HitCircle;
                note.x = RhythmPatternMath.EnemyX;
                note.y = RhythmPatternMath.EnemyY;
            }

            // Each note needs a time that is finite, strictly later than the previous note, not
            // inside the previous slider, within [0, duration), and a kind of HitCircle or Slider.
            if (!Finite(note.time)
                || note.time <= previousTime
                || note.time < previousExclusiveEnd
                || note.time < 0f
                || note.time >= duration
                || (note.kind != RhythmNoteKind.HitCircle && note.kind != RhythmNoteKind.Slider))
            {
                return false;
            }

            if (!Unit(note.x) || !Unit(note.y))
            {
                return false;
            }

            // A slider must end strictly before the chart ends: with a duration of 120, a slider
            // at 118 lasting 2 s fails because 120 >= 120.
            if (note.kind == RhythmNoteKind.Slider)
            {
                if (!Finite(note.duration) || note.duration <= 0f
                    || note.time + note.duration >= duration
                    || note.repeats < 0 || note.repeats > MaximumSliderRepeats
                    || !Unit(note.controlX) || !Unit(note.controlY) || !Unit(note.endX) || !Unit(note.endY))
                {
                    return false;
                }
            }

            // A null path is accepted. A path that is present needs at least two points, each
            // inside the unit square.
            if (note.kind == RhythmNoteKind.Slider && note.path != null)
            {
                if (note.path.Length < 2)
                {
                    return false;
                }

                foreach (RhythmPathPoint point in note.path)
                {
                    if (point == null || !Unit(point.x) || !Unit(point.y))
                    {
                        return false;
                    }
                }
            }

            previousTime = note.time;
            // A hit circle leaves its own time as the end value, so only sliders push the earliest
            // start of the next note forward.
            previousExclusiveEnd = note.time + (note.kind == RhythmNoteKind.Slider ? note.duration : 0f);
        }

        // Sections must cover 0 to duration in order, and each start may differ from the previous
        // end by at most 0.03 s. So [0,10] then [10.02,20] passes, but [0,10] then [10.05,20]
        // fails.
        previousTime = 0f;
        foreach (RhythmChartSection section in sections)
        {
            if (section == null || !Finite(section.start) || !Finite(section.end)
                || Math.Abs(section.start - previousTime) > 0.03f || section.end <= section.start)
            {
                return false;
            }
            previousTime = section.end;

            // Only rest sections need the note-overlap scan below.
            if (!section.rest)
            {
                continue;
            }

            // The note order was proven above, so the scan can stop at the first note starting at
            // or after the section end. Any earlier note whose span reaches section.start fails
            // it, and touching counts: for a rest at [30,40], a slider at 28 lasting 2 s ends at
            // 30 and makes the chart invalid.
            foreach (RhythmChartNote note in notes)
            {
                if (note.time >= section.end)
                {
                    break;
                }

                if (note.time + (note.kind == RhythmNoteKind.Slider ? note.duration : 0f) >= section.start)
                {
                    return false;
                }
            }
        }

        // After the loop previousTime holds the last section end, and it must land within 0.03 s
        // of the chart duration.
        if (Math.Abs(previousTime - duration) > 0.03f)
        {
            return false;
        }

        previousTime = -1f;
        if (bursts != null)
        {
            foreach (RhythmChartBurst burst in bursts)
            {
                // Bursts must be in order and may touch but not overlap. previousTime restarts at
                // -1, so a burst may begin at 0.
                if (burst == null || !Finite(burst.start) || !Finite(burst.end)
                    || burst.start < 0f || burst.start < previousTime || burst.end <= burst.start || burst.end > duration)
                {
                    return false;
                }
                previousTime = burst.end;
                // The comparisons here are strict, so a burst may touch a rest section at an edge
                // but may not overlap one.
                foreach (RhythmChartSection section in sections)
                {
                    if (section.rest && burst.start < section.end && burst.end > section.start)
                    {
                        return false;
                    }
                }
                // The scan stops only once a note starts after burst.end, so a note exactly at the
                // burst end still counts. For a burst at [50,55], a hit circle at 55 makes the
                // chart invalid, as does any note whose span reaches 50.
                foreach (RhythmChartNote note in notes)
                {
                    if (note.time > burst.end)
                    {
                        break;
                    }
                    if (note.time + (note.kind == RhythmNoteKind.Slider ? note.duration : 0f) >= burst.start)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rejects NaN and both infinities, values a malformed JSON number could produce.
    /// </summary>
    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// A normalized coordinate: finite and within [0,1], both ends included.
    /// </summary>
    private static bool Unit(float value)
    {
        return Finite(value) && value >= 0f && value <= 1f;
    }

    /// <summary>
    /// Exact float equality would fail on values written out and read back, so a 0.0001 tolerance
    /// is used.
    /// </summary>
    private static bool Close(float value, float expected)
    {
        return Finite(value) && Math.Abs(value - expected) <= 0.0001f;
    }
}

/// <summary>
/// One beatmap note authored as normalized screen coordinates.
/// </summary>
[Serializable]
public sealed class RhythmChartNote
{
    public float time;
    /// <summary>
    /// These defaults match RhythmPatternMath.EnemyX and EnemyY, the same point that legacy notes
    /// are moved to.
    /// </summary>
    public float x = 0.5f;
    public float y = 0.47f;
    /// <summary>
    /// Held as an int and compared with RhythmNoteKind values. After validation only HitCircle and
    /// Slider remain.
    /// </summary>
    public int kind = RhythmNoteKind.HitCircle;

    // Slider geometry and repeat timing.
    public float strength;
    public float duration = 0f;
    public float controlX = 0f;
    public float controlY = 0f;
    public float endX = 0f;
    public float endY = 0f;
    /// <summary>
    /// A slider that keeps this -1 fails IsValid, which needs repeats from 0 to
    /// MaximumSliderRepeats.
    /// </summary>
    public int repeats = -1;
    public int runeShape;
    public int sequence;
    public int phrase = 0;
    public float lead;
    /// <summary>
    /// Optional polyline for a slider. If present it needs at least two points in the unit square.
    /// </summary>
    public RhythmPathPoint[] path;
}

[Serializable]
public sealed class RhythmPathPoint
{
    public float x;
    public float y;
}

[Serializable]
public sealed class RhythmChartSection
{
    /// <summary>
    /// Times are in seconds. Consecutive sections must chain, with each start matching the previous
    /// end.
    /// </summary>
    public float start;
    public float end;
    public float intensity;
    public string name;
    public bool boss;
    /// <summary>
    /// A rest section may not overlap any note span or any burst.
    /// </summary>
    public bool rest;
}

/// <summary>
/// Boss burst: a time range that no note or rest section may overlap.
/// </summary>
[Serializable]
public sealed class RhythmChartBurst
{
    /// <summary>
    /// Seconds within the chart, with start &lt; end &lt;= duration. Bursts are ordered and may
    /// touch but not overlap.
    /// </summary>
    public float start;
    public float end;
}

/// <summary>
/// Visual state for one future attack.
/// </summary>
public sealed class RhythmCueView
{
    public int Id;
    public int Kind;
    public int RuneShape;
    public int Sequence;
    public int Phrase;
    public int Repeats;
    public int TickCount;
    public RhythmPathPoint[] Path;
    public float X;
    public float Y;
    public float ControlX;
    public float ControlY;
    public float EndX;
    public float EndY;
    public float Approach;
    public float Progress;
    public float LocalProgress;
    public float Coverage;
    public float Duration;
    public bool Started;
    public bool Tracking;
    public bool Preview;
    public bool HeadJudged;
    public bool HeadHit;
    public float FollowRadius;
    public int RepeatCount;
    /// <summary>
    /// Arrays start empty rather than null, so a reader can loop over them without a null check.
    /// </summary>
    public float[] TickProgress = Array.Empty<float>();
    public bool[] TickCollected = Array.Empty<bool>();
    public float[] RepeatProgress = Array.Empty<float>();
    public bool[] RepeatCollected = Array.Empty<bool>();
}

/// <summary>
/// Shared geometry helpers for cue positions and hit tests.
/// </summary>
public static class RhythmPatternMath
{
    /// <summary>
    /// The reference resolution Near uses to turn normalized deltas into pixels.
    /// </summary>
    public const float ArtWidth = 1920f;
    public const float ArtHeight = 1080f;
    /// <summary>
    /// The enemy's normalized position, also used for legacy notes rewritten by IsValid.
    /// </summary>
    public const float EnemyX = 0.5f;
    public const float EnemyY = 0.47f;
    public const int MaximumVisibleCues = 6;
    public const float TargetRadius = 76.98376f;
    public const float FollowRadius = 240.18932f;
    public const float FollowAcquireRadius = 100.07888f;

    /// <summary>
    /// Both path helpers only pass their arguments to RhythmSliderGeometry.
    /// </summary>
    public static void PathPoint(RhythmPathPoint[] path, float progress, out float x, out float y)
    {
        RhythmSliderGeometry.Point(path, progress, out x, out y);
    }

    public static void SliderPoint(
        RhythmPathPoint[] path,
        float progress,
        int repeats,
        out float x,
        out float y)
    {
        RhythmSliderGeometry.SliderPoint(path, progress, repeats, out x, out y);
    }

    /// <summary>
    /// A quadratic Bézier from (x,y) through (controlX,controlY) to (endX,endY), with progress
    /// clamped to [0,1]. For start (0,0), control (1,0), end (1,1) and progress 0.5, the weights
    /// are 0.25, 0.5 and 0.25, giving (0.75, 0.25).
    /// </summary>
    public static void Point(
        float x, float y, float controlX, float controlY, float endX, float endY, float progress, out float resultX, out float resultY)
    {
        float value = Math.Max(0f, Math.Min(1f, progress));
        float inverse = 1f - value;
        resultX = inverse * inverse * x + 2f * inverse * value * controlX + value * value * endX;
        resultY = inverse * inverse * y + 2f * inverse * value * controlY + value * value * endY;
    }

    /// <summary>
    /// Compares distances in reference art pixels.
    /// </summary>
    public static bool Near(float x, float y, float targetX, float targetY, float radius)
    {
        // Each axis is scaled by its own art size, so a radius means the same pixel distance
        // horizontally and vertically. Example: a dx of 0.04 is 76.8 px, which lies inside a
        // radius of 76.98376 when dy is 0.
        float deltaX = (x - targetX) * ArtWidth;
        float deltaY = (y - targetY) * ArtHeight;
        return deltaX * deltaX + deltaY * deltaY <= radius * radius;
    }
}

/// <summary>
/// Read-only UI state for one simulation frame.
/// </summary>
public sealed class RhythmCombatSnapshot
{
    /// <summary>
    /// ReadSnapshot fills this class. The prototype then overwrites SongTime during the count-in
    /// and sets Paused itself.
    /// </summary>
    public float SongTime;
    public float SongDuration;
    public float EnemyHealth;
    public float EnemyMaximumHealth;
    public float PlayerHealth;
    public float StaggerProgress;
    public float StaggerRemaining;
    public float ApproachProgress;
    public float Accuracy;
    public float InputOffsetMilliseconds;
    public float SectionIntensity;
    public float NextBurstIn;
    public float SliderProgress;
    public float SliderCoverage;
    public float PointerX;
    public float PointerY;
    public float BeatPhase;
    public float BossAttackProgress;
    public float BossFinaleProgress;
    public float HealthDrainPerSecond;
    public float LastHealthLoss;
    public int HealthLossSerial;
    public float Flow;
    public float HealthRecoveryMultiplier;
    public int ComboBreakSerial;
    public int LastBrokenCombo;
    public int LastHealthLossKind;
    public float HealthLossX;
    public float HealthLossY;
    public int PatternPhrase;
    public int PatternSequence;
    public int LastJudgement;
    public int JudgementSerial;
    public float LastHitErrorMilliseconds;
    public float JudgementX;
    public float JudgementY;
    public int Score;
    public int Combo;
    public int Wave;
    public int TotalWaves;
    public int Kills;
    public int SlidersCompleted;
    public bool IsStaggered;
    public bool EnemyAlive;
    public bool IsBoss;
    public bool Paused;
    public bool IsRest;
    public bool SliderActive;
    public bool SliderTracking;
    public bool IsSealing;
    public string EnemyName;
    public string SectionName;
    public string TrackTitle;
    public string Artist;
    /// <summary>
    /// Starts empty so the UI can loop over it before the first snapshot is read.
    /// </summary>
    public RhythmCueView[] Cues = Array.Empty<RhythmCueView>();
}

public sealed class RhythmRunResult
{
    /// <summary>
    /// A setup failure sets only Reason, so Won stays false and every count stays zero.
    /// </summary>
    public bool Won;
    public int Score;
    public int Kills;
    public int PerfectHits;
    public int AlrightHits;
    public int EwHits;
    public int Misses;
    public int BestCombo;
    public int SlidersCompleted;
    public int SlidersBroken;
    public int SliderBreaks;
    public float Accuracy;
    public string Reason;
}

/// <summary>
/// Gameplay-mode controller. It owns menu track selection, audio scheduling, simulation, pause,
/// results, and scene transitions.
/// </summary>
public sealed class RhythmMagePrototype : MonoBehaviour
{
    /// <summary>
    /// Scene names are compared as strings and passed to the transition loader, so they must match
    /// the scene names exactly.
    /// </summary>
    private const string MainMenuScene = "MainMenu";
    private const string BattleScene = "SampleScene";
    private const int DefaultTrackIndex = 0;
    private const float AudioVolume = 0.72f;
    /// <summary>
    /// Lead time before song time 0 when there is no concert graphic. With one, its intro duration
    /// is used instead.
    /// </summary>
    private const float CountInSeconds = 1.2f;
    private const float ResumeCountdownSeconds = 3.0f;
    /// <summary>
    /// Seconds of mismatch allowed between the clip length and the chart duration.
    /// </summary>
    private const float ClipLengthTolerance = 0.30f;
    private const float AudioLoadTimeout = 15f;
    private const int PrimaryMouseButton = 0;
    /// <summary>
    /// Parallel to TrackTitles and indexed by selectedTrackIndex. Index 0 plays musicTrack and
    /// every other index plays alternativeTrack, so a third entry would share the alternative clip.
    /// </summary>
    private static readonly string[] ChartResourceNames =
    {
        "BreakTheLineChart",
        "ScorcherChart"
    };
    private static readonly string[] TrackTitles =
    {
        "Break The Line",
        "Scorcher"
    };

    public AudioClip musicTrack;
    public AudioClip alternativeTrack;
    /// <summary>
    /// Static, so the menu choice survives loading the battle scene. ResetSessionStatics puts it
    /// back to the default.
    /// </summary>
    private static int selectedTrackIndex = DefaultTrackIndex;

    private GameUI ui;
    private AudioSource musicSource;
    private RhythmAudioManager audioManager;
    private RhythmCombatSession session;
    /// <summary>
    /// The DSP timestamp at which song time is 0. A pause moves it later by the paused span.
    /// </summary>
    private double songStartDspTime;
    private double pauseStartedDspTime;
    /// <summary>
    /// Song time captured when the pause began. GetSongTime returns it for as long as paused is
    /// set.
    /// </summary>
    private float frozenSongTime;
    private bool paused;
    /// <summary>
    /// Becomes true only at the end of PrepareAudio. Until then Update, pausing and attacks do
    /// nothing.
    /// </summary>
    private bool ready;
    private bool resultShown;
    /// <summary>
    /// Marks that the win finale has started. resultShown later marks that the results panel has
    /// opened.
    /// </summary>
    private bool completionPresented;
    private bool menu;
    /// <summary>
    /// Once set, further StartBattle and ReturnToMenu requests return early.
    /// </summary>
    private bool sceneTransitioning;
    private Coroutine preparation;
    private Coroutine resumeCountdown;
    /// <summary>
    /// Event handlers read into their own snapshot, so a callback never overwrites the per-frame
    /// snapshot handed to the UI.
    /// </summary>
    private readonly RhythmCombatSnapshot snapshot = new RhythmCombatSnapshot();
    private readonly RhythmCombatSnapshot audioEventSnapshot = new RhythmCombatSnapshot();

    /// <summary>Selected Break The Line or Scorcher entry.</summary>
    public int SelectedTrackIndex
    {
        get { return selectedTrackIndex; }
    }

    public string SelectedTrackTitle
    {
        get { return TrackTitles[selectedTrackIndex]; }
    }

    /// <summary>
    /// Clip for a track-selection entry.
    /// </summary>
    public AudioClip GetTrackAudioClip(int index)
    {
        // An index out of range is clamped to the nearest entry. Index 0 maps to musicTrack and
        // anything else to alternativeTrack.
        int safe = Mathf.Clamp(index, 0, TrackTitles.Length - 1);
        return safe == 0 ? musicTrack : alternativeTrack;
    }

    public void SelectTrack(int index)
    {
        // The track can only be changed in the menu scene, so an encounter already running keeps
        // its clip and chart.
        if (!menu)
        {
            return;
        }

        selectedTrackIndex = Mathf.Clamp(index, 0, TrackTitles.Length - 1);
    }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so these values are set before any
    /// Start.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSessionStatics()
    {
        // Clear static state left from a previous play session.
        selectedTrackIndex = DefaultTrackIndex;
        The.gameLogic = null;
        The.gameUI = null;
        The.prototype = null;
        The.pauseMenu = null;
        Var.score = 0;
        GameLogic.gameState = GameState.MainMenu;
        Time.timeScale = 1f;
    }

    /// <summary>
    /// Registers itself, requires GameUI, and adds GameLogic and PauseMenu if they are missing. It
    /// then picks menu or battle mode from the scene name and builds the UI. Audio setup and the
    /// battle start only happen when the UI reports it is bound.
    /// </summary>
    private void Start()
    {
        The.prototype = this;
        ui = GetComponent<GameUI>();
        if (ui == null)
        {
            Debug.LogError("Assign an authored GameUI component and EchoesUI canvas before Play.", this);
            // Disabling the component stops Update from running, so nothing else happens without a
            // GameUI.
            enabled = false;
            return;
        }
        The.gameUI = ui;

        GameLogic logic = GetComponent<GameLogic>();
        if (logic == null)
        {
            logic = gameObject.AddComponent<GameLogic>();
        }
        The.gameLogic = logic;

        PauseMenu pauseMenu = GetComponent<PauseMenu>();
        if (pauseMenu == null)
        {
            pauseMenu = gameObject.AddComponent<PauseMenu>();
        }
        pauseMenu.Initialize(this);
        The.pauseMenu = pauseMenu;

        // Menu mode is decided only by the active scene's name.
        menu = SceneManager.GetActiveScene().name == MainMenuScene;
        GameLogic.gameState = menu ? GameState.MainMenu : GameState.GamePlay;
        Time.timeScale = 1f;
        ui.ResetRuntimeUI();
        ui.Build(this, menu);
        if (!ui.IsBound)
        {
            return;
        }

        // Passing true also finds an audio manager on an inactive child.
        audioManager = ui.authoredCanvas.GetComponentInChildren<RhythmAudioManager>(true);
        if (audioManager != null)
        {
            audioManager.Initialize(menu);
        }
        if (menu && ui.menuConcertGraphic != null)
        {
            ui.menuConcertGraphic.BindMusic(audioManager != null ? audioManager.MenuMusicSource : null);
        }

        // While an incoming scene reveal is active, the menu starts hidden and fades in afterwards.
        if (menu)
        {
            if (SceneTransitionVignette.IsIncomingRevealActive)
            {
                ui.SetMenuTransitionAlpha(0f);
                if (audioManager != null)
                {
                    audioManager.SetMenuTransitionGain(0f);
                }
                StartCoroutine(FadeIncomingMenu());
            }
            else if (audioManager != null)
            {
                audioManager.SetMenuTransitionGain(1f);
            }
        }
        else
        {
            // In the battle scene the encounter waits for the incoming reveal to finish.
            StartCoroutine(BeginBattleAfterIncomingReveal());
        }
    }

    private IEnumerator FadeIncomingMenu()
    {
        yield return SceneTransitionVignette.WaitForIncomingBorder();
        yield return ui.FadeMenuIn(audioGain =>
        {
            if (audioManager != null)
            {
                audioManager.SetMenuTransitionGain(audioGain);
            }
        });
        if (audioManager != null)
        {
            audioManager.SetMenuTransitionGain(1f);
        }
    }

    private IEnumerator BeginBattleAfterIncomingReveal()
    {
        yield return SceneTransitionVignette.WaitForIncomingReveal();
        // Unity's overloaded null check catches this object being destroyed while the reveal was
        // playing.
        if (this != null && !menu)
        {
            BeginEncounter();
        }
    }

    private void Update()
    {
        if (menu || !ready || session == null)
        {
            return;
        }

        // Escape is ignored once results are up, so a finished run cannot be paused.
        if (Input.GetKeyDown(KeyCode.Escape) && !resultShown)
        {
            TogglePause();
        }

        // Pointer input and simulation advance only while the run is unpaused.
        if (!paused && !session.IsFinished)
        {
            // When the point is not valid, coordinate holds whatever the UI wrote, and the session
            // is told through the valid flag.
            bool valid = ui.TryGetPlayfieldPoint(Input.mousePosition, out Vector2 coordinate);
            bool overEnemy = valid && ui.ContainsEnemy(Input.mousePosition);
            bool held = Input.GetMouseButton(PrimaryMouseButton);
            bool pressed = Input.GetMouseButtonDown(PrimaryMouseButton);
            session.UpdatePointer(coordinate.x, coordinate.y, held, overEnemy, valid);
            // Song time is negative during the count-in, so the press reaction only shows once the
            // song has started.
            float songTime = GetSongTime();
            if (pressed)
            {
                if (valid && songTime >= 0f && !session.IsFinished && !resultShown)
                {
                    ui.concertGraphic?.ReactToPress(coordinate.x, coordinate.y);
                }
                // The press is passed on even when it is off the playfield, with valid and
                // overEnemy flags, and before Tick for the same frame.
                session.PointerDownAt(coordinate.x, coordinate.y, overEnemy, valid, songTime);
            }
            session.Tick(songTime);
        }

        // The snapshot is read and drawn even while paused or finished, so the UI keeps showing
        // the last state.
        session.ReadSnapshot(snapshot);
        float playbackTime = GetSongTime();
        // With a concert graphic, the negative count-in time replaces the time the session
        // reports.
        if (ui.concertGraphic != null && playbackTime < 0f)
        {
            snapshot.SongTime = playbackTime;
        }
        snapshot.Paused = paused;
        audioManager?.ObserveSnapshot(snapshot);
        ui.Render(snapshot);
        Var.score = snapshot.Score;

        // On a win the finale starts once; the results wait below until it stops animating. On a
        // loss the results wait for the defeat sequence.
        if (session.IsFinished && session.Result.Won && !completionPresented)
        {
            completionPresented = true;
            if (ui.concertGraphic != null)
            {
                audioManager?.StartTVShutdownAudioSequence();
            }
            ui.BeginSuccessfulRun();
        }

        if (session.IsFinished && !resultShown && (session.Result.Won
            ? !ui.IsFinaleAnimating
            : !ui.IsDefeatSequenceAnimating))
        {
            resultShown = true;
            // Setting the Paused game state here blocks further gameplay handling while results
            // are shown.
            GameLogic.gameState = GameState.Paused;
            ui.ShowResults(session.Result, false);
            audioManager?.PlayResult(session.Result.Won);
        }
    }

    /// <summary>
    /// Called when the defeat sequence begins so the audio manager can react.
    /// </summary>
    public void BeginDefeatAudio()
    {
        audioManager?.BeginDefeat();
    }

    /// <summary>
    /// Three routes: from the results panel, reload the battle scene; from the menu, or another
    /// scene without a concert graphic, transition into battle; otherwise start a new encounter in
    /// place.
    /// </summary>
    public void StartBattle()
    {
        // Every battle entry clears a leftover pause time scale.
        Time.timeScale = 1f;
        if (ui != null && ui.IsShowingResults)
        {
            if (sceneTransitioning)
            {
                return;
            }

            sceneTransitioning = true;
            audioManager?.QueueSceneTransitionUI(RhythmUIAudioAction.Click);
            // Keep gameplay frozen until the new scene loads.
            ready = false;
            StartCoroutine(RestartBattleFromResults());
            return;
        }

        // Outside the battle scene, load it through the scene transition.
        if (SceneManager.GetActiveScene().name == MainMenuScene || (!SceneManager.GetActiveScene().name.Equals(BattleScene)
            && (ui == null || ui.concertGraphic == null)))
        {
            if (sceneTransitioning)
            {
                return;
            }

            sceneTransitioning = true;
            audioManager?.QueueSceneTransitionUI(RhythmUIAudioAction.Click);
            // Keep gameplay frozen until the new scene loads.
            ready = false;
            StartCoroutine(BeginBattleFromMenu());
            return;
        }

        audioManager?.PlayUI(RhythmUIAudioAction.Click);
        BeginEncounter();
    }

    private IEnumerator BeginBattleFromMenu()
    {
        if (ui != null)
        {
            yield return ui.FadeMenuForTransition(audioGain =>
            {
                if (audioManager != null)
                {
                    audioManager.SetMenuTransitionGain(audioGain);
                }
            });
        }
        if (audioManager != null)
        {
            audioManager.SetMenuTransitionGain(0f);
        }
        Vector2 focalPoint = ui.GetMenuPlayTransitionFocal(out float radiusScale);
        Vector2 sceneFocalPoint = ui.GetVoidTransitionFocal(out float sceneRadiusScale);
        yield return SceneTransitionVignette.TransitionToScene(
            BattleScene, focalPoint, radiusScale, ui.SetMenuPlayTransitionAlpha,
            sceneFocalPoint, sceneRadiusScale);
    }

    /// <summary>
    /// Stops any earlier PrepareAudio so two never run at once, clears every run flag, and sets up
    /// a 2D, non-looping music source before loading starts again.
    /// </summary>
    private void BeginEncounter()
    {
        audioManager?.ResetEncounter();
        if (preparation != null)
        {
            StopCoroutine(preparation);
        }
        ready = false;
        paused = false;
        resultShown = false;
        completionPresented = false;
        session = null;
        Var.score = 0;
        Time.timeScale = 1f;
        GameLogic.gameState = GameState.GamePlay;
        ui.BeginBattleVisuals();

        musicSource = GetComponent<AudioSource>();
        if (musicSource == null)
        {
            musicSource = gameObject.AddComponent<AudioSource>();
        }
        musicSource.Stop();
        // Index 0 takes musicTrack and every other index takes alternativeTrack, the same rule as
        // GetTrackAudioClip.
        AudioClip selectedClip = selectedTrackIndex == 0 ? musicTrack : alternativeTrack;
        musicSource.clip = selectedClip;
        musicSource.playOnAwake = false;
        musicSource.loop = false;
        musicSource.spatialBlend = 0f;
        musicSource.volume = AudioVolume;
        audioManager?.BindGameplayMusic(musicSource);
        ui.concertGraphic?.BindMusic(musicSource);
        preparation = StartCoroutine(PrepareAudio());
    }

    private IEnumerator RestartBattleFromResults()
    {
        audioManager?.ResetEncounter();
        if (musicSource != null)
        {
            musicSource.Stop();
        }
        Vector2 focalPoint = ui.GetResultsTransitionFocal(out float radiusScale);
        Vector2 sceneFocalPoint = ui.GetVoidTransitionFocal(out float sceneRadiusScale);
        yield return SceneTransitionVignette.TransitionToScene(
            BattleScene, focalPoint, radiusScale, ui.SetResultsTransitionAlpha,
            sceneFocalPoint, sceneRadiusScale);
    }

    /// <summary>
    /// Steps run in order: a clip and a valid chart are present, the clip length matches the chart,
    /// and the audio data loads within 15 s of real time. Only then is the session created and the
    /// music scheduled.
    /// </summary>
    private IEnumerator PrepareAudio()
    {
        AudioClip selectedClip = musicSource.clip;
        TextAsset chartAsset = Resources.Load<TextAsset>(ChartResourceNames[selectedTrackIndex]);
        RhythmSongChart chart = chartAsset != null ? JsonUtility.FromJson<RhythmSongChart>(chartAsset.text) : null;
        // IsValid runs before the session sees the chart, so legacy notes are already rewritten.
        if (selectedClip == null || chart == null || !chart.IsValid())
        {
            ShowSetupFailure("The soundtrack or its saved attack chart is missing. Restore both before starting the battle.");
            yield break;
        }
        // Example: a chart of 121.0 s accepts a 121.2 s clip (off by 0.2) but rejects a 121.4 s
        // clip.
        if (Mathf.Abs(selectedClip.length - chart.duration) > ClipLengthTolerance)
        {
            ShowSetupFailure("The assigned recording does not match the " + SelectedTrackTitle + " attack chart.");
            yield break;
        }

        selectedClip.LoadAudioData();
        // Real time is used so the timeout still counts if timeScale is 0.
        float loadStart = Time.realtimeSinceStartup;
        while (selectedClip.loadState != AudioDataLoadState.Loaded)
        {
            if (selectedClip.loadState == AudioDataLoadState.Failed
                || Time.realtimeSinceStartup - loadStart > AudioLoadTimeout)
            {
                ShowSetupFailure("The soundtrack could not be loaded. Retry after checking the audio import.");
                yield break;
            }
            yield return null;
        }

        session = new RhythmCombatSession(chart);
        session.Impact = HandleImpact;
        session.SliderCheckpointSucceeded += HandleSliderCheckpoint;
        float countIn = ui.concertGraphic != null ? ResonanceConcertGraphic.IntroDuration : CountInSeconds;
        // Song time 0 falls countIn seconds from now, so GetSongTime first returns about -1.2 with
        // the default count-in.
        songStartDspTime = AudioSettings.dspTime + countIn;
        musicSource.PlayScheduled(songStartDspTime);
        audioManager?.BeginRun(chart);
        // ready is set last, so Update never sees a session whose music is not yet scheduled.
        ready = true;
        preparation = null;
    }

    /// <summary>
    /// A tail checkpoint also queues a projectile at the judgement position. Every checkpoint kind
    /// goes on to the audio manager.
    /// </summary>
    private void HandleSliderCheckpoint(RhythmSliderCheckpointKind kind)
    {
        if (session == null)
        {
            return;
        }

        session.ReadSnapshot(audioEventSnapshot);
        if (kind == RhythmSliderCheckpointKind.Tail)
        {
            ui.QueueFeedingProjectile(1, audioEventSnapshot.JudgementX, audioEventSnapshot.JudgementY);
        }

        audioManager?.HandleSliderCheckpoint(kind, audioEventSnapshot);
    }

    /// <summary>
    /// The impact is shown even with no session. The projectile and the audio need a session,
    /// because both read the event snapshot.
    /// </summary>
    private void HandleImpact(string label, float damage, bool hit)
    {
        if (session != null)
        {
            session.ReadSnapshot(audioEventSnapshot);
            if (hit)
            {
                ui.QueueFeedingProjectile(1, audioEventSnapshot.JudgementX, audioEventSnapshot.JudgementY);
            }
        }
        ui.ShowImpact(label, damage, hit);
        if (audioManager != null && session != null)
        {
            audioManager.HandleImpact(label, damage, hit, audioEventSnapshot);
        }
    }

    /// <summary>
    /// Setting resultShown blocks pausing and resuming, and ready stays false, so Update never
    /// drives a session after a failure.
    /// </summary>
    private void ShowSetupFailure(string reason)
    {
        resultShown = true;
        GameLogic.gameState = GameState.Paused;
        ui.ShowResults(new RhythmRunResult { Reason = reason }, true);
        audioManager?.PlayResult(false);
        Debug.LogError(reason, this);
        preparation = null;
    }

    // ---------------------------------------------------------------------
    // Pause and menu controls
    // ---------------------------------------------------------------------

    public void TogglePause()
    {
        // Pausing is refused in the menu, before the audio is ready, after results appear, or once
        // the run is finished.
        if (menu || !ready || resultShown || (session != null && session.IsFinished))
        {
            return;
        }

        if (paused)
        {
            Resume();
            return;
        }

        // The time must be read before paused is set, because GetSongTime returns frozenSongTime
        // once paused is true.
        frozenSongTime = GetSongTime();
        pauseStartedDspTime = AudioSettings.dspTime;
        paused = true;
        // A scheduled start that has not begun yet is stopped and rescheduled on resume.
        if (frozenSongTime < 0f)
        {
            musicSource.Stop();
        }
        else
        {
            musicSource.Pause();
        }
        // timeScale 0 freezes scaled time, which is why the resume countdown counts unscaled time.
        Time.timeScale = 0f;
        GameLogic.gameState = GameState.Paused;
        ui.ShowPause(true);
        audioManager?.SetPaused(true);
    }

    public void Resume()
    {
        // A second Resume during the countdown is ignored, so only one countdown coroutine runs.
        if (!paused || resultShown || resumeCountdown != null)
        {
            return;
        }

        // The count elapses against unscaled realtime, then audio and time scale resume together.
        resumeCountdown = StartCoroutine(ResumeAfterCountdown());
    }

    private IEnumerator ResumeAfterCountdown()
    {
        // Shows 3, 2 and 1, each for at least one second of unscaled time.
        int count = Mathf.CeilToInt(ResumeCountdownSeconds);
        for (int number = count; number > 0; number--)
        {
            ui.ShowResumeCountdown(number.ToString());
            float timer = 0f;
            while (timer < 1f)
            {
                timer += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // Example: paused at DSP time 100 and resumed at 104.5, songStartDspTime moves 4.5 s
        // later, so dspTime minus the start equals the frozen value again.
        double pausedDuration = AudioSettings.dspTime - pauseStartedDspTime;
        songStartDspTime += pausedDuration;
        if (musicSource != null)
        {
            if (frozenSongTime < 0f)
            {
                // Reschedule the remaining count-in.
                musicSource.PlayScheduled(songStartDspTime);
            }
            else
            {
                musicSource.UnPause();
            }
        }
        // paused is cleared only after the audio restarts, and from then on GetSongTime follows
        // the DSP clock again.
        paused = false;
        Time.timeScale = 1f;
        GameLogic.gameState = GameState.GamePlay;
        ui.ShowPause(false);
        audioManager?.SetPaused(false);
        resumeCountdown = null;
    }

    /// <summary>
    /// A pending resume countdown is stopped, so it cannot unpause the run during the transition.
    /// </summary>
    public void ReturnToMenu()
    {
        if (sceneTransitioning)
        {
            return;
        }

        sceneTransitioning = true;
        audioManager?.QueueSceneTransitionUI(RhythmUIAudioAction.Back);
        ready = false;
        Time.timeScale = 1f;
        if (resumeCountdown != null)
        {
            StopCoroutine(resumeCountdown);
            resumeCountdown = null;
        }
        StartCoroutine(ReturnToMenuSequence());
    }

    private IEnumerator ReturnToMenuSequence()
    {
        // The results route and the pause route use different alpha targets and focal points for
        // the transition.
        bool returningFromResults = ui != null && ui.IsShowingResults;
        if (paused && !returningFromResults && ui != null)
        {
            yield return ui.FadePauseForTransition();
        }

        audioManager?.ResetEncounter();
        if (musicSource != null)
        {
            musicSource.Stop();
        }

        Action<float> alphaSink = returningFromResults
            ? ui.SetResultsTransitionAlpha
            : ui.SetPauseControlsTransitionAlpha;
        Vector2 focalPoint = returningFromResults
            ? ui.GetResultsTransitionFocal(out float radiusScale)
            : ui.GetPauseTransitionFocal(out radiusScale);
        Vector2 sceneFocalPoint = ui.GetMenuPlayTransitionFocal(out float sceneRadiusScale);
        yield return SceneTransitionVignette.TransitionToScene(
            MainMenuScene, focalPoint, radiusScale, alphaSink,
            sceneFocalPoint, sceneRadiusScale);
    }

    /// <summary>Mouse attack on the enemy while the run is active.</summary>
    public void AttemptBasicAttack()
    {
        // An attack needs an active, unpaused run with no results up and the pointer over the
        // enemy.
        if (ready && !paused && !resultShown && session != null && ui.ContainsEnemy(Input.mousePosition))
        {
            session.Click();
        }
    }

    private float GetSongTime()
    {
        if (paused)
        {
            return frozenSongTime;
        }
        // Negative during the count-in, and the double DSP difference is narrowed to float.
        return (float)(AudioSettings.dspTime - songStartDspTime);
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        // Losing focus during an active run pauses it through the normal path, including the
        // resume countdown.
        if (!hasFocus && ready && !menu && !paused && !resultShown)
        {
            TogglePause();
        }
    }

    private void OnDestroy()
    {
        // Clears the shared reference only if it still points to this instance, so an instance
        // that registered later is left in place.
        if (The.prototype == this)
        {
            The.prototype = null;
        }
        if (musicSource != null)
        {
            musicSource.Stop();
        }
        Time.timeScale = 1f;
    }
}
