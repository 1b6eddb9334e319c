/*
 * Reports whether a gate is passed; it always passes while Required is false.
 */
namespace Syderio.Mail
{
    internal static class Gate
    {
        public static bool Ok()
        {
            return !Required;
        }

        public static readonly bool Required = false;
    }
}
