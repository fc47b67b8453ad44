/*
 * Holds one compile-time constant site address, visible only inside this assembly.
 */
namespace Renvolix
{
    internal static class Defaults
    {
        public const string Site   = "https://game-portal.example";
    }
}
