/*
 * Exposes one static entry point whose body is empty, so calling it does nothing.
 */
namespace PropertyTools.Utilities
{
    internal static class TrialNagService
    {
        public static void CheckAndNag()
        {
        }
    }
}
