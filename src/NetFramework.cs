// What the files call from .NET 6 and later that .NET Framework 4.8 lacks.
namespace System.Runtime.CompilerServices
{
    // Lets the compiler emit init accessors for the records.
    internal static class IsExternalInit;
}

namespace GameMicMixer
{
    internal static class MathClamp
    {
        extension(Math)
        {
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        }
    }

    // The SDK generates this only for .NET 6 and later.
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
