// Stand-in for the game: the input devices whose methods the plug-in hooks. Each read below is a
// hooked game method: it hands its arguments to the pre hooks as Span<ulong> (slot 0 the thread
// context, then `this` for instance methods, then the arguments) and its packed return value to
// the post hooks, as REFramework.NET does.
using REFrameworkNET;

namespace offline
{
    public class MergeDevice
    {
        /// <summary>Virtual key codes the player holds down on the merged pad/keyboard.</summary>
        public static readonly HashSet<int> HeldKeys = new();
        public static via.vec2 AxisL = via.vec2.Of(0, 0);

        public static bool getKey(int key)
        {
            Span<ulong> args = stackalloc ulong[] { 0, (ulong)key };
            if (PluginHost.RunPre(typeof(MergeDevice), nameof(getKey), args) == PreHookResult.Skip)
                return false;
            return HeldKeys.Contains((int)args[1]);
        }

        public static via.vec2 getAxisRaw_L() =>
            via.vec2.Unpack(PluginHost.RunPost(typeof(MergeDevice), nameof(getAxisRaw_L), AxisL.Pack()));
    }

    public class InputUnit
    {
        public InputSystem.AnalogStick LStick { get; } = new();

        /// <summary>The stick object as the game's get_LStick hands it out; post hooks may change it.</summary>
        public InputSystem.AnalogStick ReadLStick()
        {
            var address = PluginHost.AddressOf(LStick);
            return (InputSystem.AnalogStick)ManagedObject.ToManagedObject(PluginHost.RunPost(typeof(InputUnit), "get_LStick", address)).As<object>();
        }
    }
}

namespace offline.InputSystem
{
    public class AnalogStick
    {
        public via.vec2 Axis { get; set; } = via.vec2.Of(0, 0);
        public via.vec2 RawAxis { get; set; } = via.vec2.Of(0, 0);
        public via.vec2 AxisOld { get; set; } = via.vec2.Of(0, 0);
        public via.vec3 Direction { get; set; } = via.vec3.Of(0, 0, 0);

        /// <summary>Axis as the game's get_Axis hands it out; post hooks may change it.</summary>
        public via.vec2 ReadAxis() =>
            via.vec2.Unpack(PluginHost.RunPost(typeof(AnalogStick), "get_Axis", Axis.Pack()));
    }
}

namespace via.hid
{
    /// <summary>Only named by the plug-in's keyboard hooks.</summary>
    public class KeyboardDevice
    {
    }
}
