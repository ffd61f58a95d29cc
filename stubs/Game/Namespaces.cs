// A stand-in for the host, not the host: the game namespaces the plug-in imports but takes nothing from. Only the members the plug-in calls.
// A using directive needs its namespace to hold a public type, so each holds one plain marker.
namespace RoR2.Audio { public static class StandInNamespace { } }
namespace RoR2.Orbs { public static class StandInNamespace { } }
namespace RoR2.Projectile { public static class StandInNamespace { } }
namespace RoR2.Content { public static class StandInNamespace { } }
namespace RoR2.Stats { public static class StandInNamespace { } }
