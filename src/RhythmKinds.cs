/// <summary>Note kinds stored in RhythmChartNote.kind, as plain ints.</summary>
public static class RhythmNoteKind
{
    public const int Legacy = 0;
    public const int HitCircle = 1;
    public const int Slider = 2;
}

public enum RhythmSliderCheckpointKind
{
    Head,
    Tick,
    Repeat,
    Tail
}

public enum RhythmUIAudioAction
{
    None,
    Hover,
    Click,
    Back,
    SongSelect,
    Pause,
    Resume
}
