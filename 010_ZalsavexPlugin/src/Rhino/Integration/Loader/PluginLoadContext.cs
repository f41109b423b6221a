using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

#nullable disable
namespace Zalsavex.Plugin.Rhino.Integration.Loader;

// Plugin load context; one instance per plugin directory.
// Shared host assemblies (RhinoCommon, Eto) are resolved from the default context.
// Plugin-specific assemblies are loaded in isolation.
sealed class PluginLoadContext : AssemblyLoadContext
{
    // Assemblies that must come from the default context.
    static readonly HashSet<string> SharedAssemblyNames = new(StringComparer.Ordinal)
    {
        "RhinoCommon",
        "Rhino.UI",
        "RhinoWindows",
        "Eto",
        "Eto.Wpf"
    };

    // Keyed by plugin directory so all plugin assemblies share one context.
    static readonly Dictionary<string, PluginLoadContext> DependenciesProviders = new(capacity: 1);

    const BindingFlags MethodSearchFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    readonly AssemblyDependencyResolver resolver;

    PluginLoadContext(Type type, string contextName)
        : base(contextName, isCollectible: false)
    {
        resolver = new(type.Assembly.Location);
    }

    /// <summary>
    /// Shared host assemblies return null so the default context supplies them; with a second copy,
    /// types such as Command would not match Rhino's.
    /// </summary>
    protected override Assembly Load(AssemblyName assemblyName)
    {
        if (assemblyName.Name != null && SharedAssemblyNames.Contains(assemblyName.Name))
            return null; // fall back to the default context

        string path = resolver.ResolveAssemblyToPath(assemblyName);
        // Null lets the runtime fall back to the default context for assemblies the plugin's deps
        // file does not list.
        return path == null ? null : LoadFromAssemblyPath(path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Zero means not handled here, so the runtime uses its default native library search.
        return path == null ? 0 : LoadUnmanagedDllFromPath(path);
    }

    /// <summary>
    /// Not locked; it assumes calls come from a single thread during plugin load.
    /// </summary>
    public static PluginLoadContext GetDependenciesProvider(Type type)
    {
        string directory = Path.GetDirectoryName(type.Assembly.Location);
        if (DependenciesProviders.TryGetValue(directory, out PluginLoadContext provider))
            return provider;

        string name = type.Assembly.GetName().Name;
        // The context is named after the assembly of the first type seen from that directory.
        provider = new(type, name);
        DependenciesProviders.Add(directory, provider);
        return provider;
    }

    // Returns true when the type's assembly is loaded in a plugin load context.
    public static bool CheckAccess(Type type) => AssemblyLoadContext.GetLoadContext(type.Assembly) is PluginLoadContext;

    // Creates an instance without running its constructor.
    public object CreateInstance(Type type)
        => RuntimeHelpers.GetUninitializedObject(
            LoadFromAssemblyPath(type.Assembly.Location).GetType(type.FullName, throwOnError: true));

    public static object Invoke(object instance, string methodName, Type[] parameterTypes, object[] arguments)
    {
        Type type = instance.GetType();
        // Matches on exact parameter types across public and non-public instance members, so the
        // protected template overrides are found.
        MethodInfo method = type.GetMethod(methodName, MethodSearchFlags, binder: null, parameterTypes, modifiers: null)
                            ?? throw new MissingMethodException(type.FullName, methodName);
        // Exceptions thrown by the target come back wrapped in TargetInvocationException.
        return method.Invoke(instance, arguments);
    }
}
