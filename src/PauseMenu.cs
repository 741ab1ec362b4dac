/*
 * Relays pause, resume and return-to-menu requests to the controller given to Initialize, so UI
 * elements can trigger them.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

public sealed class PauseMenu : MonoBehaviour
{
    private RhythmMagePrototype controller;

    public void Initialize(RhythmMagePrototype owner)
    {
        controller = owner;
    }

    public void TogglePause()
    {
        // Before Initialize, or after it with a null owner, each relay does nothing.
        if (controller != null)
            controller.TogglePause();
    }

    public void Resume()
    {
        if (controller != null)
            controller.Resume();
    }

    public void ReturnToMenu()
    {
        if (controller != null)
            controller.ReturnToMenu();
    }
}
