using Sysavan.Gartatia.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Sysavan.Gartatia.Integration;
partial class GartatiaProgressionRuntime
{
}
