// Stand-in: namespaces that the program imports but uses nothing from (the Spine runtime and the
// engine's job system and networking), declared empty so the imports resolve.
namespace Spine.Unity { }
namespace Unity.Jobs { }
namespace UnityEngine.Networking { }
