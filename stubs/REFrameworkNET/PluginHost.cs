// Stand-in for REFramework.NET: the host's part. It holds the game's singletons and object
// addresses, loads a plug-in (entry point, per-frame callbacks, [MethodHook]s, exit point), and
// runs the hooks when the game stand-in calls a hooked method.
using System.Reflection;
using System.Runtime.CompilerServices;
using REFrameworkNET.Attributes;

namespace REFrameworkNET;

public delegate PreHookResult PreHook(Span<ulong> args);
public delegate void PostHook(ref ulong retval);

public static class PluginHost
{
    private static readonly Dictionary<string, object> ManagedSingletons = new();
    private static readonly Dictionary<string, object> NativeSingletons = new();
    private static readonly Dictionary<ulong, object> Objects = new();
    private static readonly ConditionalWeakTable<object, object> Addresses = new();
    private static readonly Dictionary<(Type, string), List<PreHook>> PreHooks = new();
    private static readonly Dictionary<(Type, string), List<PostHook>> PostHooks = new();
    private static readonly List<MethodInfo> FrameCallbacks = new();
    private static readonly List<MethodInfo> ExitPoints = new();
    private static ulong _nextAddress = 0x10000;

    /// <summary>Where API.LogInfo/LogWarning/LogError write; nothing by default.</summary>
    public static TextWriter Log { get; set; } = TextWriter.Null;

    public static void RegisterSingleton(string name, object instance, bool native = false) =>
        (native ? NativeSingletons : ManagedSingletons)[name] = instance;

    public static void ClearSingletons()
    {
        ManagedSingletons.Clear();
        NativeSingletons.Clear();
    }

    internal static object Singleton(string name, bool native) =>
        (native ? NativeSingletons : ManagedSingletons).TryGetValue(name, out var instance) ? instance : null;

    /// <summary>The address under which hooks and ToManagedObject see a game object.</summary>
    public static ulong AddressOf(object instance)
    {
        lock (Objects)
        {
            if (Addresses.TryGetValue(instance, out var known))
                return (ulong)known;
            var address = _nextAddress += 0x10;
            Objects[address] = instance;
            Addresses.Add(instance, address);
            return address;
        }
    }

    internal static object ObjectAt(ulong address)
    {
        lock (Objects)
            return Objects.TryGetValue(address, out var instance) ? instance : null;
    }

    /// <summary>Registers the plug-in's hooks and callbacks, then calls its entry points.</summary>
    public static void Load(Assembly plugin)
    {
        var methods = plugin.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            .ToList();
        foreach (var method in methods)
        {
            foreach (var hook in method.GetCustomAttributes<MethodHookAttribute>())
            {
                var key = (hook.DeclaringType, hook.MethodName);
                if (hook.HookType == MethodHookType.Pre)
                    Add(PreHooks, key, method.CreateDelegate<PreHook>());
                else
                    Add(PostHooks, key, method.CreateDelegate<PostHook>());
            }
            if (method.GetCustomAttribute<CallbackAttribute>() != null)
                FrameCallbacks.Add(method);
            if (method.GetCustomAttribute<PluginExitPoint>() != null)
                ExitPoints.Add(method);
        }
        foreach (var entry in methods.Where(m => m.GetCustomAttribute<PluginEntryPoint>() != null))
            entry.Invoke(null, null);
    }

    /// <summary>One game frame: every per-frame callback of the loaded plug-in.</summary>
    public static void Frame()
    {
        foreach (var callback in FrameCallbacks)
            callback.Invoke(null, null);
    }

    public static void Unload()
    {
        foreach (var exit in ExitPoints)
            exit.Invoke(null, null);
        PreHooks.Clear();
        PostHooks.Clear();
        FrameCallbacks.Clear();
        ExitPoints.Clear();
    }

    /// <summary>Called by a hooked game method before it runs; Skip from any hook skips it.</summary>
    public static PreHookResult RunPre(Type type, string method, Span<ulong> args)
    {
        var result = PreHookResult.Continue;
        if (PreHooks.TryGetValue((type, method), out var hooks))
            foreach (var hook in hooks)
                if (hook(args) == PreHookResult.Skip)
                    result = PreHookResult.Skip;
        return result;
    }

    /// <summary>Called by a hooked game method after it ran, with its packed return value.</summary>
    public static ulong RunPost(Type type, string method, ulong retval)
    {
        if (PostHooks.TryGetValue((type, method), out var hooks))
            foreach (var hook in hooks)
                hook(ref retval);
        return retval;
    }

    private static void Add<T>(Dictionary<(Type, string), List<T>> table, (Type, string) key, T hook)
    {
        if (!table.TryGetValue(key, out var list))
            table[key] = list = new List<T>();
        list.Add(hook);
    }
}
