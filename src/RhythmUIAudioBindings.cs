/*
 * Wires audio feedback to UI buttons. At Awake, RhythmUIAudioBindings finds the audio manager,
 * either on its own field or on the same GameObject. It then gives each listed button a
 * RhythmUIButtonAudio, reusing one if present, set up with that manager and the entry's activation
 * action. RhythmUIButtonAudio turns pointer and navigation events into PlayUI calls: a
 * rate-limited hover sound on enter or select, and the activation sound on left click or submit,
 * at most once per frame.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Binds authored buttons to UI hover and activation effects.
/// </summary>
[DisallowMultipleComponent]
public sealed class RhythmUIAudioBindings : MonoBehaviour
{
    [Serializable]
    public sealed class Binding
    {
        public Button button;
        public RhythmUIAudioAction activation = RhythmUIAudioAction.Click;
    }

    [SerializeField]
    private RhythmAudioManager audioManager;
    [SerializeField]
    private Binding[] buttons = Array.Empty<Binding>();

    private void Awake()
    {
        if (audioManager == null)
        {
            audioManager = GetComponent<RhythmAudioManager>();
        }
        if (audioManager == null)
        {
            // Without a manager, no component is added or initialized.
            return;
        }

        foreach (Binding binding in buttons)
        {
            // Null entries and entries without a button are skipped silently.
            if (binding == null || binding.button == null)
            {
                continue;
            }

            RhythmUIButtonAudio component = binding.button.GetComponent<RhythmUIButtonAudio>();
            if (component == null)
            {
                component = binding.button.gameObject.AddComponent<RhythmUIButtonAudio>();
            }
            // Calling Initialize again on a reused component replaces its manager, button and
            // action.
            component.Initialize(audioManager, binding.button, binding.activation);
        }
    }
}

/// <summary>
/// Plays hover and activation effects on one Button, at most one activation per frame.
/// </summary>
[DisallowMultipleComponent]
public sealed class RhythmUIButtonAudio :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerClickHandler,
    ISelectHandler,
    IDeselectHandler,
    ISubmitHandler
{
    private const float HoverCooldownSeconds = 0.06f;
    private const int NoActivationFrame = -1;

    private RhythmAudioManager audioManager;
    private Button button;
    private RhythmUIAudioAction activation;
    /// <summary>
    /// Set on the first enter or select, and cleared on exit, deselect or disable, so repeated
    /// events while highlighted play nothing.
    /// </summary>
    private bool highlighted;
    /// <summary>
    /// NegativeInfinity lets the very first hover play at once.
    /// </summary>
    private float lastHoverTime = float.NegativeInfinity;
    private int lastActivationFrame = NoActivationFrame;

    public void Initialize(
        RhythmAudioManager manager,
        Button target,
        RhythmUIAudioAction action)
    {
        audioManager = manager;
        button = target;
        activation = action;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Highlight();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        highlighted = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        Highlight();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        highlighted = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Activate();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        Activate();
    }

    private bool IsAvailable =>
        audioManager != null &&
        button != null &&
        button.IsActive() &&
        button.IsInteractable();

    private void Highlight()
    {
        if (!IsAvailable || highlighted)
        {
            return;
        }

        highlighted = true;
        // A hover within 0.06 s of the last hover sound marks the button highlighted but stays
        // silent; e.g. hovering at 1.00 s, leaving and re-entering at 1.04 s plays only once.
        if (Time.unscaledTime - lastHoverTime < HoverCooldownSeconds)
        {
            return;
        }

        lastHoverTime = Time.unscaledTime;
        audioManager.PlayUI(RhythmUIAudioAction.Hover);
    }

    private void Activate()
    {
        // An action of None plays nothing, and the frame check lets a click and a submit arriving
        // in the same frame sound only once.
        if (!IsAvailable || activation == RhythmUIAudioAction.None ||
            lastActivationFrame == Time.frameCount)
        {
            return;
        }

        lastActivationFrame = Time.frameCount;
        audioManager.PlayUI(activation);
    }

    private void OnDisable()
    {
        highlighted = false;
    }
}
