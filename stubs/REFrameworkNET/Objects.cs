// Stand-in for REFramework.NET: the object model the plug-in calls (UnifiedObject, ManagedObject,
// NativeObject, ValueType, TypeDefinition, Method, TDB). A ManagedObject wraps a plain .NET object
// of the game stand-in and reaches its members by reflection, as the real one reaches the game's.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace REFrameworkNET;

public class UnifiedObject
{
    internal virtual object Target => this;

    /// <summary>Calls the public method of that name; a method the object lacks throws.</summary>
    public object Call(string methodName, params object[] args)
    {
        var target = Target ?? throw new NullReferenceException($"{methodName} called on a null object");
        return Reflect.Invoke(target.GetType(), target, methodName, args ?? new object[1]);
    }

    /// <summary>Reads the field or property of that name (backing fields included), or null.</summary>
    public object GetField(string name)
    {
        var target = Target;
        var member = target == null ? null : Reflect.FindMember(target.GetType(), name);
        return member switch
        {
            FieldInfo f => Reflect.Wrap(f.GetValue(target)),
            PropertyInfo p => Reflect.Wrap(p.GetValue(target)),
            _ => null
        };
    }

    public virtual TypeDefinition GetTypeDefinition() => Target == null ? null : TypeDefinition.Of(Target.GetType());

    public T As<T>() => (T)Target;
}

public class ManagedObject : UnifiedObject
{
    private static readonly ConditionalWeakTable<object, ManagedObject> Wrappers = new();
    private readonly object _target;

    private ManagedObject(object target) => _target = target;

    internal override object Target => _target;

    /// <summary>The same game object always gives the same wrapper.</summary>
    internal static ManagedObject Wrap(object target) => Wrappers.GetValue(target, t => new ManagedObject(t));

    /// <summary>
    /// Only addresses handed out by PluginHost.AddressOf resolve in this stub, and any other
    /// address gives null. REFramework.NET instead takes the address as a pointer to a managed
    /// object in the game's memory.
    /// </summary>
    public static ManagedObject ToManagedObject(ulong address)
    {
        var target = PluginHost.ObjectAt(address);
        return target == null ? null : Wrap(target);
    }
}

public class NativeObject : UnifiedObject
{
    private readonly object _target;
    private readonly TypeDefinition _type;

    public NativeObject(ulong address, TypeDefinition type)
    {
        _target = PluginHost.ObjectAt(address);
        _type = type;
    }

    internal override object Target => _target;

    public override TypeDefinition GetTypeDefinition() => _type;
}

/// <summary>A game value type; the game stand-in's vectors derive from it.</summary>
public class ValueType : UnifiedObject
{
    public static T New<T>() where T : ValueType, new() => new T();
}

public class TypeDefinition
{
    private static readonly ConditionalWeakTable<Type, TypeDefinition> Cache = new();
    internal readonly Type Type;

    private TypeDefinition(Type type) => Type = type;

    internal static TypeDefinition Of(Type type) => Cache.GetValue(type, t => new TypeDefinition(t));

    public string Name => Type.Name;
    public string FullName => Type.FullName;

    public IEnumerable<Method> Methods => Reflect.PublicMethods(Type).Select(m => new Method(m));

    /// <summary>Takes a plain name or the "name(argType,...)" form; null when the type lacks it.</summary>
    public Method FindMethod(string name)
    {
        var open = name.IndexOf('(');
        var plain = open < 0 ? name : name[..open];
        string[] argTypes = open < 0 ? null : name[(open + 1)..].TrimEnd(')').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var method = Reflect.PublicMethods(Type).FirstOrDefault(m => m.Name == plain
            && (argTypes == null || m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(argTypes)));
        return method == null ? null : new Method(method);
    }

    /// <summary>
    /// Returns the reflection FieldInfo or PropertyInfo, or null, where REFramework.NET returns its
    /// own Field type.
    /// </summary>
    public object FindField(string name) => Reflect.FindMember(Type, name);
}

public class Method
{
    private readonly MethodInfo _method;

    internal Method(MethodInfo method) => _method = method;

    public string Name => _method.Name;

    public object Invoke(object obj, object[] args)
    {
        var target = obj is UnifiedObject unified ? unified.Target : obj;
        return Reflect.Invoke(_method.DeclaringType, target, _method.Name, args ?? Array.Empty<object>(), _method.IsStatic);
    }
}

public class TDB
{
    private static readonly TDB Instance = new();

    public static TDB Get() => Instance;

    /// <summary>
    /// REFramework.NET looks the name up in the game's type database. This stub instead searches
    /// every .NET assembly loaded in the process, so a name resolves only when a class of that full
    /// name is loaded.
    /// </summary>
    public TypeDefinition FindType(string name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(name, false);
            if (type != null)
                return TypeDefinition.Of(type);
        }
        return null;
    }
}

internal static class Reflect
{
    internal static IEnumerable<MethodInfo> PublicMethods(Type type) =>
        type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

    internal static MemberInfo FindMember(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            var member = (MemberInfo)t.GetField(name, flags) ?? t.GetProperty(name, flags);
            if (member != null)
                return member;
        }
        return null;
    }

    internal static object Invoke(Type type, object target, string name, object[] args, bool isStatic = false)
    {
        foreach (var method in PublicMethods(type).Where(m => m.Name == name && m.GetParameters().Length == args.Length))
        {
            if (method.IsStatic != (isStatic || target == null) || !TryConvertArgs(method.GetParameters(), args, out var converted))
                continue;
            try
            {
                return Wrap(method.Invoke(method.IsStatic ? null : target, converted));
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
        throw new MissingMethodException(type.FullName, name);
    }

    private static bool TryConvertArgs(ParameterInfo[] parameters, object[] args, out object[] converted)
    {
        converted = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            var wanted = parameters[i].ParameterType;
            var arg = args[i] is ManagedObject managed ? managed.Target : args[i];
            if (arg == null)
                converted[i] = wanted.IsValueType ? Activator.CreateInstance(wanted) : null;
            else if (wanted.IsInstanceOfType(arg))
                converted[i] = arg;
            else if (arg is IConvertible && wanted.IsEnum)
                converted[i] = Enum.ToObject(wanted, Convert.ToInt64(arg));
            else if (arg is IConvertible && (wanted.IsPrimitive || wanted.IsEnum || wanted == typeof(string)))
                converted[i] = Convert.ChangeType(arg, wanted);
            else
                return false;
        }
        return true;
    }

    /// <summary>Numbers, text and game value types pass as they are; other objects come back wrapped.</summary>
    internal static object Wrap(object value) => value switch
    {
        null => null,
        UnifiedObject or string or Enum => value,
        _ when value.GetType().IsPrimitive => value,
        _ => ManagedObject.Wrap(value)
    };
}
