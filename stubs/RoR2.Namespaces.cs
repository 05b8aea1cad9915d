// Stand-in for host namespaces the plug-in's files import without using a member of them; each holds one
// marker type so the `using` lines resolve.
namespace HG { public static class HGMarker { } }
namespace RoR2.Audio { public static class AudioMarker { } }
namespace RoR2.CharacterAI { public static class CharacterAIMarker { } }
namespace RoR2.Navigation { public static class NavigationMarker { } }
namespace RoR2.Networking { public static class NetworkingMarker { } }
