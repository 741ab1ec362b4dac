/*
 * Exercises each job of the example scene through the static `Example` drivers: dropdown output,
 * input validators, the animator toggle, sprite frame selection and cookie scoring with its
 * rotation and circle animation. Each driver call returns the observable result, either text, a
 * flag, a frame name or a pair of angles, so every test only compares values.
 */
using TMPro;
using Xunit;

// One test per job of the example, through the example's own scene and drivers.
// The engine stand-in is static, so these share one collection and run one at a time.
[Collection("Engine")]
public class ExampleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so `Load` resets the scene before each one.
    /// </summary>
    public ExampleTests() => Example.Load();

    [Fact]
    public void DropdownSample_ShowsTheSelectedValues_OrTheErrorWithoutASelection()
    {
        // A selection of -1 stands for no selection and gives the error text.
        Assert.Equal("Error: Please make a selection", Example.ClickButton(2, -1));
        Assert.Equal("Selected values:\n2 - 1", Example.ClickButton(2, 1));
    }

    [Fact]
    public void Validators_KeepDigitsOnly_AndFormatAPhoneNumber()
    {
        // Non-digits are dropped, and the second item equals the length of the kept text in both
        // cases.
        Assert.Equal(("427", 3), Example.Type(new TMP_DigitValidator(), "4a2-7"));
        Assert.Equal(("(123) 456-7890", 14), Example.Type(new TMP_PhoneNumberValidator(), "123x456y7890"));
    }

    [Fact]
    public void Toggle_SetsTheNamedAnimatorBool()
    {
        Assert.True(Example.ClickToggle());
        Assert.False(Example.ClickToggle());
    }

    [Fact]
    public void SpriteAnimator_LoopsIdleFrames_AndPlaysActionFramesOverTheProgress()
    {
        // Progress -1 keeps the idle loop: three frames of 0.5 each, so time 1.5 wraps back to
        // idle0.
        Assert.Equal(new[] { "idle0", "idle1", "idle2", "idle0" },
            new[] { Example.Present(0f, -1f), Example.Present(0.5f, -1f), Example.Present(1f, -1f), Example.Present(1.5f, -1f) });
        // Progress 0 to 1 spreads over four frames: 0.3 gives cast1, 0.6 gives cast2 and 1 gives
        // cast3.
        Assert.Equal(new[] { "cast0", "cast1", "cast2", "cast3" },
            new[] { Example.Present(0f, 0f), Example.Present(0f, 0.3f), Example.Present(0f, 0.6f), Example.Present(0f, 1f) });
    }

    [Fact]
    public void CookieClicks_AddScore_RotationTurnsOnlyInGamePlay_CircleAnimationAlways()
    {
        // The score is static and carries over from earlier tests, so only the difference is
        // checked.
        int before = Var.score;
        Assert.Equal(before + 3, Example.ClickCookie(3));

        var start = Example.Run(GameState.GamePlay, 0f);
        var played = Example.Run(GameState.GamePlay, 1f);
        var paused = Example.Run(GameState.Paused, 1f);
        // The state is static, so GamePlay is restored for the tests that follow.
        GameLogic.gameState = GameState.GamePlay;
        Assert.Equal(start.rotation + 25f, played.rotation, 0.01f);
        Assert.Equal(played.rotation, paused.rotation, 0.01f);
        // The circle gains 50 during the paused second although the rotation stays put.
        Assert.Equal(played.circle + 50f, paused.circle, 0.01f);
    }
}
