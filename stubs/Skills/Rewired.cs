// A stand-in for the host, not the host: the input library's players, controllers and button maps. Only the members the plug-in calls.
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }

    public class Controller
    {
        public ControllerType type;
        public Controller(ControllerType type) { this.type = type; }
    }

    /// <summary>One binding: an action on a controller element, named as the player sees it ("Q", "Mouse 1").</summary>
    public class ActionElementMap
    {
        public string elementIdentifierName = "";
    }

    /// <summary>An input player: its controllers, the last one used, and its button maps (none in the stand-in).</summary>
    public class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();
        public Player(int id = 0, string name = "Player") { }
        // Buttons by action id: a press is "down" for the frame it is made in and the next frame (like the engine's keys).
        readonly Dictionary<int, int> pressedAt = new Dictionary<int, int>();
        readonly HashSet<int> held = new HashSet<int>();
        public bool GetButtonDown(int actionId) => held.Contains(actionId) && pressedAt.TryGetValue(actionId, out var f) && UnityEngine.Time.frameCount <= f + 1;
        public void StandInPress(int actionId) { if (held.Add(actionId)) pressedAt[actionId] = UnityEngine.Time.frameCount; }
        public void StandInRelease(int actionId) => held.Remove(actionId);

        public class ControllerHelper
        {
            public readonly List<Controller> all = new List<Controller>();
            public readonly MapHelper maps = new MapHelper();
            public bool hasKeyboard => all.Any(c => c.type == ControllerType.Keyboard);
            public Controller GetLastActiveController() => all.LastOrDefault();
            /// <summary>Adds a controller; it becomes the last active one.</summary>
            public Controller StandInAdd(ControllerType type) { var c = new Controller(type); all.Add(c); return c; }

            public class MapHelper
            {
                /// <summary>The stand-in has no button maps, so no action has one.</summary>
                public ActionElementMap GetFirstButtonMapWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps) => null;
            }
        }
    }
}
