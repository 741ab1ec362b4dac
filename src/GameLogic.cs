using UnityEngine;

public enum GameState { MainMenu, Options, Credits, GamePlay, Paused, Store, Score, GameOver };

public sealed class GameLogic : MonoBehaviour
{
    public static GameState gameState = GameState.GamePlay;

    void Awake()
    {
        // Cookie reaches this instance through The.gameLogic, so it must exist before any click.
        The.gameLogic = this;
    }

    /// <summary>Legacy score fallback.  A current prototype handles the press as a basic attack instead.</summary>
    public void GetPoints()
    {
        // When a prototype is present, a press attacks and never adds score.
        if (The.prototype != null)
        {
            The.prototype.AttemptBasicAttack();
            return;
        }
        Var.score++;
        if (The.gameUI != null)
            The.gameUI.RefreshHud(Var.score, 0, 100f, 100f, 600f);
    }
}
