/*
 * Stand-in for the CompatShield add-on: only the type and the switch that the patcher looks for.
 * It makes no changes of its own.
 */
namespace CompatShield
{
    public static class ShamanModelFix
    {
    }

    public static class CompatShieldPatcher
    {
#pragma warning disable CS0414 // read by the patcher through reflection
        private static bool shamanModelFix = true;
#pragma warning restore CS0414
    }
}
