/*
 * Reverses the player's movement input for a limited time by hooking the game's input methods, and
 * also gives a lazy walk over managed game lists and a logger that can be switched off.
 * EnableInvert sets a deadline and raises a shared flag that every hook checks. Tick clears the
 * per-frame record of changed sticks, turns inversion off once the deadline passes and logs
 * per-hook call counts about once a second. Without regular Tick calls, inversion never ends. Post
 * hooks negate returned vectors or turn returned angles by half a turn. Pre hooks rewrite key
 * codes and angle arguments before the game's method runs, and stick objects returned by InputUnit
 * are changed in place at most once between Ticks.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Numerics;
using ImGuiNET;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using REFrameworkNET.Callbacks;
using offline;

namespace RE3DotNet_CC
{
    public partial class GameState
    {
        /// <summary>
        /// Lazily walks a game-side collection by reflection: no lookup runs until the caller
        /// starts enumerating. Any failed lookup or call ends the sequence quietly instead of
        /// throwing, and at most 512 items are yielded.
        /// </summary>
        IEnumerable<UnifiedObject> EnumerateManagedList(UnifiedObject managedList, TypeDefinition listType)
        {
            if (listType == null)
            {
                yield break;
            }

            // Both the method and the property getter are looked up because the list type may have
            // either one; the method is called first, and the getter only when that call gives no
            // UnifiedObject.
            var getEnumerator = FindMethodWithSuffixes(listType, "GetEnumerator");
            var getEnumeratorProp = FindMethodWithSuffixes(listType, "get_Enumerator");
            if (getEnumerator is null && getEnumeratorProp is null)
            {
                yield break;
            }

            UnifiedObject? enumerator = null;
            if (getEnumerator is not null)
            {
                enumerator = managedList.Call(getEnumerator.Name) as UnifiedObject;
            }
            if (enumerator is null && getEnumeratorProp is not null)
            {
                enumerator = managedList.Call(getEnumeratorProp.Name) as UnifiedObject;
            }
            if (enumerator is null)
            {
                yield break;
            }

            // MoveNext and the item getter are looked up on the enumerator's own type, not the
            // list's; get_Item is accepted when get_Current is absent.
            var enumeratorType = enumerator.GetTypeDefinition();
            if (enumeratorType is null)
            {
                yield break;
            }

            var moveNext = FindMethodWithSuffixes(enumeratorType, "MoveNext");
            var getCurrent = FindMethodWithSuffixes(enumeratorType, "get_Current", "get_Item");
            if (moveNext is null || getCurrent is null)
            {
                yield break;
            }

            // The 512 cap ends the walk even if MoveNext never returns false. Items that are not
            // UnifiedObject are skipped but still use an iteration, so a 600-entry list yields at
            // most items from its first 512.
            for (int i = 0; i < 512; ++i)
            {
                var hasNext = enumerator.Call(moveNext.Name);
                // MoveNext's boxed result is read through its string form, so only text that
                // parses as true continues; null, unparsable text or false ends the sequence.
                if (hasNext is null || !bool.TryParse(hasNext.ToString(), out var next) || !next)
                {
                    yield break;
                }

                var current = enumerator.Call(getCurrent.Name);
                if (current is UnifiedObject obj)
                {
                    yield return obj;
                }
            }
        }
    }

    public static class InputHooks
    {
        /// <summary>
        /// Unix-millisecond deadline that only Tick compares against the clock, so the flag below
        /// stays true until the first Tick at or after this time.
        /// </summary>
        static long _invertUntilMs;
        /// <summary>
        /// The single switch each inverting hook checks first; it is set in EnableInvert and
        /// cleared only in Tick.
        /// </summary>
        static bool _invertActive;
        /// <summary>
        /// Time of the last counter dump; EnableInvert zeroes it so the first Tick afterwards logs
        /// at once.
        /// </summary>
        static long _lastDebugLogMs;
        /// <summary>
        /// Per-hook call counters, summed between dumps and zeroed by Tick after each log.
        /// </summary>
        static int _mergeAxisRawCount;
        static int _mergeStickVecCount;
        static int _inputUnitLStickCount;
        static int _inputUnitGetStickCount;
        static int _analogAxisCount;
        static int _analogRawAxisCount;
        static int _analogAxisOldCount;
        static int _analogAngleCount;
        static int _analogAngleOldCount;
        static int _analogDirectionCount;
        static int _keyboardDeviceCount;
        static int _mergeKeyCount;
        /// <summary>
        /// One-shot flags, never reset, so a sample angle is logged once per process and not on
        /// every call.
        /// </summary>
        static bool _loggedAngleArg;
        static bool _loggedAnalogAngle;
        /// <summary>
        /// Addresses of stick objects already changed in place since the last Tick.
        /// InvertAnalogStick uses the result of Add to skip repeats, and the AnalogStick vector
        /// getters skip their own inversion while any entry is present.
        /// </summary>
        static readonly HashSet<ulong> _invertedSticks = new();

        public static void EnableInvert(int durationMs)
        {
            // Zero or negative durations fall back to 15000 ms, so EnableInvert(0) and
            // EnableInvert(-5) both give 15 seconds.
            if (durationMs <= 0)
                durationMs = 15000;

            // A second call replaces the deadline instead of extending it: EnableInvert(5000) at t
            // followed by EnableInvert(1000) at t+500 ends at t+1500.
            _invertUntilMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + durationMs;
            _invertActive = true;
            _lastDebugLogMs = 0;
            Logger.LogInfo($"InputHooks: Invert controls enabled for {durationMs}ms");
        }

        public static void Tick()
        {
            // While inactive, nothing is cleared or logged, so the counters and the stick set keep
            // what they held when inversion ended.
            if (!_invertActive)
            {
                return;
            }

            // The game refreshes its sticks each frame, so each may be inverted in place once again.
            _invertedSticks.Clear();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The rest of this Tick still runs after the flag drops, so the final counter dump can
            // come in the same call that turns inversion off.
            if (now >= _invertUntilMs)
            {
                _invertActive = false;
                Logger.LogInfo("InputHooks: Invert controls disabled");
            }

            // After EnableInvert zeroes _lastDebugLogMs, now minus 0 is far above 1000, so the
            // first active Tick dumps at once and later ones at most once a second.
            if (now - _lastDebugLogMs >= 1000)
            {
                _lastDebugLogMs = now;
                Logger.LogInfo($"InputHooks: calls mergeAxisRaw={_mergeAxisRawCount}, mergeStickVec={_mergeStickVecCount}, " +
                               $"inputUnitLStick={_inputUnitLStickCount}, inputUnitGetStick={_inputUnitGetStickCount}, " +
                               $"analogAxis={_analogAxisCount}, analogRawAxis={_analogRawAxisCount}, analogAxisOld={_analogAxisOldCount}, " +
                               $"analogAngle={_analogAngleCount}, analogAngleOld={_analogAngleOldCount}, analogDirection={_analogDirectionCount}, " +
                               $"keyboardDevice={_keyboardDeviceCount}, mergeKey={_mergeKeyCount}");
                _mergeAxisRawCount = 0;
                _mergeStickVecCount = 0;
                _inputUnitLStickCount = 0;
                _inputUnitGetStickCount = 0;
                _analogAxisCount = 0;
                _analogRawAxisCount = 0;
                _analogAxisOldCount = 0;
                _analogAngleCount = 0;
                _analogAngleOldCount = 0;
                _analogDirectionCount = 0;
                _keyboardDeviceCount = 0;
                _mergeKeyCount = 0;
            }
        }

        [MethodHook(typeof(offline.MergeDevice), "getAxisRaw_L", MethodHookType.Post)]
        public static void PostGetAxisRawL(ref ulong retval)
        {
            if (!_invertActive)
                return;

            _mergeAxisRawCount++;
            retval = InvertVec2(retval);
        }

        [MethodHook(typeof(offline.MergeDevice), "get_LStickVec", MethodHookType.Post)]
        public static void PostGetLStickVec(ref ulong retval)
        {
            if (!_invertActive)
                return;

            _mergeStickVecCount++;
            retval = InvertVec2(retval);
        }

        [MethodHook(typeof(offline.MergeDevice), "getKey", MethodHookType.Pre)]
        public static PreHookResult PreGetKey(Span<ulong> args)
        {
            // These counters rise even while inversion is off, because the active check is inside
            // RemapKeyboardArgs; the first dump after EnableInvert therefore includes earlier
            // calls.
            _mergeKeyCount++;
            // The key code sits at argument 1 for the MergeDevice key queries and at argument 2
            // for the KeyboardDevice queries below; the index picks which slot gets rewritten.
            return RemapKeyboardArgs(args, 1);
        }

        [MethodHook(typeof(offline.MergeDevice), "getKeyDown", MethodHookType.Pre)]
        public static PreHookResult PreGetKeyDown(Span<ulong> args)
        {
            _mergeKeyCount++;
            return RemapKeyboardArgs(args, 1);
        }

        [MethodHook(typeof(offline.MergeDevice), "getKeyUp", MethodHookType.Pre)]
        public static PreHookResult PreGetKeyUp(Span<ulong> args)
        {
            _mergeKeyCount++;
            return RemapKeyboardArgs(args, 1);
        }

        [MethodHook(typeof(via.hid.KeyboardDevice), "isDown", MethodHookType.Pre)]
        public static PreHookResult PreKeyboardIsDown(Span<ulong> args)
        {
            _keyboardDeviceCount++;
            // Same remap with the key at argument 2; all five KeyboardDevice queries share one
            // counter.
            return RemapKeyboardArgs(args, 2);
        }

        [MethodHook(typeof(via.hid.KeyboardDevice), "isTrigger", MethodHookType.Pre)]
        public static PreHookResult PreKeyboardIsTrigger(Span<ulong> args)
        {
            _keyboardDeviceCount++;
            return RemapKeyboardArgs(args, 2);
        }

        [MethodHook(typeof(via.hid.KeyboardDevice), "isRepeat", MethodHookType.Pre)]
        public static PreHookResult PreKeyboardIsRepeat(Span<ulong> args)
        {
            _keyboardDeviceCount++;
            return RemapKeyboardArgs(args, 2);
        }

        [MethodHook(typeof(via.hid.KeyboardDevice), "isChange", MethodHookType.Pre)]
        public static PreHookResult PreKeyboardIsChange(Span<ulong> args)
        {
            _keyboardDeviceCount++;
            return RemapKeyboardArgs(args, 2);
        }

        [MethodHook(typeof(via.hid.KeyboardDevice), "isRelease", MethodHookType.Pre)]
        public static PreHookResult PreKeyboardIsRelease(Span<ulong> args)
        {
            _keyboardDeviceCount++;
            return RemapKeyboardArgs(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "get_LStick", MethodHookType.Post)]
        public static void PostGetInputUnitLStick(ref ulong retval)
        {
            if (!_invertActive)
                return;

            _inputUnitLStickCount++;
            InvertAnalogStick(retval);
        }

        [MethodHook(typeof(offline.InputUnit), "getStick", MethodHookType.Post)]
        public static void PostGetInputUnitStick(ref ulong retval)
        {
            if (!_invertActive)
                return;

            _inputUnitGetStickCount++;
            InvertAnalogStick(retval);
        }

        /// <summary>
        /// These getters leave their value alone in a frame in which a stick was inverted in place,
        /// so that its fields are not inverted back.
        /// </summary>
        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_Axis", MethodHookType.Post)]
        public static void PostAnalogStickAxis(ref ulong retval)
        {
            // Returns early in any frame where any stick was changed in place, not only the stick
            // being read, so a field already negated in place is not negated again on read.
            if (!_invertActive || _invertedSticks.Count > 0)
                return;

            _analogAxisCount++;
            retval = InvertVec2(retval);
        }

        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_RawAxis", MethodHookType.Post)]
        public static void PostAnalogStickRawAxis(ref ulong retval)
        {
            if (!_invertActive || _invertedSticks.Count > 0)
                return;

            _analogRawAxisCount++;
            retval = InvertVec2(retval);
        }

        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_AxisOld", MethodHookType.Post)]
        public static void PostAnalogStickAxisOld(ref ulong retval)
        {
            if (!_invertActive || _invertedSticks.Count > 0)
                return;

            _analogAxisOldCount++;
            retval = InvertVec2(retval);
        }

        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_Angle", MethodHookType.Post)]
        public static void PostAnalogStickAngle(ref ulong retval)
        {
            // The angle getters do not check the in-place set because InvertAnalogStick never
            // writes angle fields, so the angle is turned by half a turn on every call.
            if (!_invertActive)
                return;

            _analogAngleCount++;
            if (!_loggedAnalogAngle)
            {
                _loggedAnalogAngle = true;
                // Reads the first angle seen, before it is changed, for the one-time log line.
                var angle = ReadFloat(retval);
                Logger.LogInfo($"InputHooks: sample stick angle={angle}");
            }
            retval = InvertAngle(retval);
        }

        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_AngleOld", MethodHookType.Post)]
        public static void PostAnalogStickAngleOld(ref ulong retval)
        {
            if (!_invertActive)
                return;

            _analogAngleOldCount++;
            retval = InvertAngle(retval);
        }

        [MethodHook(typeof(offline.InputSystem.AnalogStick), "get_Direction", MethodHookType.Post)]
        public static void PostAnalogStickDirection(ref ulong retval)
        {
            // Uses the packed-slot form of InvertVec3, which negates only the first two floats.
            if (!_invertActive || _invertedSticks.Count > 0)
                return;

            _analogDirectionCount++;
            retval = InvertVec3(retval);
        }

        [MethodHook(typeof(offline.InputUnit), "checkStickFront", MethodHookType.Pre)]
        public static PreHookResult PreCheckStickFront(Span<ulong> args)
        {
            // Rewriting the angle argument before the original method runs turns it by half a
            // turn, so the check is made against the opposite heading.
            return RemapAngleArg(args, 1);
        }

        [MethodHook(typeof(offline.InputUnit), "checkStickBack", MethodHookType.Pre)]
        public static PreHookResult PreCheckStickBack(Span<ulong> args)
        {
            return RemapAngleArg(args, 1);
        }

        [MethodHook(typeof(offline.InputUnit), "checkStickLeft", MethodHookType.Pre)]
        public static PreHookResult PreCheckStickLeft(Span<ulong> args)
        {
            return RemapAngleArg(args, 1);
        }

        [MethodHook(typeof(offline.InputUnit), "checkStickRight", MethodHookType.Pre)]
        public static PreHookResult PreCheckStickRight(Span<ulong> args)
        {
            return RemapAngleArg(args, 1);
        }

        [MethodHook(typeof(offline.InputUnit), "isFront", MethodHookType.Pre)]
        public static PreHookResult PreIsFront(Span<ulong> args)
        {
            // The is* and *Command checks carry their angle at argument 2 instead of 1.
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isBack", MethodHookType.Pre)]
        public static PreHookResult PreIsBack(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isLeft", MethodHookType.Pre)]
        public static PreHookResult PreIsLeft(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isRight", MethodHookType.Pre)]
        public static PreHookResult PreIsRight(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isFrontCommand", MethodHookType.Pre)]
        public static PreHookResult PreIsFrontCommand(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isBackCommand", MethodHookType.Pre)]
        public static PreHookResult PreIsBackCommand(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isLeftCommand", MethodHookType.Pre)]
        public static PreHookResult PreIsLeftCommand(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        [MethodHook(typeof(offline.InputUnit), "isRightCommand", MethodHookType.Pre)]
        public static PreHookResult PreIsRightCommand(Span<ulong> args)
        {
            return RemapAngleArg(args, 2);
        }

        /// <summary>
        /// Treats the slot as two 32-bit floats in machine byte order, with x in bytes 0 to 3 and y
        /// in bytes 4 to 7. Negating both mirrors the point through the origin, and 0 becomes -0.
        /// </summary>
        static ulong InvertVec2(ulong raw)
        {
            var bytes = BitConverter.GetBytes(raw);
            float x = BitConverter.ToSingle(bytes, 0);
            float y = BitConverter.ToSingle(bytes, 4);
            x = -x;
            y = -y;
            Buffer.BlockCopy(BitConverter.GetBytes(x), 0, bytes, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(y), 0, bytes, 4, 4);
            return BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// Only the first four bytes are read as a float; the upper four bytes pass through
        /// unchanged.
        /// </summary>
        static ulong InvertAngle(ulong raw)
        {
            var bytes = BitConverter.GetBytes(raw);
            float angle = BitConverter.ToSingle(bytes, 0);
            angle = InvertAngleValue(angle);
            Buffer.BlockCopy(BitConverter.GetBytes(angle), 0, bytes, 0, 4);
            return BitConverter.ToUInt64(bytes, 0);
        }

        static float InvertAngleValue(float angle)
        {
            // If angle > 6.5, it is in degrees (0-360), not radians.
            if (angle > 6.5f)
            {
                // Angle is in degrees, add 180 degrees
                angle += 180.0f;
                // In degrees, 270 becomes 450 and wraps to 90, and 180 becomes 360 and wraps to 0.
                // A true degree value of 6.5 or less falls into the radian branch below.
                if (angle >= 360.0f)
                    angle -= 360.0f;
                return angle;
            }
            else
            {
                // Angle is in radians, add half a turn
                angle += MathF.PI;
                // In radians, 1.0 becomes about 4.1416 and stays there, while 4.0 becomes about
                // 7.1416, which is above Tau (about 6.2832), and wraps to about 0.8584.
                if (angle > Math.Tau)
                    angle -= MathF.Tau;
                return angle;
            }
        }

        /// <summary>
        /// Only eight bytes exist in the slot, so only x and y are negated and nothing past y is
        /// read or written.
        /// </summary>
        static ulong InvertVec3(ulong raw)
        {
            var bytes = BitConverter.GetBytes(raw);
            float x = BitConverter.ToSingle(bytes, 0);
            float y = BitConverter.ToSingle(bytes, 4);
            x = -x;
            y = -y;
            Buffer.BlockCopy(BitConverter.GetBytes(x), 0, bytes, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(y), 0, bytes, 4, 4);
            return BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// Unlike InvertAngleValue, this always adds Pi, as if the argument were radians whatever
        /// its size. It always returns Continue, so the original method runs with the changed
        /// argument.
        /// </summary>
        static PreHookResult RemapAngleArg(Span<ulong> args, int angleIndex)
        {
            if (!_invertActive)
                return PreHookResult.Continue;

            if (angleIndex >= args.Length)
                return PreHookResult.Continue;

            float angle = ReadFloat(args[angleIndex]);
            if (!_loggedAngleArg)
            {
                _loggedAngleArg = true;
                Logger.LogInfo($"InputHooks: sample angle arg={angle}");
            }
            angle += MathF.PI;
            if (angle > Math.Tau)
                angle -= MathF.Tau;
            // WriteFloat puts the float's bits in the low 32 bits of the slot and zeroes the upper
            // 32 bits.
            args[angleIndex] = WriteFloat(angle);
            return PreHookResult.Continue;
        }

        static float ReadFloat(ulong raw)
        {
            var bytes = BitConverter.GetBytes(raw);
            return BitConverter.ToSingle(bytes, 0);
        }

        static ulong WriteFloat(float value)
        {
            var bytes = BitConverter.GetBytes(value);
            // The uint widens to ulong; for example, 1.0f has bits 0x3F800000 and becomes
            // 0x000000003F800000.
            return BitConverter.ToUInt32(bytes, 0);
        }

        static PreHookResult RemapKeyboardArgs(Span<ulong> args, int keyIndex)
        {
            if (!_invertActive)
                return PreHookResult.Continue;

            if (keyIndex >= args.Length)
                return PreHookResult.Continue;

            // Only the low 32 bits are kept as the key code. A code with no pair leaves the
            // argument untouched.
            int key = (int)args[keyIndex];
            if (!TryRemapKey(key, out var remapped))
                return PreHookResult.Continue;

            args[keyIndex] = (ulong)remapped;
            return PreHookResult.Continue;
        }

        /// <summary>
        /// rawStick is a managed object, so its fields are rewritten in place, once a frame, and the
        /// hook's return value is left as is.
        /// </summary>
        static void InvertAnalogStick(ulong rawStick)
        {
            // Turns the raw address into a managed object; a null result skips the stick without
            // recording it.
            var stick = ManagedObject.ToManagedObject(rawStick);
            // Add returns false for an address already in the set, so a second call between Ticks
            // returns before any field is touched.
            if (stick is null || !_invertedSticks.Add(rawStick))
                return;

            // The address is recorded before the writes, so a stick whose update throws is still
            // skipped until the next Tick. Fields already written before the throw stay inverted,
            // and the swallowed exception lets the game's getter return normally.
            try
            {
                var analog = stick.As<offline.InputSystem.AnalogStick>();
                // All four fields are read before any is written, then each is stored back negated
                // through the via.vec2 and via.vec3 overloads.
                var axis = analog.Axis;
                var raw = analog.RawAxis;
                var axisOld = analog.AxisOld;
                var dir = analog.Direction;

                analog.Axis = InvertVec2(axis);
                analog.RawAxis = InvertVec2(raw);
                analog.AxisOld = InvertVec2(axisOld);
                analog.Direction = InvertVec3(dir);
            }
            catch
            {
            }
        }

        static via.vec2 InvertVec2(via.vec2 source)
        {
            // Creates a new vec2 through ValueType.New and fills it with the negated components of
            // source.
            var inverted = REFrameworkNET.ValueType.New<via.vec2>();
            inverted.x = -source.x;
            inverted.y = -source.y;
            return inverted;
        }

        static via.vec3 InvertVec3(via.vec3 source)
        {
            // Unlike the packed-slot form, this negates x and y and keeps z.
            var inverted = REFrameworkNET.ValueType.New<via.vec3>();
            inverted.x = -source.x;
            inverted.y = -source.y;
            inverted.z = source.z;
            return inverted;
        }

        /// <summary>
        /// Swaps codes in pairs: each listed code maps to its partner and the partner maps back, so
        /// remapping twice gives the original. Any other code returns false, with remapped equal to
        /// the input.
        /// </summary>
        static bool TryRemapKey(int key, out int remapped)
        {
            remapped = key;
            switch (key)
            {
                case 0x57:
                    remapped = 0x53;
                    return true;
                case 0x53:
                    remapped = 0x57;
                    return true;
                case 0x41:
                    remapped = 0x44;
                    return true;
                case 0x44:
                    remapped = 0x41;
                    return true;
                case 0x26:
                    remapped = 0x28;
                    return true;
                case 0x28:
                    remapped = 0x26;
                    return true;
                case 0x25:
                    remapped = 0x27;
                    return true;
                case 0x27:
                    remapped = 0x25;
                    return true;
            }

            return false;
        }

    }
    
    /// <summary>
    /// Centralized logging control for the entire mod
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Starts true, so logging is on until SetEnabled(false); the private setter means only
        /// SetEnabled can change it.
        /// </summary>
        public static bool IsEnabled { get; private set; } = true;
        
        public static void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }
        
        public static void LogInfo(string message)
        {
            // Each level checks the flag before calling API, so while logging is disabled,
            // messages are dropped rather than kept for later.
            if (IsEnabled)
                API.LogInfo(message);
        }
        
        public static void LogWarning(string message)
        {
            if (IsEnabled)
                API.LogWarning(message);
        }
        
        public static void LogError(string message)
        {
            if (IsEnabled)
                API.LogError(message);
        }
    }
}
