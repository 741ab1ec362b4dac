// Example: does the host's part for the components that no scene of the game holds (DropdownSample,
// the TMP digit and phone validators, ToggleSetAnimatorBoolean, ArcaneSpriteAnimator and the older
// cookie clicker with Rotation and CircleAnimation). It builds one small scene on the stand-in for
// Unity, drives each component as its user would and prints what results.
using System;
using System.Reflection;
using HeathenEngineering.UX.Samples;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Static fields hold the scene's components once Build has run, so the driving methods below can
/// reach them; they stay null until Load.
/// </summary>
public static class Example
{
    public static TMP_Dropdown Plain, WithPlaceholder;
    public static TextMeshProUGUI Text;
    public static Button Button;
    public static Toggle Toggle;
    public static Animator Animator;
    public static ArcaneSpriteAnimator Sprites;
    public static RectTransform Cookie, Spinner, Orbit;

    /// <summary>Registers and loads the scene, then runs one frame so every Start has run.</summary>
    public static void Load()
    {
        // Build is handed to the engine rather than called here, so the fields are filled only
        // when the engine builds the "Example" scene.
        Engine.RegisterScene("Example", Build);
        Engine.LoadScene("Example");
        Engine.Frame();
    }

    private static void Build()
    {
        new GameObject("EventSystem", typeof(EventSystem));
        // GameLogic and Var carry the static gameState and score that Run and ClickCookie write
        // and read.
        new GameObject("GameLogic", typeof(GameLogic), typeof(Var));
        var canvas = (RectTransform)new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        canvas.pivot = Vector2.zero;
        canvas.sizeDelta = new Vector2(1920f, 1080f);

        // Node sets each world position directly, so these x and y values are also the points that
        // Click later sends the mouse to.
        Plain = Node(canvas, "Dropdown", 200f, 1000f).gameObject.AddComponent<TMP_Dropdown>();
        WithPlaceholder = Node(canvas, "Dropdown with placeholder", 400f, 1000f).gameObject.AddComponent<TMP_Dropdown>();
        Text = Node(canvas, "Text", 300f, 800f).gameObject.AddComponent<TextMeshProUGUI>();
        Button = Node(canvas, "Button", 300f, 650f, typeof(Image)).gameObject.AddComponent<Button>();
        var sample = Button.gameObject.AddComponent<DropdownSample>();
        // OnButtonClick is reached only through this listener; ClickButton reads its result back
        // from Text after the click.
        Button.onClick.AddListener(sample.OnButtonClick);
        // Private [SerializeField] fields, set as Unity's scene loading sets them.
        Set(sample, "text", Text);
        Set(sample, "dropdownWithoutPlaceholder", Plain);
        Set(sample, "dropdownWithPlaceholder", WithPlaceholder);

        Animator = new GameObject("Character", typeof(Animator)).GetComponent<Animator>();
        Toggle = Node(canvas, "Toggle", 700f, 650f, typeof(Image)).gameObject.AddComponent<Toggle>();
        var setter = Toggle.gameObject.AddComponent<ToggleSetAnimatorBoolean>();
        setter.animator = Animator;
        setter.booleanName = "Open";
        // A click flips the toggle's isOn, and onValueChanged hands the new bool to SetBoolean,
        // which writes it under "Open" for ClickToggle to read.
        Toggle.onValueChanged.AddListener(setter.SetBoolean);

        Sprites = Node(canvas, "Mage", 1100f, 650f).gameObject.AddComponent<ArcaneSpriteAnimator>();
        // Frames are named by index, so Present can tell from the sprite's name which frame is
        // showing.
        Sprites.IdleFrames = Frames("idle", 3);
        Sprites.ActionFrames = Frames("cast", 4);

        Cookie = Node(canvas, "Cookie", 960f, 300f, typeof(Image), typeof(Cookie));
        Spinner = Node(canvas, "Rays", 1500f, 300f, typeof(Rotation));
        Orbit = Node(canvas, "Orbit", 1700f, 300f);
        // CircleAnimation sits on its own node with Orbit as its only target, so Run measures
        // Orbit's rotation, not that of the node carrying the script.
        Node(canvas, "Orbit spinner", 1700f, 100f, typeof(CircleAnimation)).GetComponent<CircleAnimation>().animObjects = new[] { Orbit.gameObject };
    }

    /// <summary>
    /// The world position is set after SetParent(parent, false), so x and y do not depend on the
    /// parent's placement; components are added in the order given.
    /// </summary>
    private static RectTransform Node(Transform parent, string name, float x, float y, params Type[] components)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.position = new Vector3(x, y, 0f);
        foreach (Type type in components) rect.gameObject.AddComponent(type);
        return rect;
    }

    /// <summary>
    /// Only instance non-public fields are searched, so a public or misspelled field name returns
    /// null and SetValue then throws NullReferenceException.
    /// </summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    private static Sprite[] Frames(string name, int count)
    {
        var frames = new Sprite[count];
        // Each sprite is named name plus its index: Frames("cast", 4) gives cast0, cast1, cast2
        // and cast3.
        for (int i = 0; i < count; i++) frames[i] = new Sprite { name = name + i };
        return frames;
    }

    /// <summary>Moves the mouse over the rect's centre, presses for one frame and releases on the next.</summary>
    public static void Click(RectTransform target)
    {
        Input.SetMousePosition(target.position.x, target.position.y);
        Input.SetMouseButton(true);
        // The press and the release each get their own frame, so the button is down for exactly
        // one frame.
        Engine.Frame();
        Input.SetMouseButton(false);
        Engine.Frame();
    }

    public static string ClickButton(int plain, int withPlaceholder)
    {
        // Both values are set before the click; Main passes -1 for the "none" case its label
        // prints.
        Plain.value = plain;
        WithPlaceholder.value = withPlaceholder;
        Click((RectTransform)Button.transform);
        return Text.text;
    }

    /// <summary>As a TMP input field does: one Validate call per typed character, on its text and caret.</summary>
    public static (string text, int caret) Type(TMP_InputValidator validator, string keys)
    {
        // Each call starts from empty text and caret 0, and the refs carry each key's result into
        // the next Validate call.
        string text = string.Empty;
        int caret = 0;
        foreach (char key in keys) validator.Validate(ref text, ref caret, key);
        return (text, caret);
    }

    public static bool ClickToggle()
    {
        Click((RectTransform)Toggle.transform);
        // Main calls this twice, so the first read follows the toggle turning on and the second
        // follows it turning off.
        return Animator.GetBool("Open");
    }

    public static string Present(float phase, float actionProgress)
    {
        // The third argument is always 0 here; Main's idle lines pass -1 as actionProgress and its
        // action lines pass 0 to 1.
        Sprites.Present(phase, actionProgress, 0f);
        return Sprites.GetComponent<Image>().sprite.name;
    }

    public static int ClickCookie(int times)
    {
        // Each click runs two frames, so three clicks run six; the result is the running
        // Var.score, not a count for this call alone.
        for (int i = 0; i < times; i++) Click(Cookie);
        return Var.score;
    }

    /// <summary>Runs the frames in the given game state; returns the spinner's and the orbit's z rotation.</summary>
    public static (float rotation, float circle) Run(GameState state, float seconds)
    {
        GameLogic.gameState = state;
        // The bound is round(seconds / FrameSeconds): 0 s runs no frames and only reads the
        // current angles; if FrameSeconds were 1/60, 1 s would run 60 frames.
        for (int i = 0; i < Mathf.RoundToInt(seconds / Engine.FrameSeconds); i++) Engine.Frame();
        return (Spinner.eulerAngles.z, Orbit.eulerAngles.z);
    }

    public static void Main()
    {
        Load();
        Console.WriteLine("1. Dropdowns 2 and none: " + ClickButton(2, -1));
        Console.WriteLine("   Dropdowns 2 and 1:    " + ClickButton(2, 1).Replace("\n", " "));
        var digits = Type(new TMP_DigitValidator(), "4a2-7");
        var phone = Type(new TMP_PhoneNumberValidator(), "123x456y7890");
        Console.WriteLine($"2. Digit validator, typed \"4a2-7\": \"{digits.text}\" caret {digits.caret}");
        Console.WriteLine($"   Phone validator, typed \"123x456y7890\": \"{phone.text}\" caret {phone.caret}");
        Console.WriteLine($"3. Toggle on: Animator bool Open = {ClickToggle()}; toggle off: {ClickToggle()}");
        Console.WriteLine($"4. Idle at 0, 0.5, 1, 1.5 s: {Present(0f, -1f)} {Present(0.5f, -1f)} {Present(1f, -1f)} {Present(1.5f, -1f)}");
        Console.WriteLine($"   Action at 0, 0.3, 0.6, 1: {Present(0f, 0f)} {Present(0f, 0.3f)} {Present(0f, 0.6f)} {Present(0f, 1f)}");
        Console.WriteLine($"5. Var.score after 3 cookie clicks: {ClickCookie(3)}");
        // The tuple's parts run left to right, so this is 0 s, then 1 s of GamePlay, then 1 s
        // Paused, each starting from the previous angles.
        var (start, play, paused) = (Run(GameState.GamePlay, 0f), Run(GameState.GamePlay, 1f), Run(GameState.Paused, 1f));
        // gameState is static and Run left it Paused, so it is put back to GamePlay.
        GameLogic.gameState = GameState.GamePlay;
        Console.WriteLine($"   Rotation z: {start.rotation:F1} -> {play.rotation:F1} after 1 s of GamePlay -> {paused.rotation:F1} after 1 s Paused");
        Console.WriteLine($"   CircleAnimation z: {start.circle:F1} -> {play.circle:F1} -> {paused.circle:F1}");
    }
}
