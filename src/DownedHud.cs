/*
 * Shows the downed countdown as a fixed, non-focusable HUD that is composed once in the
 * constructor. SetSecondsLeft rewrites the countdown text and opens the HUD on its first call, and
 * HideTimer closes it; the shown flag makes TryOpen and TryClose run once per transition.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace Downed;

public class DownedHud : HudElement
{
    public DownedHud(ICoreClientAPI capi) : base(capi)
    {
        Compose();
    }

    /// <summary>
    /// A null key code means no hotkey toggles this HUD; it is opened and closed only from code.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;
    public override bool Focusable => false;
    public override double DrawOrder => 0.1;

    private bool shown;

    // updates the countdown text; the first call opens the HUD.
    public void SetSecondsLeft(int secondsLeft)
    {
        GuiComposer composer = SingleComposer;
        if (composer != null)
        {
            // The key "text" matches the dynamic text element added in Compose; a missing element
            // is skipped by the null-conditional.
            GuiElementDynamicText text = composer.GetDynamicText("text");
            text?.SetNewText(Lang.Get("downed:succumb", FormatDuration(secondsLeft)), false);
        }

        if (!shown)
        {
            // The text is set before opening, so the first frame already shows the current
            // countdown.
            TryOpen();
            shown = true;
        }
    }

    // closes the HUD if it is open
    public void HideTimer()
    {
        if (shown)
        {
            TryClose();
            shown = false;
        }
    }

    private void Compose()
    {
        // countdown text on top, give-up hint below it
        var textBounds = ElementBounds.Fixed(0, 0, 1200, 50);
        // Starts at y = 50, directly under the 50-high text row; together the two rows fill the
        // 90-high HUD bounds.
        var giveupBounds = ElementBounds.Fixed(0, 50, 1200, 40);

        // whole thing is anchored at the top center of the screen
        var hudBounds = ElementBounds.Fixed(0, 190, 1200, 90).WithAlignment(EnumDialogArea.CenterTop);

        CairoFont font = CairoFont.WhiteMediumText()
            .WithOrientation(EnumTextOrientation.Center)
            .WithStroke(new double[] { 0, 0, 0, 1 }, 2);

        // Both the countdown and the give-up hint use the same centered white font with a black
        // 2-pixel stroke.
        SingleComposer = capi.Gui.CreateCompo("downedtimer", hudBounds)
            .AddDynamicText("", font, textBounds, "text")
            .AddRichtext(Lang.Get("downed:giveup"), font, giveupBounds, "giveup")
            .Compose();
    }

    private static string FormatDuration(int totalSeconds)
    {
        if (totalSeconds < 0)
        {
            totalSeconds = 0;
        }

        // For example, 125 gives 2 and 5, so "2 minutes and 5 seconds"; 61 gives "1 minute and 1
        // second"; a negative input, clamped above, gives "0 minutes and 0 seconds".
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;

        string minutesLabel = minutes + " " + (minutes == 1 ? "minute" : "minutes");
        string secondsLabel = seconds + " " + (seconds == 1 ? "second" : "seconds");

        return minutesLabel + " and " + secondsLabel;
    }
}
