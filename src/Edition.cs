/*
 * Compile-time edition switch; Name picks the trial or full label.
 */
namespace GameMicMixer;

public static class Edition
{
    public const bool IsTrial = true;
    public const string Name = IsTrial ? "试用版" : "正式版";
}
