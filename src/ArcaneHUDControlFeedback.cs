/*
 * Gives a Selectable animated feedback for hover, press, selection and submit by easing its scale
 * and tinting two optional accent images each frame. The pointer and selection handlers only set
 * flags. Update combines those flags with whether the control is interactable, picks a target
 * scale and accent opacity, and eases toward them using unscaled time, so the feedback keeps
 * running while time is paused. Awake records the resting scales that the easing multiplies and
 * that OnDisable restores. A child text, if present, gets a slow sine pulse while the control is
 * interactable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Quiet selectable-control feedback for the Arcane HUD.</summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Selectable))]
public sealed class ArcaneHUDControlFeedback : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
    IPointerUpHandler, ISelectHandler, IDeselectHandler, ISubmitHandler
{
    [SerializeField] Color accentColor = new(0.725f, 0.627f, 1f, 1f);
    [SerializeField, Range(1f, 1.05f)] float hoverScale = HoverScale;
    [SerializeField] Image accentFrame;
    [SerializeField] Image accentIcon;
    /// <summary>
    /// Latched keeps the accent at active opacity but has no effect on scale.
    /// </summary>
    [SerializeField] bool latched;
    const float HoverScale = 1.015f, PressScale = 0.985f, Response = 18f, IdleOpacity = 0.38f, ActiveOpacity = 0.92f, DisabledOpacity = 0.16f, SubmitDuration = .1f, IdlePulseAmplitude = .012f, IdlePulseAngularSpeed = 3.6f;
    Selectable control; RectTransform rect; RectTransform pulseTextRect; Vector3 restingScale, restingTextScale;
    bool hovered, selected, pressed, initialized; float submitRemaining;
    /// <summary>
    /// The true argument lets the search find text on inactive children. The initialized flag stops
    /// OnDisable from touching rect before this method has cached it.
    /// </summary>
    void Awake() { control = GetComponent<Selectable>(); rect = GetComponent<RectTransform>(); restingScale = rect.localScale; var text = GetComponentInChildren<TMP_Text>(true); pulseTextRect = text != null ? text.rectTransform : null; restingTextScale = pulseTextRect != null ? pulseTextRect.localScale : Vector3.one; initialized = true; }
    /// <summary>
    /// Clears flags and the submit countdown so no hover or press state survives a disable and
    /// enable cycle.
    /// </summary>
    void OnEnable() { hovered = selected = pressed = false; submitRemaining = 0f; }
    void OnDisable() { hovered = selected = pressed = false; if (initialized) { rect.localScale = restingScale; if (pulseTextRect != null) pulseTextRect.localScale = restingTextScale; } ApplyAccent(IdleOpacity); }
    void Update()
    {
        bool interactable = control != null && control.IsActive() && control.IsInteractable();
        // Latched is intentional permanent identity for one-of-many/filter selections.
        // Hover/selection state remains transient and must never leave a stale active cue behind.
        bool active = interactable && (hovered || selected || latched);
        submitRemaining = Mathf.Max(0f, submitRemaining - Time.unscaledDeltaTime);
        // Press or a pending submit wins over hover or selection. Example: hovered and pressed
        // together gives 0.985.
        float target = interactable && (pressed || submitRemaining > 0f) ? PressScale : interactable && (hovered || selected) ? hoverScale : 1f;
        // Frame-rate independent easing: at 60 fps dt is about 0.0167, so the weight is 1 -
        // e^-0.3, about 0.26 of the remaining distance per frame.
        float weight = 1f - Mathf.Exp(-Response * Time.unscaledDeltaTime);
        rect.localScale = Vector3.Lerp(rect.localScale, restingScale * target, weight);
        if (pulseTextRect != null)
        {
            // At 3.6 rad/s the pulse repeats about every 1.75 s and swings the text scale between
            // 0.988 and 1.012.
            float textPulse = interactable ? 1f + Mathf.Sin(Time.unscaledTime * IdlePulseAngularSpeed) * IdlePulseAmplitude : 1f;
            pulseTextRect.localScale = Vector3.Lerp(pulseTextRect.localScale, restingTextScale * textPulse, weight);
        }
        ApplyAccent(!interactable ? DisabledOpacity : active ? ActiveOpacity : IdleOpacity);
    }
    void ApplyAccent(float opacity)
    {
        Color c = accentColor; c.a *= opacity;
        if (accentFrame != null) accentFrame.color = c;
        // The frame alpha always follows the opacity, but the icon only dims at disabled opacity.
        // With accent alpha 1, the active state gives the frame 0.92 and the icon 1, and the
        // disabled state gives both 0.16.
        if (accentIcon != null) { c = accentColor; c.a = accentColor.a * (opacity <= DisabledOpacity ? DisabledOpacity : 1f); accentIcon.color = c; }
    }
    public void SetLatched(bool value) => latched = value;
    public void OnPointerEnter(PointerEventData eventData) => hovered = true;
    public void OnPointerExit(PointerEventData eventData) => hovered = false;
    public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pressed = true; }
    public void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pressed = false; }
    public void OnSelect(BaseEventData eventData) => selected = true;
    /// <summary>
    /// Also clears pressed, because a pointer-up may never arrive once focus has moved.
    /// </summary>
    public void OnDeselect(BaseEventData eventData) { selected = false; pressed = false; }
    public void OnSubmit(BaseEventData eventData) => submitRemaining = SubmitDuration;
}
