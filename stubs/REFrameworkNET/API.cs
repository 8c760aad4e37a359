// Stand-in for REFramework.NET: the API class, the hook and callback attributes, and PreHookResult.
using System.IO;

namespace REFrameworkNET
{
    public static class API
    {
        public static ManagedObject GetManagedSingleton(string name) =>
            PluginHost.Singleton(name, native: false) is { } target ? ManagedObject.Wrap(target) : null;

        public static NativeObject GetNativeSingleton(string name) =>
            PluginHost.Singleton(name, native: true) is { } target
                ? new NativeObject(PluginHost.AddressOf(target), TypeDefinition.Of(target.GetType()))
                : null;

        public static TDB GetTDB() => TDB.Get();

        public static void LogInfo(string message) => PluginHost.Log.WriteLine($"[info] {message}");
        public static void LogWarning(string message) => PluginHost.Log.WriteLine($"[warning] {message}");
        public static void LogError(string message) => PluginHost.Log.WriteLine($"[error] {message}");
    }

    public enum PreHookResult
    {
        Continue,
        Skip
    }
}

namespace REFrameworkNET.Attributes
{
    public enum MethodHookType
    {
        Pre,
        Post
    }

    /// <summary>Runs the static method before (Span&lt;ulong&gt; args) or after (ref ulong retval) the game's method.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MethodHookAttribute : Attribute
    {
        public MethodHookAttribute(Type declaringType, string methodName, MethodHookType hookType)
        {
            DeclaringType = declaringType;
            MethodName = methodName;
            HookType = hookType;
        }

        public Type DeclaringType { get; }
        public string MethodName { get; }
        public MethodHookType HookType { get; }
    }

    /// <summary>The static method REFramework.NET calls once when it loads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PluginEntryPoint : Attribute
    {
    }

    /// <summary>The static method REFramework.NET calls when it unloads the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PluginExitPoint : Attribute
    {
    }

    public enum CallbackType
    {
        Pre,
        Post
    }

    /// <summary>A static method REFramework.NET calls at the given point of every frame.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CallbackAttribute : Attribute
    {
        public CallbackAttribute(Type callback, CallbackType type)
        {
            Callback = callback;
            Type = type;
        }

        public Type Callback { get; }
        public CallbackType Type { get; }
    }
}

namespace REFrameworkNET.Callbacks
{
    /// <summary>The game's per-frame behaviour update.</summary>
    public sealed class UpdateBehavior
    {
    }
}
