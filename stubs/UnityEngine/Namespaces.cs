// Stand-in for the Unity engine API (not Unity): namespaces the scripts import, and the types they use from them.
namespace UnityEngine.UI { internal static class NamespaceMarker { } }

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour { }
}
