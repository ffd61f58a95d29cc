// A stand-in for the host (Unity engine, the game's assembly, BepInEx, R2API), not the host.
// Declares the host namespaces the plug-in imports.
namespace UnityEngine { namespace Networking { } namespace Rendering { } namespace UI { } namespace EventSystems { } namespace AddressableAssets { } namespace ResourceManagement { namespace AsyncOperations { } namespace ResourceLocations { } } namespace SceneManagement { } namespace Events { } }
namespace Unity { }
namespace RoR2 { namespace CharacterAI { } namespace UI { } namespace Orbs { } namespace Skills { } namespace Navigation { } namespace Projectile { } namespace ContentManagement { } namespace Stats { } namespace Networking { } namespace ExpansionManagement { } namespace Content { } namespace Audio { } }
namespace EntityStates { }
namespace TMPro { }
namespace HG { }
namespace KinematicCharacterController { }
namespace Rewired { }
namespace BepInEx { namespace Configuration { } }
namespace R2API { namespace Utils { } }
