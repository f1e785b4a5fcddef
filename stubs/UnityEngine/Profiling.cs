// Stand-in for the namespace UnityEngine.Profiling, which the game imports but never uses.
namespace UnityEngine.Profiling
{
    internal static class NamespaceMarker
    {
    }
}
