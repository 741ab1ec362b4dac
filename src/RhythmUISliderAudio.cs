/*
 * Gives a Slider UI sounds and its own pointer-to-value mapping. A left press sets
 * IsPointerDragging and moves the value to the pointer. Drag keeps moving it while that flag
 * holds, and a left release clears it. Enter and select play a rate-limited hover sound, while
 * left click and submit play the click sound at most once per frame. Every action needs a manager,
 * found in parents if not assigned, and an active, interactable slider.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Adds hover and activation sounds and pointer-driven value changes to a Slider.
/// </summary>
[DisallowMultipleComponent]
public sealed class RhythmUISliderAudio :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerUpHandler,
    IDragHandler,
    IPointerClickHandler,
    ISelectHandler,
    IDeselectHandler,
    ISubmitHandler
{
    private const float HoverCooldownSeconds = 0.06f;
    private const int NoActivationFrame = -1;

    [SerializeField]
    private RhythmAudioManager audioManager;

    private Slider slider;
    private RectTransform sliderRectTransform;
    private bool highlighted;
    private float lastHoverTime = float.NegativeInfinity;
    private int lastActivationFrame = NoActivationFrame;

    /// <summary>
    /// True from a left press on an available slider until a left release or disable; public so
    /// other code can read it.
    /// </summary>
    public bool IsPointerDragging { get; private set; }

    private void Awake()
    {
        // A Slider is expected on the same GameObject; without one, IsAvailable stays false and
        // every handler does nothing.
        slider = GetComponent<Slider>();
        sliderRectTransform = transform as RectTransform;
        if (audioManager == null)
        {
            audioManager = GetComponentInParent<RhythmAudioManager>();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Highlight();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        highlighted = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Right or middle presses, or an unavailable slider, start no drag.
        if (eventData.button != PointerEventData.InputButton.Left || !IsAvailable)
        {
            return;
        }

        IsPointerDragging = true;
        UpdateValueFromPointer(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Cleared regardless of availability, so a drag always ends on a left release.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            IsPointerDragging = false;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (IsPointerDragging && IsAvailable)
        {
            UpdateValueFromPointer(eventData);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // PointerDown and Drag already changed the value. Do not move it again on a click.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Activate();
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        Highlight();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        highlighted = false;
    }

    public void OnSubmit(BaseEventData eventData)
    {
        Activate();
    }

    private bool IsAvailable =>
        audioManager != null &&
        slider != null &&
        slider.IsActive() &&
        slider.IsInteractable();

    private void UpdateValueFromPointer(PointerEventData eventData)
    {
        if (sliderRectTransform == null ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                sliderRectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out Vector2 localPoint))
        {
            // If the screen point cannot be converted into the slider's plane, the value is left
            // unchanged.
            return;
        }

        Rect rect = sliderRectTransform.rect;
        // The slider's direction gives the axis read (0 is x, 1 is y) and which end is 0.
        int axis = slider.direction == Slider.Direction.BottomToTop || slider.direction == Slider.Direction.TopToBottom ? 1 : 0;
        bool reversed = slider.direction == Slider.Direction.RightToLeft || slider.direction == Slider.Direction.TopToBottom;
        // Handle half-size along that axis in the slider's local units, so the value tracks the handle centre.
        // Rect -100..100 with a 20-wide handle gives -90..90; pointer at 0 sets 0.5.
        float handleRadius = slider.handleRect != null
            ? Mathf.Abs(((Vector2)
                sliderRectTransform.InverseTransformVector(
                    slider.handleRect.TransformVector(axis == 0 ? Vector3.right * slider.handleRect.rect.width : Vector3.up * slider.handleRect.rect.height)))[axis]) * 0.5f
            : 0f;
        // The handle's size is carried through world space into the slider's local space, so
        // different scales on handle and slider still give the right inset; without a handle, the
        // full rect is used.
        float min = rect.min[axis] + handleRadius;
        float max = rect.max[axis] - handleRadius;
        // A handle as large as the track leaves no travel, so the value is not changed.
        if (max <= min)
        {
            return;
        }

        // InverseLerp clamps, so pointing past an end pins 0 or 1.
        float value = Mathf.InverseLerp(min, max, localPoint[axis]);
        // Writing normalizedValue lets the Slider map 0..1 onto its own min and max; for
        // RightToLeft, a pointer a quarter along from the left gives 0.75.
        slider.normalizedValue = reversed ? 1f - value : value;
    }

    private void Highlight()
    {
        if (!IsAvailable || highlighted)
        {
            return;
        }

        highlighted = true;
        // The highlight is recorded even inside the 0.06 s cooldown, so a quick exit and re-enter
        // stays silent.
        if (Time.unscaledTime - lastHoverTime < HoverCooldownSeconds)
        {
            return;
        }

        lastHoverTime = Time.unscaledTime;
        audioManager.PlayUI(RhythmUIAudioAction.Hover);
    }

    private void Activate()
    {
        // A plain click fires both pointer down and click, but only click plays a sound, and the
        // frame check stops a click and a submit in one frame from both sounding.
        if (!IsAvailable || lastActivationFrame == Time.frameCount)
        {
            return;
        }

        lastActivationFrame = Time.frameCount;
        audioManager.PlayUI(RhythmUIAudioAction.Click);
    }

    private void OnDisable()
    {
        // Clearing both means re-enabling starts with no highlight and no drag.
        highlighted = false;
        IsPointerDragging = false;
    }
}
