/*
 * Runs one play of a rhythm chart: it judges circle presses and slider holds against audio time,
 * drains a health ward during non-rest play, refills it on hits, and keeps score, combo, accuracy
 * and a smoothed flow value. The constructor edits the chart in place, builds per-slider
 * checkpoint state and calibrates the drain rate. The host feeds pointer state and presses, and
 * calls Tick with rising audio times. Tick misses expired circles, steps sliders checkpoint by
 * checkpoint, drains, stores the pointer sample the next Tick interpolates from, and settles
 * everything at chart end. ReadSnapshot copies state and pooled cue views into a caller-owned
 * snapshot.
 */
using System;

namespace TheHitOrDie
{
    public sealed class RhythmCombatSession
    {
        /// <summary>
        /// How far ahead of a note's time its cue becomes visible and a press on it starts being
        /// accepted; presses earlier than this are ignored rather than counted as misses.
        /// </summary>
        public const float ApproachSeconds = 0.9f;
        public const float CueFadeInSeconds = 0.42f;
        public const float MinimumApproachSeconds = 0.9f;
        public const float MaximumApproachSeconds = 0.9f;
        /// <summary>
        /// Grade windows are compared against the absolute press error: within 0.1 s scores 300,
        /// within 0.16 s scores 200, and within EwWindowSeconds scores 100. For example, a press
        /// 0.13 s early grades 200.
        /// </summary>
        public const float PerfectWindowSeconds = 0.1f;
        public const float AlrightWindowSeconds = 0.16f;
        public const float BaseEwWindowSeconds = 0.1495f;
        public const float InputGraceSeconds = 0.065f;
        /// <summary>
        /// The widest grading window, equal to BaseEwWindowSeconds plus InputGraceSeconds (0.1495 +
        /// 0.065). It also marks when an untouched circle or slider head becomes a miss, and how
        /// early a press must be to count as an early miss.
        /// </summary>
        public const float EwWindowSeconds = 0.2145f;
        public const float EarlyMissWindowSeconds = 0.4f;
        /// <summary>
        /// Starting and maximum ward; recovery is capped here, and reaching zero ends the run as a
        /// failure.
        /// </summary>
        public const float MaximumWard = 100f;
        /// <summary>
        /// Ward lost for a missed circle or a failed slider tail; other failed slider parts cost
        /// SliderWardDamage instead.
        /// </summary>
        public const float MissWardDamage = 11f;
        public const float SliderWardDamage = 5f;
        /// <summary>
        /// Bounds for the drain rate that the constructor derives from the chart's total recovery.
        /// </summary>
        public const float MinimumHealthDrainPerSecond = 2f;
        public const float MaximumHealthDrainPerSecond = 4f;
        /// <summary>
        /// Longest gap between two Ticks over which a slider checkpoint can still count as tracked;
        /// a longer frame fails every checkpoint that falls inside it.
        /// </summary>
        public const float MaximumTrackingStepSeconds = 0.3f;
        /// <summary>
        /// Flow starts at 0.5 and moves FlowResponse of the way toward each judgement's quality,
        /// which is 1 for a perfect and 0 on a combo break.
        /// </summary>
        public const float InitialFlow = 0.5f;
        public const float FlowResponse = 0.125f;
        /// <summary>
        /// The recovery multiplier is MinimumHealthRecoveryMultiplier + FlowRecoveryBonus × flow +
        /// SustainedComboRecoveryBonus × min(combo / RecoveryComboThreshold, 1), so it ranges from
        /// 0.75 to 1.5. Flow 0.5 and combo 10 give 0.75 + 0.25 + 0.125 = 1.125.
        /// </summary>
        public const float MinimumHealthRecoveryMultiplier = 0.75f;
        public const float FlowRecoveryBonus = 0.5f;
        public const float SustainedComboRecoveryBonus = 0.25f;
        public const int RecoveryComboThreshold = 20;

        // Rhythm rules no longer deal damage.  The old compatibility constants
        // are retained as zero-valued so the rest of the arcade host can keep
        // its familiar inspector/API surface while Break The Line is balanced
        // purely through recovery and the health drain guarantee.
        public const float BasicDamage = 0f;
        public const float BurstDamage = 0f;
        public const float PerfectDamage = 0f;
        public const float AlrightDamage = 0f;
        public const float EwDamage = 0f;
        public const float RuneDamage = 0f;
        public const float ParryWindowSeconds = EwWindowSeconds;
        public const float ParryWardDamage = MissWardDamage;
        public const float ParryWardRecovery = 0f;
        public const float ParryDamage = 0f;

        public const float SliderTailLenienceSeconds = 0f;
        /// <summary>
        /// Target slider speeds in 1920×1080 pixels per second, used by NormalizeSliderSpeeds to
        /// recompute durations for the two titles it recognises.
        /// </summary>
        public const float DefaultSliderSpeedPixelsPerSecond = 700f;
        public const float EasierSongSliderSpeedPixelsPerSecond = 650f;
        public const float VisualSafeMarginPixels = 90f;

        /// <summary>
        /// Recovery before the multiplier is applied: a perfect circle gives 5, an alright circle
        /// 1.5, an ew circle nothing, and each successful slider head, tick, repeat or tail 2.5.
        /// </summary>
        private const float PerfectRecovery = 5f;
        private const float AlrightRecovery = 1.5f;
        private const float SliderPartRecovery = 2.5f;
        /// <summary>
        /// Fraction of the chart's total perfect-play recovery that the drain removes over the
        /// active seconds, before clamping. For example, 100 circles over 60 active seconds give
        /// 500 × 0.38 / 60 ≈ 3.17 ward per second.
        /// </summary>
        private const float DrainCalibrationFraction = 0.38f;
        /// <summary>
        /// Input offset limit of ±0.15 s, applied by SetInputOffset.
        /// </summary>
        private const float MaximumOffsetSeconds = 0.15f;
        /// <summary>
        /// Radius of the keep-clear area around the centre point (0.5, 0.47), measured in
        /// aspect-corrected units where x is scaled by 1920/1080, so distances are in screen
        /// heights.
        /// </summary>
        private const float CenterCookieClearance = 0.195f;
        /// <summary>
        /// Playfield bounds used by the clearance search. The Cue bounds below keep a 90-pixel
        /// margin on a 1920×1080 board and are slightly tighter than these on every side.
        /// </summary>
        private const float MinimumPositionX = 0.04f;
        private const float MaximumPositionX = 0.96f;
        private const float MinimumPositionY = 0.08f;
        private const float MaximumPositionY = 0.92f;
        private const float MinimumCueX = 90f / 1920f;
        private const float MaximumCueX = 1f - 90f / 1920f;
        private const float MinimumCueY = 90f / 1080f;
        private const float MaximumCueY = 1f - 90f / 1080f;
        private const string EasierSongTitle = "Scorcher";
        /// <summary>
        /// The clearance searches try 48 directions 7.5 degrees apart, with shifts growing in steps
        /// of 0.01 up to 0.5.
        /// </summary>
        private const int ClearanceDirectionCount = 48;
        private const float ClearanceStep = 0.01f;
        private const float MaximumClearanceShift = 0.5f;
        private const float MillisecondsPerSecond = 1000f;
        private const float SecondsPerMinute = 60f;
        /// <summary>
        /// Small slack added to window and due-time comparisons, so float rounding at an exact
        /// boundary still counts as inside.
        /// </summary>
        private const float TimingTolerance = 0.000001f;
        /// <summary>
        /// Cap on the cues returned by ReadSnapshot; it also sizes the cue pool and the prebuilt
        /// arrays.
        /// </summary>
        private const int MaximumVisibleCues = 6;
        private const int MaximumSliderTicks = 256;
        /// <summary>
        /// Each positive judgement scores its grade plus 2 × min(combo, 100), taken after the combo
        /// is incremented. So at combo 5 a perfect scores 310, and from combo 100 on it scores 500.
        /// </summary>
        private const int MaximumComboBonusCombo = 100;
        private const int ComboScoreStep = 2;
        /// <summary>
        /// Grade values double as score points and accuracy weights; 0 means a miss.
        /// </summary>
        private const int PerfectScore = 300;
        private const int AlrightScore = 200;
        private const int EwScore = 100;
        private const string ClearReason = "You survived the complete soundtrack.";
        private const string FailureReason = "Your tempo gauge ran out before the soundtrack ended.";

        /// <summary>
        /// Raised for each successful slider head, tick, repeat or tail.
        /// </summary>
        public event Action<RhythmSliderCheckpointKind> SliderCheckpointSucceeded;
        public Action<int, string, bool> EnemySpawned;
        /// <summary>
        /// Invoked with a judgement label and a success flag for every circle judgement and for
        /// every failed slider part.
        /// </summary>
        public Action<string, float, bool> Impact;
        public Action<bool> EnemyDied;
        public Action<int, float, float> SpellCast;
        public bool IsFinished { get; private set; }
        /// <summary>
        /// True until Finish runs; there is no enemy, so this only mirrors the run state.
        /// </summary>
        public bool EnemyAlive { get { return !IsFinished; } }
        public RhythmRunResult Result { get; private set; }

        /// <summary>
        /// Section at sectionIndex, which Tick only moves forward as song time passes section
        /// starts.
        /// </summary>
        private RhythmChartSection Section { get { return chart.sections[sectionIndex]; } }
        /// <summary>
        /// Song time corrected by the input offset. Note windows and slider progress are measured
        /// in this time, while cue approach uses raw song time.
        /// </summary>
        private float JudgedTime { get { return songTime - offsetSeconds; } }
        /// <summary>
        /// Earned grade points as a percentage of 300 per judged component; reads 100 before
        /// anything is judged. One perfect and one miss give 300 / 600, which is 50.
        /// </summary>
        private float Accuracy { get { return accuracyPossible > 0f ? accuracyEarned * 100f / accuracyPossible : 100f; } }
        /// <summary>
        /// Whether slider holding counts right now: the run is live, the song has started, and the
        /// current section is not a rest.
        /// </summary>
        private bool CanPlay { get { return !IsFinished && songTime >= 0f && !Section.rest; } }

        private SliderState CurrentSlider
        {
            // Null past the last note and for circle notes, since the constructor fills only
            // slider indices.
            get { return noteIndex < sliders.Length ? sliders[noteIndex] : null; }
        }

        private bool SliderActive
        {
            get
            {
                SliderState state = CurrentSlider;
                if (state == null)
                    return false;
                RhythmChartNote note = chart.notes[noteIndex];
                float time = JudgedTime;
                // Active from the slider's start up to, but not including, its end in judged time.
                return time >= note.time && time < note.time + note.duration;
            }
        }

        private readonly RhythmSongChart chart;
        /// <summary>
        /// Parallel to chart.notes; non-null only at slider indices.
        /// </summary>
        private readonly SliderState[] sliders;
        /// <summary>
        /// Drain runs only between the first note's time and the end of the last note, including a
        /// final slider's duration.
        /// </summary>
        private readonly float drainStart;
        private readonly float drainEnd;
        private readonly float healthDrainPerSecond;
        /// <summary>
        /// Cue views are reused across ReadSnapshot calls, so the cues in a snapshot change on the
        /// next call.
        /// </summary>
        private readonly RhythmCueView[] cuePool = new RhythmCueView[MaximumVisibleCues];
        /// <summary>
        /// cueArrays[n] holds the first n pooled views, so ReadSnapshot can hand out an exactly
        /// sized array without allocating.
        /// </summary>
        private readonly RhythmCueView[][] cueArrays = new RhythmCueView[MaximumVisibleCues + 1][];
        /// <summary>
        /// sampledX, sampledY, sampledHeld and sampledInside hold the pointer as it was at the end
        /// of the previous Tick, which is the start point for checkpoint interpolation.
        /// </summary>
        private float offsetSeconds, pointerX, pointerY, sampledX, sampledY;
        /// <summary>
        /// songTime starts at -1, so any Tick above -1 is accepted; drainCursor starts below any
        /// real time.
        /// </summary>
        private float drainCursor = -1f, songTime = -1f, ward = MaximumWard;
        private float accuracyEarned, accuracyPossible, flow = InitialFlow, lastHealthLoss;
        private float healthLossX, healthLossY, lastHitErrorMilliseconds, judgementX, judgementY;
        /// <summary>
        /// Audio time of the last press that hit a target; a press at or before it is ignored.
        /// </summary>
        private float previousPressTime = float.NegativeInfinity;
        /// <summary>
        /// The serial counters increase on each event, so a snapshot reader can detect a new loss,
        /// break or judgement even when the values repeat.
        /// </summary>
        private int healthLossSerial, lastHealthLossKind, comboBreakSerial, lastBrokenCombo;
        private int noteIndex, sectionIndex, score, combo, bestCombo, perfectHits, alrightHits, ewHits;
        private int misses, slidersCompleted, slidersBroken, sliderBreaks;
        private int judgementSerial, lastJudgement;
        private bool pointerHeld, pointerInside, sampledHeld, sampledInside;

        /// <summary>
        /// Slider durations are rescaled before slider states, drainEnd and the drain rate are
        /// computed, because all three read note durations.
        /// </summary>
        public RhythmCombatSession(RhythmSongChart songChart)
        {
            // Rejects a null or invalid chart before any part of it is modified.
            if (songChart == null || !songChart.IsValid())
                throw new ArgumentException("A valid version 2 song chart is required.", "songChart");
            chart = songChart;
            ConstrainCueVisualsToArtboard(chart);
            NormalizeSliderSpeeds(chart);
            sliders = new SliderState[chart.notes.Length];
            drainStart = chart.notes[0].time;
            RhythmChartNote end = chart.notes[chart.notes.Length - 1];
            drainEnd = end.time + (end.kind == RhythmNoteKind.Slider ? end.duration : 0f);
            // recoveryPool totals the recovery a flawless run would collect before multipliers: 5
            // per circle, and 2.5 per slider head, tail, tick and repeat.
            float recoveryPool = 0f;
            for (int index = 0; index < chart.notes.Length; index++)
            {
                RhythmChartNote note = chart.notes[index];
                if (note.kind != RhythmNoteKind.Slider)
                {
                    recoveryPool += PerfectRecovery;
                    continue;
                }
                SliderState state = CreateSliderState(note);
                sliders[index] = state;
                // The +2 covers the head and tail. A slider with 2 ticks and 1 repeat adds (2 + 1
                // + 2) × 2.5 = 12.5.
                recoveryPool += (state.TickProgress.Length + state.RepeatProgress.Length + 2) * SliderPartRecovery;
            }
            float activeSeconds = ActiveSeconds(drainStart, drainEnd);
            // Falls back to the minimum rate when there are no active seconds, for example when
            // all play time falls in rest sections.
            healthDrainPerSecond = Clamp(activeSeconds > 0f ? recoveryPool * DrainCalibrationFraction / activeSeconds : MinimumHealthDrainPerSecond, MinimumHealthDrainPerSecond, MaximumHealthDrainPerSecond);
            for (int index = 0; index < cuePool.Length; index++)
                cuePool[index] = new RhythmCueView();
            // Prebuilds one array for each possible cue count, from 0 to MaximumVisibleCues.
            for (int count = 0; count < cueArrays.Length; count++)
            {
                cueArrays[count] = new RhythmCueView[count];
                for (int index = 0; index < count; index++)
                    cueArrays[count][index] = cuePool[index];
            }
        }

        /// <summary>
        /// Circles, and sliders without a usable path, are clamped into the cue bounds. A slider is
        /// instead moved as a whole so its sampled wire fits, which keeps its shape.
        /// </summary>
        private static void ConstrainCueVisualsToArtboard(RhythmSongChart songChart)
        {
            foreach (RhythmChartNote note in songChart.notes)
            {
                if (note.kind != RhythmNoteKind.Slider || note.path == null || note.path.Length < 2)
                {
                    note.x = Clamp(note.x, MinimumCueX, MaximumCueX);
                    note.y = Clamp(note.y, MinimumCueY, MaximumCueY);
                    continue;
                }
                // Samples the wire from a copy of the path and takes its bounding box.
                RhythmPathPoint[] wire = RhythmSliderGeometry.GetPath(ShiftPath(note.path, 0f, 0f));
                float minX = 1f;
                float maxX = 0f;
                float minY = 1f;
                float maxY = 0f;
                foreach (RhythmPathPoint point in wire)
                {
                    minX = Math.Min(minX, point.x);
                    maxX = Math.Max(maxX, point.x);
                    minY = Math.Min(minY, point.y);
                    maxY = Math.Max(maxY, point.y);
                }
                // For example, a wire spanning x 0.02 to 0.6 shifts right by MinimumCueX − 0.02 ≈
                // 0.027.
                float shiftX = SafeRangeShift(minX, maxX, MinimumCueX, MaximumCueX);
                float shiftY = SafeRangeShift(minY, maxY, MinimumCueY, MaximumCueY);
                if (Math.Abs(shiftX) <= TimingTolerance && Math.Abs(shiftY) <= TimingTolerance)
                    continue;
                // Every stored coordinate moves by the same amount, so the path, head, control and
                // end points stay consistent.
                note.path = ShiftPath(note.path, shiftX, shiftY);
                note.x += shiftX;
                note.y += shiftY;
                note.controlX += shiftX;
                note.controlY += shiftY;
                note.endX += shiftX;
                note.endY += shiftY;
            }
        }

        private static float SafeRangeShift(float minimum, float maximum, float safeMinimum, float safeMaximum)
        {
            // A curve wider than the arena cannot be fully contained.  Prefer
            // preserving the feasible original origin in that case.  For ordinary
            // curves the same range covers the wire, chord start, and body.
            if (minimum < safeMinimum)
                return safeMinimum - minimum;
            // For example, a maximum of 0.98 against a safe maximum of about 0.953 returns about
            // −0.027.
            if (maximum > safeMaximum)
                return safeMaximum - maximum;
            return 0f;
        }

        /// <summary>
        /// Applies only to the two recognised titles, compared case-insensitively. Each slider's
        /// duration is recomputed from its pixel length so it travels at a fixed speed. A 700-pixel
        /// path with one repeat at 700 px/s lasts 700 × 2 / 700 = 2 s.
        /// </summary>
        private static void NormalizeSliderSpeeds(RhythmSongChart songChart)
        {
            if (!string.Equals(songChart.title, "Break The Line", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(songChart.title, EasierSongTitle, StringComparison.OrdinalIgnoreCase))
                return;
            float targetSpeed = string.Equals(songChart.title, EasierSongTitle, StringComparison.OrdinalIgnoreCase)
                ? EasierSongSliderSpeedPixelsPerSecond
                : DefaultSliderSpeedPixelsPerSecond;
            foreach (RhythmChartNote note in songChart.notes)
            {
                if (note.kind != RhythmNoteKind.Slider || note.path == null || note.path.Length < 2)
                    continue;
                RhythmPathPoint[] path = RhythmSliderGeometry.GetPath(note.path);
                float pixelLength = 0f;
                for (int index = 1; index < path.Length; index++)
                {
                    // Normalised coordinates are scaled to a 1920×1080 board before measuring.
                    float deltaX = (path[index].x - path[index - 1].x) * 1920f;
                    float deltaY = (path[index].y - path[index - 1].y) * 1080f;
                    pixelLength += (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                }
                note.duration = pixelLength * (note.repeats + 1) / targetSpeed;
            }
        }

        /// <summary>
        /// For the two titles, matched exactly, moves notes out of the keep-clear area around the
        /// centre point. A ring buffer of the last two note heads feeds a penalty that steers moved
        /// notes away from those heads.
        /// </summary>
        private static void EnsureCookieClearance(RhythmSongChart songChart)
        {
            if (songChart.title != "Break The Line" && songChart.title != EasierSongTitle)
                return;
            float[] recentX = new float[2];
            float[] recentY = new float[2];
            int recentCount = 0;
            int recentIndex = 0;
            foreach (RhythmChartNote note in songChart.notes)
            {
                if (note.kind == RhythmNoteKind.Slider)
                {
                    RhythmPathPoint[] path = note.path;
                    if (path != null && path.Length >= 2)
                    {
                        float shiftX;
                        float shiftY;
                        // A slider is shifted only if some clear shift exists and that shift is
                        // not negligibly small.
                        if (TryFindPathShift(RhythmSliderGeometry.GetPath(path), recentX, recentY, recentCount, out shiftX, out shiftY) && (Math.Abs(shiftX) > TimingTolerance || Math.Abs(shiftY) > TimingTolerance))
                        {
                            note.path = ShiftPath(path, shiftX, shiftY);
                            note.x += shiftX;
                            note.y += shiftY;
                            note.controlX += shiftX;
                            note.controlY += shiftY;
                            note.endX += shiftX;
                            note.endY += shiftY;
                        }
                    }
                }
                else
                {
                    // A circle inside the area is re-placed on a ring around the centre.
                    if (DistanceFromCookie(note.x, note.y) < CenterCookieClearance)
                    {
                        float x;
                        float y;
                        FindClearCirclePosition(note.x, note.y, recentX, recentY, recentCount, out x, out y);
                        note.x = x;
                        note.y = y;
                    }
                }

                // Records the head actually used, after any move, for spacing the notes that
                // follow.
                float headX = note.x;
                float headY = note.y;
                if (note.kind == RhythmNoteKind.Slider && note.path != null && note.path.Length >= 2)
                {
                    headX = note.path[0].x;
                    headY = note.path[0].y;
                }
                recentX[recentIndex] = headX;
                recentY[recentIndex] = headY;
                // Two-slot ring: the oldest head is overwritten, and recentCount stops at 2.
                recentIndex = (recentIndex + 1) % recentX.Length;
                recentCount = Math.Min(recentCount + 1, recentX.Length);
            }
        }

        /// <summary>
        /// Returns a zero shift when the sampled path is already clear. Otherwise, for each of 48
        /// directions, it takes the smallest magnitude that clears the path and scores it as that
        /// magnitude plus the head spacing penalty, keeping the lowest score. Returns false if no
        /// direction clears within the maximum shift.
        /// </summary>
        private static bool TryFindPathShift(RhythmPathPoint[] sampledPath, float[] recentX, float[] recentY, int recentCount, out float bestShiftX, out float bestShiftY)
        {
            bestShiftX = bestShiftY = 0f;
            if (PathIsClear(sampledPath, 0f, 0f)) return true;
            float best = float.MaxValue;
            bool found = false;
            for (int direction = 0; direction < ClearanceDirectionCount; direction++)
            {
                double angle = direction * Math.PI * 2.0 / ClearanceDirectionCount;
                float directionX = (float)Math.Cos(angle), directionY = (float)Math.Sin(angle);
                for (float magnitude = ClearanceStep; magnitude <= MaximumClearanceShift; magnitude += ClearanceStep)
                {
                    // The x component is scaled by 1080/1920 so the shift has the same on-screen
                    // length in every direction.
                    float shiftX = directionX * magnitude * 1080f / 1920f;
                    float shiftY = directionY * magnitude;
                    if (!PathIsClear(sampledPath, shiftX, shiftY)) continue;
                    float candidateDistance = magnitude + HeadSpacingPenalty(sampledPath[0].x + shiftX, sampledPath[0].y + shiftY, recentX, recentY, recentCount);
                    if (candidateDistance < best) { best = candidateDistance; bestShiftX = shiftX; bestShiftY = shiftY; found = true; }
                    // Only the first clear magnitude in each direction is considered.
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Every sampled point must stay inside the playfield bounds and outside the keep-clear
        /// radius.
        /// </summary>
        private static bool PathIsClear(RhythmPathPoint[] sampledPath, float shiftX, float shiftY)
        {
            foreach (RhythmPathPoint point in sampledPath)
            {
                float x = point.x + shiftX, y = point.y + shiftY;
                if (x < MinimumPositionX || x > MaximumPositionX || y < MinimumPositionY || y > MaximumPositionY || DistanceFromCookie(x, y) < CenterCookieClearance) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a new array and leaves the source array untouched.
        /// </summary>
        private static RhythmPathPoint[] ShiftPath(RhythmPathPoint[] source, float shiftX, float shiftY)
        {
            RhythmPathPoint[] shifted = new RhythmPathPoint[source.Length];
            for (int index = 0; index < source.Length; index++)
                shifted[index] = new RhythmPathPoint { x = source[index].x + shiftX, y = source[index].y + shiftY };
            return shifted;
        }

        /// <summary>
        /// Tries 48 points on a ring around the centre at the required radius. It starts from the
        /// circle's own angle, so the first candidate is a straight outward push, and picks the one
        /// with the lowest on-screen travel plus spacing penalty. If every candidate leaves the
        /// playfield, the original position is kept.
        /// </summary>
        private static void FindClearCirclePosition(float originalX, float originalY, float[] recentX, float[] recentY, int recentCount, out float bestX, out float bestY)
        {
            float originalDistance = DistanceFromCookie(originalX, originalY);
            // The only caller passes circles closer than CenterCookieClearance, so the ring radius
            // used is 0.201, just outside 0.195.
            float requiredDistance = Math.Max(0.20099999f, originalDistance);
            // The angle is measured in aspect-corrected space, matching DistanceBetween.
            double originalAngle = Math.Atan2(originalY - 0.47f, (originalX - 0.5f) * 1920f / 1080f);
            bestX = originalX; bestY = originalY;
            float bestDistance = float.MaxValue;
            for (int direction = 0; direction < ClearanceDirectionCount; direction++)
            {
                double angle = originalAngle + direction * Math.PI * 2.0 / ClearanceDirectionCount;
                float x = 0.5f + (float)Math.Cos(angle) * requiredDistance * 1080f / 1920f;
                float y = 0.47f + (float)Math.Sin(angle) * requiredDistance;
                if (x < MinimumPositionX || x > MaximumPositionX || y < MinimumPositionY || y > MaximumPositionY) continue;
                float stretchX = (x - originalX) * 1920f / 1080f;
                float stretchY = y - originalY;
                float candidateDistance = (float)Math.Sqrt(stretchX * stretchX + stretchY * stretchY) + HeadSpacingPenalty(x, y, recentX, recentY, recentCount);
                if (candidateDistance >= bestDistance) continue;
                bestDistance = candidateDistance; bestX = x; bestY = y;
            }
        }

        /// <summary>
        /// Adds twice the shortfall for each recent head nearer than 0.16; a head 0.1 away adds
        /// (0.16 − 0.1) × 2 = 0.12.
        /// </summary>
        private static float HeadSpacingPenalty(float x, float y, float[] recentX, float[] recentY, int recentCount)
        {
            float penalty = 0f;
            for (int index = 0; index < recentCount; index++)
            {
                float distance = DistanceBetween(x, y, recentX[index], recentY[index]);
                if (distance < 0.16f) penalty += (0.16f - distance) * 2f;
            }
            return penalty;
        }

        private static float DistanceFromCookie(float x, float y)
        {
            return DistanceBetween(x, y, 0.5f, 0.47f);
        }

        /// <summary>
        /// x differences are stretched by 1920/1080 so the distance is in screen heights; a dx of
        /// 0.1 becomes about 0.178.
        /// </summary>
        private static float DistanceBetween(float x1, float y1, float x2, float y2)
        {
            float dx = (x1 - x2) * 1920f / 1080f, dy = y1 - y2;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Judges a press's own timestamp rather than the current song time. The timestamp must be
        /// finite, non-negative and inside some section's [start, end), and that section must not
        /// be a rest. Times outside every section reject the press.
        /// </summary>
        private bool CanPlayAt(float audioTimestamp)
        {
            if (IsFinished || !Finite(audioTimestamp) || audioTimestamp < 0f)
                return false;
            RhythmChartSection[] sections = chart.sections;
            for (int index = 0; index < sections.Length; index++)
            {
                RhythmChartSection section = sections[index];
                if (audioTimestamp >= section.start && audioTimestamp < section.end)
                    return !section.rest;
            }
            return false;
        }

        /// <summary>
        /// Converts to seconds and clamps to ±0.15 s, so 200 ms becomes 0.15; a positive offset
        /// makes judged time lag audio time. Non-finite input leaves the old offset in place.
        /// </summary>
        public void SetInputOffset(float milliseconds) { if (Finite(milliseconds)) offsetSeconds = Clamp(milliseconds / MillisecondsPerSecond, -MaximumOffsetSeconds, MaximumOffsetSeconds); }
        /// <summary>
        /// Non-finite coordinates are stored as −1 and force the pointer to count as outside the
        /// playfield.
        /// </summary>
        public void UpdatePointer(float x, float y, bool held, bool onEnemy, bool insidePlayfield) { pointerX = Finite(x) ? x : -1f; pointerY = Finite(y) ? y : -1f; pointerHeld = held; pointerInside = insidePlayfield && Finite(x) && Finite(y); }

        /// <summary>
        /// Audio time must strictly increase: equal, earlier or non-finite times are ignored.
        /// Negative times only record the pre-roll.
        /// </summary>
        public void Tick(float audioTime)
        {
            if (IsFinished || !Finite(audioTime) || audioTime <= songTime) return;
            // Captured before the update as the start of the interval that slider checkpoints
            // interpolate over.
            float previousTime = JudgedTime;
            songTime = audioTime;
            if (songTime < 0f) return;
            while (sectionIndex + 1 < chart.sections.Length && songTime >= chart.sections[sectionIndex + 1].start) sectionIndex++;
            while (!IsFinished && noteIndex < chart.notes.Length)
            {
                RhythmChartNote note = chart.notes[noteIndex];
                if (note.kind == RhythmNoteKind.Slider)
                {
                    // A finished slider returns true after advancing noteIndex, so the loop moves
                    // on to the next note in the same Tick.
                    if (AdvanceSlider(note, sliders[noteIndex], previousTime, JudgedTime)) continue;
                    break;
                }
                // A circle stays pending until its late window has passed; after that it is a
                // miss.
                if (JudgedTime <= note.time + EwWindowSeconds + TimingTolerance) break;
                // Drains up to the audio time when this circle's window closed, before applying
                // its miss damage, so losses apply in time order. For example, with zero offset a
                // circle at 10 s drains to 10.2145 s.
                DrainTo(note.time + EwWindowSeconds + offsetSeconds);
                noteIndex++;
                ResolveCircle(note, 0, JudgedTime - note.time);
            }
            if (IsFinished) return;
            DrainTo(songTime);
            // Stores this Tick's pointer as the sample that the next Tick's checkpoints
            // interpolate from.
            sampledX = pointerX; sampledY = pointerY; sampledHeld = pointerHeld; sampledInside = pointerInside;
            // Once the chart duration is reached, anything still pending fails and the run ends.
            // It is won only if every note was consumed with ward left.
            if (songTime < chart.duration) return;
            ResolveUnfinishedChartObjects();
            if (IsFinished) return;
            bool fullySurvived = noteIndex >= chart.notes.Length && ward > 0f;
            Finish(fullySurvived, fullySurvived ? ClearReason : FailureReason);
        }

        /// <summary>
        /// Without a timestamp, the press is judged at the current song time.
        /// </summary>
        public void PointerDown(float x, float y, bool onEnemy, bool insidePlayfield) { PointerDown(x, y, onEnemy, insidePlayfield, songTime); }
        public void PointerDown(float x, float y, bool onEnemy, bool insidePlayfield, float audioTimestamp) { PointerDownAt(x, y, onEnemy, insidePlayfield, audioTimestamp); }
        public void PointerDownAt(float x, float y, bool onEnemy, bool insidePlayfield, float audioTimestamp)
        {
            // The press also updates pointer state and marks it held, even if the press is then
            // rejected.
            UpdatePointer(x, y, true, onEnemy, insidePlayfield);
            if (!CanPlayAt(audioTimestamp) || !pointerInside || noteIndex >= chart.notes.Length || !Finite(audioTimestamp)) return;
            float time = audioTimestamp - offsetSeconds;
            RhythmChartNote note = chart.notes[noteIndex];
            // A press must be later in audio time than the last press that hit a target.
            if (audioTimestamp <= previousPressTime) return;
            // Presses before the cue appears, more than ApproachSeconds before the note, are
            // ignored.
            if (time + TimingTolerance < note.time - ApproachSeconds) return;
            float error = time - note.time;
            float targetX, targetY; Target(note, out targetX, out targetY);
            // Slider heads accept a larger radius than circles.
            bool hitTarget = note.kind == RhythmNoteKind.Slider
                ? RhythmPatternMath.Near(x, y, targetX, targetY, 90.84083f)
                : RhythmPatternMath.Near(x, y, targetX, targetY, 76.98376f);
            if (!hitTarget)
                return;
            previousPressTime = audioTimestamp;
            // A press on the target earlier than the widest window counts as a miss: a circle is
            // consumed, while a slider only loses its head. For example, a note at 10 s pressed at
            // judged time 9.5 s has an error of −0.5.
            if (error < -(EwWindowSeconds + TimingTolerance))
            {
                if (note.kind == RhythmNoteKind.Slider)
                {
                    // A slider head is judged once, early or not.
                    if (!sliders[noteIndex].HeadJudged)
                        ResolveSliderHead(note, sliders[noteIndex], 0, error);
                }
                else
                {
                    noteIndex++;
                    ResolveCircle(note, 0, error);
                }
                return;
            }
            // Presses later than the window are ignored; Tick records the miss once the window
            // passes.
            if (error > EwWindowSeconds + TimingTolerance)
                return;
            if (note.kind == RhythmNoteKind.Slider)
            {
                SliderState state = sliders[noteIndex];
                if (state.HeadJudged)
                    return;
                ResolveSliderHead(note, state, Grade(error), error);
                // Resets the pointer sample to the press, so the first checkpoint interpolates
                // from where the head was hit, then starts tracking at progress 0.
                sampledX = pointerX;
                sampledY = pointerY;
                sampledHeld = true;
                sampledInside = true;
                UpdateTracking(note, state, 0f, pointerX, pointerY, true);
            }
            else
            {
                noteIndex++;
                ResolveCircle(note, Grade(error), error);
            }
        }
        /// <summary>
        /// A press at the centre point (0.5, 0.47) at the current song time.
        /// </summary>
        public void Click() { PointerDown(0.5f, 0.47f, false, true); }

        /// <summary>
        /// Overwrites the supplied snapshot's fields, including its Cues array, which shares pooled
        /// views with other calls.
        /// </summary>
        public void ReadSnapshot(RhythmCombatSnapshot target)
        {
            if (target == null)
                throw new ArgumentNullException("target");
            target.SongTime = songTime;
            target.SongDuration = chart.duration;
            target.EnemyHealth = target.EnemyMaximumHealth = 0f;
            target.PlayerHealth = ward;
            target.HealthDrainPerSecond = healthDrainPerSecond;
            target.HealthLossSerial = healthLossSerial;
            target.LastHealthLoss = lastHealthLoss;
            target.Flow = flow;
            target.HealthRecoveryMultiplier = HealthRecoveryMultiplier;
            target.ComboBreakSerial = comboBreakSerial;
            target.LastBrokenCombo = lastBrokenCombo;
            target.LastHealthLossKind = lastHealthLossKind;
            target.HealthLossX = healthLossX;
            target.HealthLossY = healthLossY;
            // Rhythm chapters deliberately have no enemy meter, enemy attack
            // stagger, or encounter reward. The remaining fields keep the older
            // arena snapshot contract usable without presenting combat prompts.
            target.StaggerProgress = 0f;
            target.IsStaggered = false;
            target.StaggerRemaining = 0f;
            target.NextBurstIn = 0f;
            target.Accuracy = Accuracy;
            target.InputOffsetMilliseconds = offsetSeconds * MillisecondsPerSecond;
            target.Score = score;
            target.Combo = combo;
            target.Wave = sectionIndex + 1;
            target.TotalWaves = chart.sections.Length;
            target.Kills = 0;
            target.SlidersCompleted = slidersCompleted;
            target.EnemyAlive = EnemyAlive;
            target.IsBoss = false;
            target.LastJudgement = lastJudgement;
            target.JudgementSerial = judgementSerial;
            target.LastHitErrorMilliseconds = lastHitErrorMilliseconds;
            target.JudgementX = judgementX;
            target.JudgementY = judgementY;
            target.IsSealing = !IsFinished && noteIndex >= chart.notes.Length && songTime >= 0f;
            target.EnemyName = chart.title;
            target.SectionName = Section.name;
            target.TrackTitle = chart.title;
            target.Artist = chart.artist;
            target.IsRest = Section.rest;
            target.SectionIntensity = Section.intensity;
            target.PointerX = pointerX;
            target.PointerY = pointerY;
            SliderState currentSlider = CurrentSlider;
            target.SliderActive = currentSlider != null && SliderActive;
            target.SliderTracking = target.SliderActive && currentSlider.Tracking;
            // Slider fields are filled only while the current note is a slider within its active
            // span.
            target.SliderProgress = target.SliderActive ? Progress(chart.notes[noteIndex], JudgedTime) : 0f;
            target.SliderCoverage = target.SliderActive && currentSlider.TailHit ? 1f : 0f;
            // Beat phase is the fraction of the current beat since chart.offset. At 120 bpm, 1.25
            // s after the offset gives 2.5 beats and a phase of 0.5.
            float beats = Math.Max(0f, songTime - chart.offset) * chart.bpm / SecondsPerMinute;
            target.BeatPhase = beats - (float)Math.Floor(beats);
            target.BossFinaleProgress = 0f;
            target.BossAttackProgress = -1f;
            target.PatternPhrase = noteIndex < chart.notes.Length ? chart.notes[noteIndex].phrase : 0;
            target.PatternSequence = noteIndex < chart.notes.Length ? chart.notes[noteIndex].sequence : 0;
            target.ApproachProgress = -1f;
            int count = 0;
            if (!IsFinished && songTime >= 0f)
            {
                // Scans from the current note, skipping notes whose cue is not yet due, until six
                // cues are filled.
                for (int index = noteIndex; index < chart.notes.Length && count < MaximumVisibleCues; index++)
                {
                    RhythmChartNote note = chart.notes[index];
                    if (note.time - songTime > ApproachSeconds) continue;
                    RhythmCueView cue = cuePool[count];
                    Target(note, out cue.X, out cue.Y);
                    SliderState state = sliders[index];
                    cue.Id = index + 1; cue.Kind = note.kind; cue.RuneShape = note.runeShape; cue.Sequence = note.sequence;
                    cue.Phrase = note.phrase; cue.Repeats = note.kind == RhythmNoteKind.Slider ? note.repeats : 0;
                    cue.Path = note.path; cue.ControlX = note.controlX; cue.ControlY = note.controlY;
                    cue.EndX = note.endX; cue.EndY = note.endY;
                    cue.Duration = note.kind == RhythmNoteKind.Slider ? note.duration : 0f;
                    // Approach rises from 0 when the cue appears to 1 at the note's time; a note
                    // 0.45 s ahead gives 0.5.
                    cue.Approach = Clamp(1f - (note.time - songTime) / ApproachSeconds, 0f, 1f);
                    cue.Progress = note.kind == RhythmNoteKind.Slider ? Progress(note, JudgedTime) : 0f;
                    cue.LocalProgress = note.kind == RhythmNoteKind.Slider ? LocalProgress(cue.Progress, note.repeats) : 0f;
                    cue.Coverage = state != null && state.TailHit ? 1f : 0f;
                    cue.Started = index == noteIndex && SliderActive;
                    cue.Tracking = index == noteIndex && state != null && state.Tracking;
                    // Notes after the current one, and any note during a rest, are marked as
                    // preview.
                    cue.Preview = index > noteIndex || Section.rest;
                    cue.HeadJudged = state != null && state.HeadJudged;
                    cue.HeadHit = state != null && state.HeadHit;
                    // The follow radius widens while tracking, so a held slider tolerates more
                    // drift than it needs to be picked up.
                    cue.FollowRadius = state != null && state.Tracking ? 240.18932f : 100.07888f;
                    cue.TickProgress = state == null ? Array.Empty<float>() : state.TickProgress;
                    cue.TickCollected = state == null ? Array.Empty<bool>() : state.TickCollected;
                    cue.TickCount = state == null ? 0 : state.TickProgress.Length;
                    cue.RepeatProgress = state == null ? Array.Empty<float>() : state.RepeatProgress;
                    cue.RepeatCollected = state == null ? Array.Empty<bool>() : state.RepeatCollected;
                    cue.RepeatCount = state == null ? 0 : state.RepeatProgress.Length;
                    // The top-level approach value is taken from the first listed cue.
                    if (count == 0) target.ApproachProgress = cue.Approach;
                    count++;
                }
            }
            // Hands out the prebuilt array of exactly count views.
            target.Cues = cueArrays[count];
        }

        /// <summary>
        /// Returns true only when the slider's end has passed and noteIndex has moved on; false
        /// keeps it as the current note.
        /// </summary>
        private bool AdvanceSlider(RhythmChartNote note, SliderState slider, float previousTime, float now)
        {
            if (now < note.time) return false;
            // A head still unjudged after its window closes is a miss.
            if (!slider.HeadJudged && now > note.time + EwWindowSeconds + TimingTolerance) ResolveSliderHead(note, slider, 0, now - note.time);
            if (IsFinished) return false;
            // Resolves due ticks and repeats one at a time in progress order, picking the earliest
            // unjudged checkpoint on each pass.
            while (!IsFinished)
            {
                float nextProgress = float.PositiveInfinity;
                bool isTick = false;
                int index = -1;
                for (int tick = 0; tick < slider.TickProgress.Length; tick++)
                    if (!slider.TickJudged[tick] && slider.TickProgress[tick] < nextProgress) { nextProgress = slider.TickProgress[tick]; isTick = true; index = tick; }
                for (int repeat = 0; repeat < slider.RepeatProgress.Length; repeat++)
                    if (!slider.RepeatJudged[repeat] && slider.RepeatProgress[repeat] < nextProgress) { nextProgress = slider.RepeatProgress[repeat]; isTick = false; index = repeat; }
                if (index < 0) break;
                float dueTime = note.time + nextProgress * note.duration;
                if (now + TimingTolerance < dueTime) break;
                ResolveSliderCheckpoint(note, slider, isTick ? RhythmSliderCheckpointKind.Tick : RhythmSliderCheckpointKind.Repeat, index, nextProgress, dueTime, previousTime, now);
            }
            // The tail is judged once the end time is reached, after all earlier checkpoints.
            if (!slider.TailJudged && now + TimingTolerance >= note.time + note.duration)
                ResolveSliderCheckpoint(note, slider, RhythmSliderCheckpointKind.Tail, 0, 1f, note.time + note.duration, previousTime, now);
            // Holding counts only while play is allowed, so a rest section drops tracking.
            UpdateTracking(note, slider, Progress(note, now), pointerX, pointerY, CanPlay && pointerHeld);
            if (now < note.time + note.duration) return false;
            noteIndex++;
            // A slider counts as completed only if none of its parts failed.
            if (!slider.Broken) slidersCompleted++;
            return true;
        }

        /// <summary>
        /// Grade 0 breaks the combo and costs MissWardDamage; an ew hit keeps the combo but
        /// recovers nothing.
        /// </summary>
        private void ResolveCircle(RhythmChartNote note, int grade, float error)
        {
            float x, y; Target(note, out x, out y);
            RecordComponent(grade, error, x, y);
            if (grade == 0)
            {
                BreakCombo();
                LoseHealth(MissWardDamage, 1, x, y);
                Impact?.Invoke("MISS", 0f, false);
            }
            else
            {
                // Recovery uses the multiplier after RecordComponent has run, so this hit's own
                // combo step and flow update already count.
                RecoverHealth(grade == PerfectScore ? PerfectRecovery : grade == AlrightScore ? AlrightRecovery : 0f);
                Impact?.Invoke(Label(grade), 0f, true);
            }
        }

        /// <summary>
        /// A hit head recovers like any slider part; a missed head breaks the slider and costs
        /// SliderWardDamage.
        /// </summary>
        private void ResolveSliderHead(RhythmChartNote note, SliderState slider, int grade, float error)
        {
            slider.HeadJudged = true;
            slider.HeadHit = grade > 0;
            float x, y; Point(note, 0f, out x, out y);
            RecordComponent(grade, error, x, y);
            if (grade > 0)
            {
                RecoverHealth(SliderPartRecovery);
                SliderCheckpointSucceeded?.Invoke(RhythmSliderCheckpointKind.Head);
            }
            else
                FailSliderPart(slider, SliderWardDamage, x, y);
        }

        /// <summary>
        /// Marks the checkpoint as judged and collected, and records it as 300 or a miss with zero
        /// error. It then either recovers or fails the slider part; a failed tail costs the larger
        /// miss damage.
        /// </summary>
        private void ResolveSliderCheckpoint(RhythmChartNote note, SliderState slider, RhythmSliderCheckpointKind kind, int index, float progress, float timestamp, float previousTime, float now)
        {
            bool hit = Checkpoint(note, slider, progress, timestamp, previousTime, now);
            float x, y; Point(note, progress, out x, out y);
            if (kind == RhythmSliderCheckpointKind.Tick) { slider.TickJudged[index] = true; slider.TickCollected[index] = hit; }
            else if (kind == RhythmSliderCheckpointKind.Repeat) { slider.RepeatJudged[index] = true; slider.RepeatCollected[index] = hit; }
            else slider.TailJudged = true;
            RecordComponent(hit ? PerfectScore : 0, 0f, x, y);
            if (hit)
            {
                RecoverHealth(SliderPartRecovery);
                SliderCheckpointSucceeded?.Invoke(kind);
                if (kind == RhythmSliderCheckpointKind.Tail) slider.TailHit = true;
            }
            else
                FailSliderPart(slider, kind == RhythmSliderCheckpointKind.Tail ? MissWardDamage : SliderWardDamage, x, y);
        }

        /// <summary>
        /// A checkpoint counts only if the pointer was held and inside at both the previous Tick
        /// and now, the interval started no later than the checkpoint, and the interval lasted at
        /// most 0.3 s. The pointer position is interpolated linearly: previous 5.0 s, now 5.1 s and
        /// a checkpoint at 5.075 s give a blend of 0.75.
        /// </summary>
        private bool Checkpoint(RhythmChartNote note, SliderState slider, float progress, float timestamp, float previousTime, float now)
        {
            float sampleWindow = now - previousTime;
            bool trackingSample = sampledHeld && pointerHeld && sampledInside && pointerInside && previousTime <= timestamp + TimingTolerance &&
                sampleWindow > 0f && sampleWindow <= MaximumTrackingStepSeconds + TimingTolerance;
            float blend = sampleWindow > 0f ? Clamp((timestamp - previousTime) / sampleWindow, 0f, 1f) : 1f;
            float x = sampledX + (pointerX - sampledX) * blend, y = sampledY + (pointerY - sampledY) * blend;
            float targetX, targetY; Point(note, progress, out targetX, out targetY);
            // A slider already being tracked gets the wider radius, and the result becomes the new
            // tracking state.
            float followRadius = slider.Tracking ? 240.18932f : 100.07888f;
            bool hit = trackingSample && RhythmPatternMath.Near(x, y, targetX, targetY, followRadius);
            slider.Tracking = hit;
            return hit;
        }

        /// <summary>
        /// Refreshes tracking at the current progress using the same widening radius, without
        /// judging anything.
        /// </summary>
        private void UpdateTracking(RhythmChartNote note, SliderState slider, float progress, float x, float y, bool held)
        {
            float targetX, targetY; Point(note, progress, out targetX, out targetY);
            float keepRadius = slider.Tracking ? 240.18932f : 100.07888f;
            slider.Tracking = held && pointerInside && RhythmPatternMath.Near(x, y, targetX, targetY, keepRadius);
        }

        /// <summary>
        /// sliderBreaks counts every failed part, while slidersBroken counts each slider once.
        /// </summary>
        private void FailSliderPart(SliderState slider, float damage, float x, float y)
        {
            BreakCombo(); sliderBreaks++; if (!slider.Broken) slidersBroken++; slider.Broken = true; LoseHealth(damage, 2, x, y);
            Impact?.Invoke("SLIDER BREAK", 0f, false);
        }

        /// <summary>
        /// Every judgement, slider parts included, adds 300 possible accuracy points and increments
        /// one of the perfect, alright, ew or miss counters. Only positive grades extend the combo,
        /// add score and feed flow; misses leave flow to BreakCombo.
        /// </summary>
        private void RecordComponent(int grade, float error, float x, float y)
        {
            judgementSerial++; lastJudgement = grade; lastHitErrorMilliseconds = error * MillisecondsPerSecond; judgementX = x; judgementY = y;
            accuracyPossible += PerfectScore; accuracyEarned += grade;
            if (grade == PerfectScore) perfectHits++; else if (grade == AlrightScore) alrightHits++; else if (grade == EwScore) ewHits++; else misses++;
            if (grade <= 0) return;
            combo++; bestCombo = Math.Max(bestCombo, combo); score += grade + Math.Min(combo, MaximumComboBonusCombo) * ComboScoreStep;
            RecordQuality(grade / (float)PerfectScore);
        }

        /// <summary>
        /// Remembers the lost combo for display and pulls flow toward 0.
        /// </summary>
        private void BreakCombo() { lastBrokenCombo = combo; comboBreakSerial++; combo = 0; RecordQuality(0f); }
        /// <summary>
        /// lastHealthLoss is the amount actually removed: ward 6 with damage 11 records 6 and ends
        /// the run. kind is 1 for circles and 2 for slider parts.
        /// </summary>
        private void LoseHealth(float amount, int kind, float x, float y) { float previousWard = ward; ward = Math.Max(0f, ward - amount); lastHealthLossKind = kind; healthLossX = Clamp(x, 0f, 1f); healthLossY = Clamp(y, 0f, 1f); lastHealthLoss = previousWard - ward; healthLossSerial++; if (ward <= 0f) Finish(false, FailureReason); }

        /// <summary>
        /// Drains only up to the current song time and only for time beyond drainCursor. The
        /// drained span is limited to [drainStart, drainEnd] and counts only non-rest section time.
        /// </summary>
        private void DrainTo(float timestamp)
        {
            float target = Math.Min(songTime, timestamp);
            if (target <= drainCursor) return;
            float start = Math.Max(drainCursor, drainStart), end = Math.Min(target, drainEnd);
            float activeSeconds = ActiveSeconds(start, end);
            ward = Math.Max(0f, ward - activeSeconds * healthDrainPerSecond);
            // The cursor advances even when no ward was drained, so time before the first note is
            // never charged later.
            drainCursor = target;
            if (ward <= 0f) Finish(false, FailureReason);
        }

        /// <summary>
        /// Sums the overlap of [start, end] with each non-rest section; an empty or reversed range
        /// gives 0.
        /// </summary>
        private float ActiveSeconds(float start, float end)
        {
            float seconds = 0f;
            RhythmChartSection[] sections = chart.sections;
            for (int index = 0; index < sections.Length; index++)
            {
                RhythmChartSection section = sections[index];
                if (!section.rest)
                    seconds += Math.Max(0f, Math.Min(end, section.end) - Math.Max(start, section.start));
            }
            return seconds;
        }

        /// <summary>
        /// Capped at MaximumWard; a perfect circle at multiplier 1.125 gives 5.625.
        /// </summary>
        private void RecoverHealth(float amount)
        {
            ward = Math.Min(MaximumWard, ward + amount * HealthRecoveryMultiplier);
        }

        /// <summary>
        /// Exponential smoothing: from 0.5, a perfect moves flow to 0.5625 and a break moves it to
        /// 0.4375.
        /// </summary>
        private void RecordQuality(float quality)
        {
            flow = Clamp(flow + FlowResponse * (quality - flow), 0f, 1f);
        }

        private float HealthRecoveryMultiplier
        {
            get
            {
                return MinimumHealthRecoveryMultiplier +
                    FlowRecoveryBonus * flow +
                    SustainedComboRecoveryBonus * Clamp(combo / (float)RecoveryComboThreshold, 0f, 1f);
            }
        }

        /// <summary>
        /// At chart end, every pending circle becomes a miss, and every unjudged head, tick, repeat
        /// and tail of the remaining sliders fails. It stops as soon as the ward empties. Ticks are
        /// settled before repeats here, not in progress order.
        /// </summary>
        private void ResolveUnfinishedChartObjects()
        {
            while (!IsFinished && noteIndex < chart.notes.Length)
            {
                RhythmChartNote note = chart.notes[noteIndex];
                if (note.kind != RhythmNoteKind.Slider)
                {
                    noteIndex++;
                    ResolveCircle(note, 0, JudgedTime - note.time);
                    continue;
                }
                SliderState state = sliders[noteIndex];
                if (!state.HeadJudged) ResolveSliderHead(note, state, 0, JudgedTime - note.time);
                if (IsFinished) return;
                for (int index = 0; index < state.TickJudged.Length; index++)
                    if (!state.TickJudged[index]) { state.TickJudged[index] = true; float x, y; Point(note, state.TickProgress[index], out x, out y); RecordComponent(0, 0f, x, y); FailSliderPart(state, SliderWardDamage, x, y); if (IsFinished) return; }
                for (int index = 0; index < state.RepeatJudged.Length; index++)
                    if (!state.RepeatJudged[index]) { state.RepeatJudged[index] = true; float x, y; Point(note, state.RepeatProgress[index], out x, out y); RecordComponent(0, 0f, x, y); FailSliderPart(state, SliderWardDamage, x, y); if (IsFinished) return; }
                if (!state.TailJudged) { state.TailJudged = true; float x, y; Point(note, 1f, out x, out y); RecordComponent(0, 0f, x, y); FailSliderPart(state, MissWardDamage, x, y); if (IsFinished) return; }
                noteIndex++;
            }
        }

        /// <summary>
        /// Only the first call takes effect, freezing the counters and the reason into Result.
        /// </summary>
        private void Finish(bool won, string reason)
        {
            if (IsFinished) return;
            IsFinished = true;
            Result = new RhythmRunResult
            {
                Won = won,
                Score = score,
                Kills = 0,
                PerfectHits = perfectHits,
                AlrightHits = alrightHits,
                EwHits = ewHits,
                Misses = misses,
                BestCombo = bestCombo,
                SlidersCompleted = slidersCompleted,
                SlidersBroken = slidersBroken,
                SliderBreaks = sliderBreaks,
                Accuracy = Accuracy,
                Reason = reason
            };
        }

        /// <summary>
        /// Places ticks every 60 / bpm / tickRate seconds along the slider, skipping any that land
        /// on a span boundary where a repeat checkpoint sits, and puts a repeat checkpoint at each
        /// inner span end. At 120 bpm with tick rate 2, a 1 s slider with one repeat gets ticks at
        /// progress 0.25 and 0.75; the 0.5 tick is dropped for the repeat at 0.5.
        /// </summary>
        private SliderState CreateSliderState(RhythmChartNote note)
        {
            float interval = SecondsPerMinute / chart.bpm / chart.sliderTickRate;
            // Upper bound on ticks, capped at MaximumSliderTicks; the array is trimmed to the used
            // count below.
            int count = Math.Min(MaximumSliderTicks, Math.Max(0, (int)Math.Ceiling(note.duration / interval)));
            float[] ticks = new float[count]; int usable = 0; int spans = note.repeats + 1;
            // A tick within TimingTolerance of the end is left to the tail.
            for (float timestamp = interval; timestamp < note.duration - TimingTolerance && usable < count; timestamp += interval)
            {
                float span = timestamp / (note.duration / spans);
                float nearestSpan = (float)Math.Round(span);
                if (!(nearestSpan > 0f && nearestSpan < spans && Math.Abs(span - nearestSpan) < 0.0001f))
                    ticks[usable++] = timestamp / note.duration;
            }
            Array.Resize(ref ticks, usable);
            float[] repeats = new float[note.repeats];
            for (int index = 0; index < repeats.Length; index++) repeats[index] = (index + 1f) / spans;
            return new SliderState { TickProgress = ticks, TickCollected = new bool[usable], TickJudged = new bool[usable], RepeatProgress = repeats, RepeatCollected = new bool[repeats.Length], RepeatJudged = new bool[repeats.Length] };
        }

        /// <summary>
        /// A slider's target is its path start; a circle's target is its own position.
        /// </summary>
        private static void Target(RhythmChartNote note, out float x, out float y) { if (note.kind == RhythmNoteKind.Slider) Point(note, 0f, out x, out y); else { x = note.x; y = note.y; } }
        /// <summary>
        /// Maps overall progress to a position. With a path, it defers to
        /// RhythmPatternMath.SliderPoint; otherwise it folds progress into spans, runs odd spans
        /// backwards, and evaluates the start–control–end curve. With one repeat, progress 0.6 is
        /// span 1 at local 0.2, reversed to 0.8, and progress 1 ends back at the start.
        /// </summary>
        private static void Point(RhythmChartNote note, float progress, out float x, out float y)
        {
            if (note.path != null && note.path.Length >= 2)
            {
                RhythmPatternMath.SliderPoint(note.path, progress, note.repeats, out x, out y);
                return;
            }
            int spans = note.repeats + 1; float raw = Clamp(progress, 0f, 1f);
            int span = raw >= 1f ? spans - 1 : (int)Math.Floor(raw * spans);
            float local = raw >= 1f ? 1f : raw * spans - span; if ((span & 1) != 0) local = 1f - local;
            RhythmPatternMath.Point(note.x, note.y, note.controlX, note.controlY, note.endX, note.endY, local, out x, out y);
        }
        /// <summary>
        /// Progress through the slider, clamped to [0, 1], at the given time.
        /// </summary>
        private static float Progress(RhythmChartNote note, float time) { return Clamp((time - note.time) / note.duration, 0f, 1f); }
        /// <summary>
        /// Uses the same span folding as Point: returns the position along the current pass,
        /// reversed on odd passes.
        /// </summary>
        private static float LocalProgress(float progress, int repeats)
        {
            int spans = Math.Max(1, repeats + 1);
            if (progress >= 1f) return 1f;
            float scaled = Clamp(progress, 0f, 1f) * spans;
            int span = (int)Math.Floor(scaled);
            float local = scaled - span;
            return (span & 1) == 0 ? local : 1f - local;
        }
        /// <summary>
        /// An error beyond the widest window grades 0.
        /// </summary>
        private static int Grade(float error) { return Math.Abs(error) <= PerfectWindowSeconds + TimingTolerance ? PerfectScore : Math.Abs(error) <= AlrightWindowSeconds + TimingTolerance ? AlrightScore : Math.Abs(error) <= EwWindowSeconds + TimingTolerance ? EwScore : 0; }
        private static string Label(int grade) { return grade == PerfectScore ? "PERFECT" : grade == AlrightScore ? "ALRIGHT" : grade == EwScore ? "EW" : "MISS"; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static float Clamp(float value, float minimum, float maximum) { return Math.Max(minimum, Math.Min(maximum, value)); }

        private sealed class SliderState { public bool HeadJudged, HeadHit, TailJudged, TailHit, Tracking, Broken; public float[] TickProgress, RepeatProgress; public bool[] TickCollected, TickJudged, RepeatCollected, RepeatJudged; }
    }
}
