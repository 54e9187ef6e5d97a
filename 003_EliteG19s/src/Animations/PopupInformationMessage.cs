
/*
 * Shows a modal, full-screen text popup that lasts the given number of seconds; on a monochrome
 * display, the caller's font and size are replaced by the compact mono font and size.
 */
namespace EliteG19s.Animations;

public class PopupInformationMessage : MonoAnimation
{
    public PopupInformationMessage(
        Display display,
        string text,
        EliteFont font,
        FontSize size,
        double durationInSeconds) : base(display)
    {
        IsModal = true;
        IsFullScreen = true;
        if (display.IsMono)
        {
            font = MonoFontPolicy.GetFont(MonoFontRole.Compact);
            size = FontSize.Mono;
        }
        Scenes.Add(new TextPopupAnimationScene(display, text, font, size, durationInSeconds));
    }
}
