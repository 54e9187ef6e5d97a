/*
 * Maps the eight OpenXR controller button ids, 1 to 8, to display names. Direction, trigger and
 * grab share one name for both hands. The two face buttons are named per hand, X and Y on the left
 * and A and B on the right, so the switch handles them instead of the table.
 */
namespace EliteG19s.Input;

public static class OpenXRControllerButtons
{
    public const int DirectionUp = 1;
    public const int DirectionDown = 2;
    public const int DirectionLeft = 3;
    public const int DirectionRight = 4;
    public const int Trigger = 5;
    public const int Grab = 6;
    public const int PrimaryFace = 7;
    public const int SecondaryFace = 8;
    /// <summary>
    /// Equals the highest id, since ids start at 1; OpenXRControllerDevices uses it as each
    /// controller's button count.
    /// </summary>
    public const int Count = 8;

    private static readonly IReadOnlyDictionary<int, string> Names = new Dictionary<int, string>
    {
        [DirectionUp] = nameof(DirectionUp),
        [DirectionDown] = nameof(DirectionDown),
        [DirectionLeft] = nameof(DirectionLeft),
        [DirectionRight] = nameof(DirectionRight),
        [Trigger] = nameof(Trigger),
        [Grab] = nameof(Grab)
    };

    /// <summary>
    /// Returns false for ids outside 1 to 8, such as 0 or 9. Any hand other than Left gets the
    /// right-hand face names.
    /// </summary>
    public static bool TryGetName(OpenXRControllerHand hand, int buttonId, out string buttonName)
    {
        switch (buttonId)
        {
            case PrimaryFace:
                buttonName = hand == OpenXRControllerHand.Left ? "X" : "A";
                return true;
            case SecondaryFace:
                buttonName = hand == OpenXRControllerHand.Left ? "Y" : "B";
                return true;
            default:
                return Names.TryGetValue(buttonId, out buttonName!);
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException where TryGetName would return false.
    /// </summary>
    public static string GetName(OpenXRControllerHand hand, int buttonId)
    {
        if (TryGetName(hand, buttonId, out string buttonName) == false)
            throw new ArgumentOutOfRangeException(nameof(buttonId));

        return buttonName;
    }
}
