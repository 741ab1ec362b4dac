// The two scenes, built in code as their authored scenes hold them (engine scenes are not written):
// an object with GameUI and RhythmMagePrototype, the "EchoesUI" canvas with the fitted artboard and
// every node that GameUI binds, a scene transition vignette and an event system. Art and audio are
// blank placeholders. Positions are artboard pixels from the top-left.
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>Older authored scenes: no concert graphic in either scene.</summary>
    public static bool Legacy;

    /// <summary>
    /// Both scenes get the same tree; battle only picks which GameUI field takes the concert
    /// graphic and whether a cookie node is added.
    /// </summary>
    public static void Build(bool battle)
    {
        var game = new GameObject("Game");
        GameUI ui = game.AddComponent<GameUI>();
        RhythmMagePrototype prototype = game.AddComponent<RhythmMagePrototype>();
        // The clips are silent and last 132 s and 144 s at 44100 Hz.
        prototype.musicTrack = Clip("Break The Line", 132f);
        prototype.alternativeTrack = Clip("Scorcher", 144f);

        var canvasObject = new GameObject("EchoesUI", typeof(RectTransform));
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var canvasRect = (RectTransform)canvasObject.transform;
        canvasRect.sizeDelta = new Vector2(1920f, 1080f);
        // With a 1920 x 1080 size, an anchored position of (960, 540) centres the canvas on that
        // point.
        canvasRect.anchoredPosition = new Vector2(960f, 540f);
        ui.authoredCanvas = canvas;

        // The stage fills the canvas, and every section below is its child, so Node's artboard
        // coordinates hold throughout.
        Transform stage = Fill(canvasRect, "1920 x 1080 - fitted artboard").transform;
        // Legacy scenes get no concert graphic, so neither GameUI concert field is set.
        if (!Legacy)
        {
            var concert = Fill(stage, "Resonance concert", typeof(ResonanceConcertGraphic)).GetComponent<ResonanceConcertGraphic>();
            concert.concertShader = new Shader { name = "Resonance concert (placeholder)" };
            if (battle) ui.concertGraphic = concert; else ui.menuConcertGraphic = concert;
        }
        ui.gameplayDimmingOverlay = Fill(stage, "Gameplay dimming", typeof(Image)).GetComponent<Image>();
        // An alpha of 0 starts the dimming overlay fully transparent.
        ui.gameplayDimmingOverlay.color = new Color(0f, 0f, 0f, 0f);

        // The battle section is built in the menu scene too; only the cookie depends on battle.
        BuildBattle(Fill(stage, "Cathedral - battle").transform, battle);
        // Creation order is sibling order, and Unity UI draws later siblings over earlier ones, so
        // menu, pause and results draw over the battle art.
        Transform menu = Fill(stage, "ECHOES - main menu").transform, pause = Fill(stage, "Pause - timing calibration").transform,
            results = Fill(stage, "Run complete").transform;
        BuildMenu(menu);
        BuildPause(pause);
        BuildResults(results);
        // Inactive buttons are included by the true argument; the battle HUD's Pause button is not
        // under these roots and gets no feedback component.
        foreach (Transform root in new[] { menu, pause, results })
            foreach (Button button in root.GetComponentsInChildren<Button>(true)) button.gameObject.AddComponent<ArcaneHUDControlFeedback>();
        ui.concertCaption = Text(stage, "Concert caption", 960f, 540f, 1200f, 120f);
        Fill(stage, "Scene transition vignette", typeof(SceneTransitionVignette));
        // BuildAudio finds buttons by path, so it must run after the menu, pause and results nodes
        // exist.
        BuildAudio(canvasRect, menu, pause, results);

        new GameObject("EventSystem", typeof(EventSystem));
    }

    private static void BuildBattle(Transform root, bool battle)
    {
        // One arena graphic per art layer, stacked in this order from the nave up to the hands.
        Art(root, "01 - The ruined nave", ArcaneArenaGraphic.ArtLayer.Cathedral);
        Art(root, "02 - Armored fallen mage", ArcaneArenaGraphic.ArtLayer.Enemy);
        Art(root, "03 - Suspended embers", ArcaneArenaGraphic.ArtLayer.Atmosphere);
        Art(root, "04 - One chest approach circle", ArcaneArenaGraphic.ArtLayer.Timing);
        Art(root, "05 - Spell impact", ArcaneArenaGraphic.ArtLayer.Impact);
        Art(root, "06 - First person gauntlets", ArcaneArenaGraphic.ArtLayer.Hands);
        GameObject rhythm = Fill(root, "07 - Spatial runes and spell trajectories", typeof(ArcaneRhythmGraphic));
        // One note view per visible cue slot, RhythmPatternMath.MaximumVisibleCues in all, named
        // "Note 0" upward.
        var views = new RhythmNoteView[RhythmPatternMath.MaximumVisibleCues];
        for (int i = 0; i < views.Length; i++) views[i] = NoteView(rhythm.transform, "Note " + i);
        rhythm.GetComponent<ArcaneRhythmGraphic>().noteViews = views;

        Text(root, "Track - section", 960f, 140f, 600f, 40f);
        Text(root, "Track clock", 960f, 40f, 400f, 40f);
        Text(root, "Pattern - phrase", 960f, 180f, 600f, 40f);
        Text(root, "Enemy name", 960f, 100f, 600f, 40f);
        Text(root, "Enemy state", 960f, 220f, 600f, 40f);
        Text(root, "Score", 1700f, 60f, 400f, 50f);
        Text(root, "Combo - accuracy", 1700f, 110f, 400f, 40f);
        Text(root, "Ward", 220f, 60f, 360f, 40f);
        Text(root, "Section - casting", 960f, 980f, 600f, 40f);
        Text(root, "Rune guidance", 960f, 1020f, 600f, 40f);
        // The badge reads this text node as its source and draws its plate and frame from the two
        // children added under it.
        TMP_Text objectJudgement = Text(root, "Object judgement - authoritative", 960f, 300f, 500f, 60f);
        ArcaneHUDJudgementBadge badge = objectJudgement.gameObject.AddComponent<ArcaneHUDJudgementBadge>();
        Serialize(badge, "source", objectJudgement);
        Serialize(badge, "plate", Fill(objectJudgement.transform, "Plate", typeof(Image)).GetComponent<Image>());
        Serialize(badge, "frame", Fill(objectJudgement.transform, "Frame", typeof(Image)).GetComponent<Image>());
        Text(root, "Judgement", 960f, 360f, 500f, 50f);
        Text(root, "Ward damage - capped feedback", 220f, 140f, 300f, 40f);
        Text(root, "Track remaining", 1700f, 1040f, 300f, 40f);
        Bar(root, "Enemy vitality", 960f, 80f, 600f, 12f);
        Bar(root, "Ward vitality", 220f, 100f, 360f, 14f);
        Bar(root, "Song progress", 960f, 66f, 400f, 6f);
        Control(root, "Pause", 1840f, 980f, 96f, 96f);
        Transform pool = Fill(root, "Damage feedback pool").transform;
        // The three damage texts share one point and size.
        for (int i = 0; i < 3; i++) Text(pool, "Damage " + i, 960f, 420f, 300f, 50f);
        // The cookie takes the pointer over the void at (0.5, 0.47); in the older scenes, over the whole arena,
        // where ContainsEnemy tells the enemy's silhouette.
        if (battle && Legacy) Fill(root, "Cookie", typeof(Cookie));
        else if (battle) Node(root, "Cookie", 960f, 0.47f * 1080f, 154f, 154f, typeof(Cookie));
    }

    private static void BuildMenu(Transform root)
    {
        Art(root, "Dust in the nave", ArcaneArenaGraphic.ArtLayer.Atmosphere);
        // Label puts the caption on a stretched child named "Label", so the button's own path
        // keeps its name.
        Label(Control(root, "Track - Break the line", 720f, 820f, 360f, 90f), "BREAK THE LINE");
        Label(Control(root, "Track - Scorcher", 1200f, 820f, 360f, 90f), "SCORCHER");
        Text(root, "Selected track summary", 960f, 920f, 600f, 40f);
        Label(Control(root, "Begin the ritual", 960f, 470f, 280f, 280f), "NØM");
        Transform volume = Fill(root, "Audio volume control").transform;
        Control(volume, "Volume toggle", 1840f, 80f, 80f, 80f);
        // The popout carries a CanvasGroup and holds the master volume slider and its value text.
        GameObject popout = Node(volume, "Volume popout", 1680f, 190f, 400f, 120f, typeof(CanvasGroup), typeof(Image));
        Slider(popout.transform, "Master volume slider", 1660f, 200f, 300f, 30f);
        Text(popout.transform, "Audio volume value", 1850f, 200f, 80f, 40f);
        Text(root, "Mechanics", 960f, 1000f, 900f, 40f);
        Text(root, "Controls", 960f, 1040f, 900f, 40f);
    }

    private static void BuildPause(Transform root)
    {
        // The pause circle is drawn with the Ring fallback shape.
        Node(root, "Pause circle", 960f, 500f, 420f, 420f, typeof(RhythmSpriteImage)).GetComponent<RhythmSpriteImage>().fallbackShape = RhythmSpriteImage.FallbackShape.Ring;
        Text(root, "Pause title", 960f, 360f, 400f, 60f);
        Label(Control(root, "Resume", 960f, 500f, 260f, 70f), "RESUME");
        Label(Control(root, "Return to menu", 960f, 600f, 260f, 70f), "RETURN TO MENU");
        Text(root, "Resume countdown", 960f, 500f, 200f, 160f);
    }

    private static void BuildResults(Transform root)
    {
        // The statistics well is drawn with the BorderedDisc fallback shape.
        Node(root, "Heat - statistics well", 960f, 480f, 560f, 560f, typeof(RhythmSpriteImage)).GetComponent<RhythmSpriteImage>().fallbackShape = RhythmSpriteImage.FallbackShape.BorderedDisc;
        Text(root, "Results title", 960f, 280f, 600f, 60f);
        Text(root, "Results reason", 960f, 360f, 900f, 60f);
        Text(root, "Run statistics", 960f, 520f, 520f, 240f);
        Label(Control(root, "Play again", 780f, 880f, 300f, 80f), "PLAY AGAIN");
        Label(Control(root, "Return to menu", 1140f, 880f, 300f, 80f), "RETURN TO MENU");
    }

    /// <summary>The audio manager under the canvas, its voices and a silent clip named after each clip field.</summary>
    private static void BuildAudio(Transform canvas, Transform menu, Transform pause, Transform results)
    {
        var audio = new GameObject("Audio", typeof(RhythmAudioManager), typeof(RhythmUIAudioBindings));
        audio.transform.SetParent(canvas, false);
        RhythmAudioManager manager = audio.GetComponent<RhythmAudioManager>();
        // Every public AudioClip field gets a silent clip named after the field; menuLoop lasts 60
        // s and the others 1 s.
        foreach (FieldInfo field in typeof(RhythmAudioManager).GetFields())
            if (field.FieldType == typeof(AudioClip))
                field.SetValue(manager, Clip(field.Name, field.Name == "menuLoop" ? 60f : 1f));
        // Eight effects voices and four UI voices, set on the manager's non-public fields.
        Serialize(manager, "effectsVoices", Voices(audio.transform, "Effects voice", 8));
        Serialize(manager, "uiVoices", Voices(audio.transform, "UI voice", 4));
        // A count of 1 gives one unnumbered source, taken as element 0.
        Serialize(manager, "menuMusicSource", Voices(audio.transform, "Menu music", 1)[0]);
        Serialize(manager, "sliderTrackingSource", Voices(audio.transform, "Slider tracking", 1)[0]);

        // Each path must match a node built above; a wrong path makes Find return null and
        // GetComponent throw.
        Serialize(audio.GetComponent<RhythmUIAudioBindings>(), "buttons", new[]
        {
            Binding(menu, "Track - Break the line", RhythmUIAudioAction.SongSelect),
            Binding(menu, "Track - Scorcher", RhythmUIAudioAction.SongSelect),
            Binding(menu, "Begin the ritual", RhythmUIAudioAction.Click),
            Binding(menu, "Audio volume control/Volume toggle", RhythmUIAudioAction.Click),
            Binding(pause, "Resume", RhythmUIAudioAction.Click),
            Binding(pause, "Return to menu", RhythmUIAudioAction.Back),
            Binding(results, "Play again", RhythmUIAudioAction.Click),
            Binding(results, "Return to menu", RhythmUIAudioAction.Back),
        });
        GameObject slider = menu.Find("Audio volume control/Volume popout/Master volume slider").gameObject;
        Serialize(slider.AddComponent<RhythmUISliderAudio>(), "audioManager", manager);
        Transform play = menu.Find("Begin the ritual");
        // The spectrum is a child of the play button, centred on the same point at 420 x 420.
        Serialize(Node(play, "Spectrum", 960f, 470f, 420f, 420f, typeof(MenuSpectrumGraphic)).GetComponent<MenuSpectrumGraphic>(), "audioManager", manager);
    }

    private static AudioSource[] Voices(Transform parent, string name, int count)
    {
        var voices = new AudioSource[count];
        for (int i = 0; i < count; i++)
        {
            // Numbering only when there is more than one: eight voices give "Effects voice 0" to
            // "Effects voice 7", one gives "Menu music".
            var voice = new GameObject(count > 1 ? name + " " + i : name, typeof(AudioSource));
            voice.transform.SetParent(parent, false);
            voices[i] = voice.GetComponent<AudioSource>();
        }
        return voices;
    }

    private static RhythmUIAudioBindings.Binding Binding(Transform root, string path, RhythmUIAudioAction action)
        => new RhythmUIAudioBindings.Binding { button = root.Find(path).GetComponent<Button>(), activation = action };

    private static RhythmNoteView NoteView(Transform parent, string name)
    {
        // The view fills its parent, and every part of it is a child of the view.
        var view = Fill(parent, name, typeof(RhythmNoteView)).GetComponent<RhythmNoteView>();
        Transform t = view.transform;
        view.trackBack = Fill(t, "Track back", typeof(RhythmSliderTrackGraphic)).GetComponent<RhythmSliderTrackGraphic>();
        view.trackFill = Fill(t, "Track fill", typeof(RhythmSliderTrackGraphic)).GetComponent<RhythmSliderTrackGraphic>();
        view.headBase = Shape(t, "Head base");
        view.headOverlay = Shape(t, "Head overlay");
        view.approachRing = Shape(t, "Approach ring");
        view.tail = Shape(t, "Tail");
        view.sliderBall = Shape(t, "Slider ball");
        view.followCircle = Shape(t, "Follow circle");
        view.parryIcon = Shape(t, "Parry icon");
        // Five tick images, named "Tick 0" to "Tick 4".
        view.ticks = new Image[5];
        for (int i = 0; i < view.ticks.Length; i++) view.ticks[i] = Shape(t, "Tick " + i);
        view.energyHalo = Shape(t, "Energy halo");
        view.runeOrbit = Shape(t, "Rune orbit");
        view.innerRing = Shape(t, "Inner ring");
        view.ballEnergy = Shape(t, "Ball energy");
        view.parryBadge = Shape(t, "Parry badge");
        view.number = Text(t, "Number", 960f, 540f, 100f, 100f);
        return view;
    }

    /// <summary>
    /// Every shape is a 100 x 100 image centred on the artboard.
    /// </summary>
    private static Image Shape(Transform parent, string name) => Node(parent, name, 960f, 540f, 100f, 100f, typeof(Image)).GetComponent<Image>();

    private static void Art(Transform parent, string name, ArcaneArenaGraphic.ArtLayer layer)
        => Fill(parent, name, typeof(ArcaneArenaGraphic)).GetComponent<ArcaneArenaGraphic>().Layer = layer;

    private static TMP_Text Text(Transform parent, string name, float x, float y, float width, float height)
        => Node(parent, name, x, y, width, height, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();

    private static void Label(Button button, string text)
    {
        // The label stretches over the whole button.
        TMP_Text label = Fill(button.transform, "Label", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.text = text;
    }

    private static Button Control(Transform parent, string name, float x, float y, float width, float height)
    {
        GameObject node = Node(parent, name, x, y, width, height, typeof(Image), typeof(Button));
        // Create turns off raycasting on every graphic, so only controls turn it back on, which
        // keeps the pointer from hitting text and art.
        node.GetComponent<Image>().raycastTarget = true;
        return node.GetComponent<Button>();
    }

    /// <summary>An interactable slider with a fill area and a handle.</summary>
    private static Slider Slider(Transform parent, string name, float x, float y, float width, float height)
    {
        GameObject node = Node(parent, name, x, y, width, height, typeof(Image), typeof(Slider));
        // The slider's image takes raycasts again, as a control's does; a Bar leaves it off.
        node.GetComponent<Image>().raycastTarget = true;
        Slider slider = node.GetComponent<Slider>();
        slider.fillRect = (RectTransform)Fill(Fill(node.transform, "Fill Area").transform, "Fill", typeof(Image)).transform;
        var handle = (RectTransform)Fill(Fill(node.transform, "Handle Slide Area").transform, "Handle", typeof(Image)).transform;
        // The handle is 20 px wide, and with Fill's stretched anchors its height follows the slide
        // area.
        handle.sizeDelta = new Vector2(20f, 0f);
        slider.handleRect = handle;
        return slider;
    }

    /// <summary>A HUD bar: a slider that is not a control, with its fill image directly under it.</summary>
    private static void Bar(Transform parent, string name, float x, float y, float width, float height)
    {
        GameObject node = Node(parent, name, x, y, width, height, typeof(Image), typeof(Slider));
        Slider bar = node.GetComponent<Slider>();
        // The bar is not interactable, so Show reports it as "not interactable".
        bar.interactable = false;
        bar.fillRect = (RectTransform)Fill(node.transform, "Fill", typeof(Image)).transform;
        // With the default 0 to 1 range, a value of 1 starts the bar full.
        bar.value = 1f;
    }

    /// <summary>A node stretched over its parent.</summary>
    private static GameObject Fill(Transform parent, string name, params Type[] components)
    {
        GameObject node = Create(parent, name, components);
        var rect = (RectTransform)node.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Anchors 0 to 1 with a zero size delta give the same rect as the parent.
        rect.sizeDelta = Vector2.zero;
        return node;
    }

    /// <summary>A node centred on an artboard point (pixels from the top-left).</summary>
    private static GameObject Node(Transform parent, string name, float x, float y, float width, float height, params Type[] components)
    {
        GameObject node = Create(parent, name, components);
        var rect = (RectTransform)node.transform;
        rect.sizeDelta = new Vector2(width, height);
        // The y flip turns top-left artboard pixels into bottom-up positions: the cookie at 0.47 x
        // 1080 = 507.6 lands at 1080 - 507.6 = 572.4.
        rect.position = new Vector3(x, 1080f - y, 0f);
        return node;
    }

    private static GameObject Create(Transform parent, string name, Type[] components)
    {
        var node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        foreach (Type type in components) node.AddComponent(type);
        // Raycasting starts off on every graphic, so only explicit opt-ins catch the pointer.
        foreach (Graphic graphic in node.GetComponents<Graphic>()) graphic.raycastTarget = false;
        return node;
    }

    /// <summary>
    /// A 44100 Hz clip of 132 s holds 5,821,200 samples, and length divides them back to 132.
    /// </summary>
    private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 2, 44100, false);

    /// <summary>Sets a private [SerializeField] field, as Unity's scene loading does.</summary>
    public static void Serialize(object target, string field, object value)
        => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
}
