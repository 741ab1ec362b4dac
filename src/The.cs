using UnityEngine;

/// <summary>
/// Static globals for cross-class access.
/// </summary>
public sealed class The : MonoBehaviour
{
    /// <summary>
    /// Plain statics: each stays null until something assigns it and keeps its value across scene
    /// loads.
    /// </summary>
    public static GameLogic gameLogic;
    public static GameUI gameUI;
    public static RhythmMagePrototype prototype;
    public static PauseMenu pauseMenu;
}
