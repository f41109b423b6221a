/*
 * Redirects assembly resolution for the current AppDomain to a handler that reuses already-loaded
 * assemblies and otherwise probes the plugin's directory and a sibling SHAREDITEMS folder. With
 * detachOthers, the constructor saves and clears the existing AssemblyResolve handlers through
 * reflection, using either a static field on AssemblyLoadContext or an instance field on the
 * AppDomain type, so that only this handler runs. Dispose writes the saved handlers back. Without
 * detachOthers, the handler is simply added and later removed. Dispose each instance once to undo
 * its constructor.
 */
using System.Reflection;
using static System.IO.Path;

// ReSharper disable PartialTypeWithSinglePart

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// A Resolver for resolving the assembly
/// </summary>
public class AssemblyResolver : IDisposable
{
    /// <summary>
    /// Selects which private field holds the handlers: AssemblyLoadContext's static AssemblyResolve
    /// when true, the AppDomain's _AssemblyResolve when false.
    /// </summary>
    private readonly bool isDetachNetCore;

    private readonly bool isDetachOthers;
    /// <summary>
    /// Holds the saved handler delegate. It stays null when no backup was taken or when no handlers
    /// existed.
    /// </summary>
    private object domainResolvers;
    /// <summary>
    /// Only BackupAndSubscribe sets this. Without detaching, OnAssemblyResolve probes the folder of
    /// this class's own assembly instead.
    /// </summary>
    private string moduleDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyResolver" /> class.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="detachOthers">if set to <c>true</c> [detach others].</param>
    /// <param name="detachNetCore">if set to <c>true</c> [detach NetCore].</param>
    public AssemblyResolver(Type type, bool detachOthers, bool detachNetCore)
    {
        isDetachOthers = detachOthers;
        isDetachNetCore = detachNetCore;
        if (isDetachOthers)
        {
            BackupAndSubscribe(type);
        }
        else
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyResolver" /> class.
    /// </summary>
    public AssemblyResolver()
        : this(typeof(AssemblyResolver), false, false)
    {
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (isDetachOthers)
            RestoreAndUnsubscribe();
        else
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        GC.SuppressFinalize(this);
    }

    private void BackupAndSubscribe(Type type)
    {
        if (domainResolvers is not null)
        {
            return;
        }

        // Modules without a file path report this name and have no directory to probe, so nothing
        // is detached and no handler is added.
        if (type.Module.FullyQualifiedName == "<Unknown>")
            return;

        object? assemblyResolve = default;
        if (isDetachNetCore)
            try
            {
                var assemblyLoadContextType = Type.GetType("System.Runtime.Loader.AssemblyLoadContext");
                var assemblyResolveProperty = assemblyLoadContextType.GetField("AssemblyResolve",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                assemblyResolve = assemblyResolveProperty.GetValue(null);
                // Clearing the field drops every existing handler at once, so the handler added
                // below becomes the only one.
                assemblyResolveProperty.SetValue(null, null);
            }
            catch
            {
            }
        else
        {
            var eventHandlerField =
                AppDomain.CurrentDomain.GetType().GetField("_AssemblyResolve",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            assemblyResolve = eventHandlerField.GetValue(AppDomain.CurrentDomain);
            eventHandlerField.SetValue(AppDomain.CurrentDomain, null);
        }

        domainResolvers = assemblyResolve;
        moduleDirectory = GetDirectoryName(type.Module.FullyQualifiedName);

        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    private void RestoreAndUnsubscribe()
    {
        if (domainResolvers is null)
        {
            // Nothing was saved, so at most this instance's own handler needs removing. Removing a
            // handler that was never added does nothing.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            return;
        }

        // Writing the saved delegate back replaces the whole invocation list, which also drops
        // OnAssemblyResolve, so these branches need no separate unsubscribe.
        if (isDetachNetCore)
            try
            {
                var assemblyLoadContextType = Type.GetType("System.Runtime.Loader.AssemblyLoadContext");
                assemblyLoadContextType.GetField("AssemblyResolve",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .SetValue(null, domainResolvers);
            }
            catch
            {
            }
        else
            AppDomain.CurrentDomain.GetType().GetField("_AssemblyResolve",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .SetValue(AppDomain.CurrentDomain, domainResolvers);

        domainResolvers = null;
        moduleDirectory = null;
    }

    private Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        var requestedAssemblyName = new AssemblyName(args.Name);
        // An assembly already loaded in the domain that satisfies the reference is returned, so no
        // second copy is loaded from disk.
        var result = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(asm =>
            AssemblyName.ReferenceMatchesDefinition(asm.GetName(), requestedAssemblyName));
        if (result != null)
            return result;

        var directory = moduleDirectory ?? GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
        var path = Combine(directory, requestedAssemblyName.Name + ".dll");
        if (File.Exists(path))
            return Assembly.LoadFrom(path);

        // Example: with the module in a Plugin folder and a request for Foo, the handler checks
        // Plugin\Foo.dll first, then Plugin\..\SHAREDITEMS\Foo.dll.
        path = Combine(Combine(directory, "..", "SHAREDITEMS"), requestedAssemblyName.Name + ".dll");
        if (File.Exists(path))
            return Assembly.LoadFrom(path);

        return null;
    }
}
