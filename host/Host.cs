// Does Unity's part: boots the scenes and turns each command line into input and frames.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>Registers both scenes, runs the load-time methods and loads "MainMenu".</summary>
    public static void Boot(bool legacy)
    {
        // Scenes.Build reads Legacy on each scene build, so it is set before any scene is
        // registered or loaded.
        Scenes.Legacy = legacy;
        // Both scenes come from one builder; the flag only chooses the battle variant.
        Engine.RegisterScene("MainMenu", () => Scenes.Build(false));
        Engine.RegisterScene("SampleScene", () => Scenes.Build(true));
        // The mouse starts released, so the first "press" command is a change of state.
        Input.SetMouseButton(false);
        Engine.Boot("MainMenu", typeof(RhythmMagePrototype).Assembly);
        Engine.Frame();
    }

    /// <summary>Runs one command; returns what it prints.</summary>
    public static string Execute(string line)
    {
        // Repeated spaces give no empty words; a blank line returns at once and runs no frame.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return string.Empty;
        switch (words[0])
        {
            case "wait":
                // "wait 0.5" with FrameSeconds of 1/60 runs 30 frames; zero or negative seconds
                // run none.
                for (int frames = Mathf.RoundToInt(Number(words, 1) / Engine.FrameSeconds); frames > 0; frames--) Engine.Frame();
                break;
            case "move":
                // "move" changes only the pointer; the button keeps whatever state the last press
                // or release set.
                Input.SetMousePosition(Number(words, 1), Number(words, 2));
                Engine.Frame();
                break;
            case "press":
            case "release":
                Input.SetMouseButton(words[0] == "press");
                Engine.Frame();
                break;
            case "click":
                Input.SetMousePosition(Number(words, 1), Number(words, 2));
                Input.SetMouseButton(true);
                Engine.Frame();
                Input.SetMouseButton(false);
                Engine.Frame();
                break;
            case "key":
                // An unknown key name makes Enum.Parse throw, and a missing word throws
                // IndexOutOfRangeException, as Number does for a missing coordinate.
                Input.PressKey(Enum.Parse<KeyCode>(words[1]));
                Engine.Frame();
                break;
            case "focus":
                // Any word other than "on" turns focus off.
                Engine.SetFocus(words[1] == "on");
                Engine.Frame();
                break;
            case "show":
                return Show();
            default:
                // An unknown command prints this message and runs no frame.
                return "unknown command: " + words[0] + "\n";
        }
        return string.Empty;
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same on every system locale.
    /// </summary>
    private static float Number(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);

    /// <summary>The active scene, texts, controls, playing audio and graphics.</summary>
    public static string Show()
    {
        var output = new StringBuilder("scene " + Engine.ActiveScene + "\n");
        // Starting from root objects and taking their children reaches every component once;
        // output goes texts, then controls, then audio, then graphics.
        Component[] all = Engine.Objects.Where(o => o.transform.parent == null)
            .SelectMany(o => o.GetComponentsInChildren<Component>()).ToArray();
        foreach (TMP_Text text in all.OfType<TMP_Text>())
            if (text.isActiveAndEnabled && text.text.Length > 0)
                output.Append("text ").Append(Path(text.transform)).Append(" \"").Append(text.text.Replace("\n", "\\n")).Append("\"\n");
        foreach (Selectable control in all.OfType<Selectable>())
            if (control.isActiveAndEnabled && (control is Button || control is Slider))
                output.Append(control is Button ? "button " : "slider ").Append(Path(control.transform)).Append(' ')
                    .Append(Point(control.transform.TransformPoint(((RectTransform)control.transform).rect.center)))
                    .Append(control is Slider slider ? " value " + Format(slider.value) : string.Empty)
                    .Append(control.IsInteractable() ? " interactable\n" : " not interactable\n");
        foreach (AudioSource source in all.OfType<AudioSource>())
            if (source.isActiveAndEnabled && source.isPlaying)
            {
                output.Append("audio ").Append(source.clip.name).Append(" volume ").Append(Format(source.volume));
                // The pattern match requires the filter to exist and be enabled before its cutoff
                // is printed.
                if (source.GetComponent<AudioLowPassFilter>() is AudioLowPassFilter lowPass && lowPass.enabled)
                    output.Append(" low-pass ").Append(Format(Mathf.Round(lowPass.cutoffFrequency))).Append(" Hz");
                if (source.GetComponent<AudioDistortionFilter>() is AudioDistortionFilter distortion && distortion.enabled)
                    output.Append(" distortion ").Append(Format(distortion.distortionLevel));
                output.Append('\n');
            }
        foreach (Graphic graphic in all.OfType<Graphic>())
            if (graphic.isActiveAndEnabled)
                output.Append("graphic ").Append(Path(graphic.transform)).Append(' ').Append(Point(Engine.MeshCentre(graphic)))
                    .Append(" vertices ").Append(Engine.VertexCount(graphic)).Append('\n');
        return output.ToString();
    }

    /// <summary>
    /// The path is built up from the root, e.g. "EchoesUI/1920 x 1080 - fitted artboard/ECHOES -
    /// main menu/Begin the ritual".
    /// </summary>
    private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    /// <summary>
    /// At most three decimals and no trailing zeros: 0.75 prints "0.75", 1 prints "1", 0.33333
    /// prints "0.333".
    /// </summary>
    private static string Format(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Point(Vector3 p) => "(" + Format(Mathf.Round(p.x)) + ", " + Format(Mathf.Round(p.y)) + ")";
}
