/*
 * Runs the plugin's lifecycle only inside a process named Rhino. Each Rhino PlugIn override first
 * checks the host, then passes the work through a private Core wrapper to an abstract hook that a
 * subclass implements. The hooks cover command creation, load, shutdown and document write/read.
 * In another host, loading writes a message to the command line and returns ErrorShowDialog, while
 * the other overrides skip their hook. The document overrides call the base implementation before
 * that check. Load and shutdown run their hooks while an AssemblyResolver instance is in scope.
 */
using Zalsavex.Plugin.Core.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Runtime;
using System;
using System.Runtime.CompilerServices;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Rhino.Utilities;

namespace Zalsavex.Plugin.Rhino.Integration
{
    public abstract class PluginApplicationBase : PlugIn
    {
        protected override void CreateCommands()
        {
            // Outside a Rhino process nothing is registered, so none of the subclass's commands
            // become available.
            if (IsNotRhinoHost())
            {
                return;
            }

            foreach (var command in CreateCommandsCore())
            {
                RegisterCommand(command);
            }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            if (IsNotRhinoHost())
            {
                ReportUnsupportedHost();
                // The error code is returned only after ReportUnsupportedHost has written its
                // message to the command line.
                return LoadReturnCode.ErrorShowDialog;
            }

            return LoadCore();
        }

        protected override void OnShutdown()
        {
            if (IsNotRhinoHost())
            {
                return;
            }

            ShutdownCore();
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options) // supress plugin SDK code of opening binary writer
        {
            // dummy override needed because in PlugIn.WriteDocument method, 
            //   BinaryArchiveWriter archive = new BinaryArchiveWriter() is called before this method and
            //   archive.Create(stream) is expected after archive = new BinaryArchiveWriter()
            //   see RH-65687 for more information
            return true;
        }

        protected override void WriteDocument(RhinoDoc rhinoDoc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            // The base call comes before the host check, so it runs in every host; only the
            // subclass hook is skipped outside Rhino.
            base.WriteDocument(rhinoDoc, archive, options);

            if (IsNotRhinoHost())
            {
                return;
            }

            WriteDocumentCore(rhinoDoc, archive);
        }

        protected override void ReadDocument(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
        {
            base.ReadDocument(rhinoDoc, archive, options);

            if (IsNotRhinoHost())
            {
                return;
            }

            ReadDocumentCore(rhinoDoc, archive, options);
        }

        protected abstract Command[] CreatePluginCommands();

        private Command[] CreateCommandsCore()
        {
            return CreatePluginCommands();
        }

        protected abstract LoadReturnCode LoadPlugin(PlugIn plugIn);

        private LoadReturnCode LoadCore()
        {
            // The resolver exists only while LoadPlugin runs and is disposed when it returns or
            // throws. Its last argument is the result of RunningInNetCore.
            using (new AssemblyResolver(GetType(), true, RhinoCompatibilityLayer.RunningInNetCore()))
            {
                return LoadPlugin(this);
            }
        }

        protected abstract void ShutdownPlugin();

        private void ShutdownCore()
        {
            // Shutdown uses the same resolver scope as load, so ShutdownPlugin runs under the same
            // conditions as LoadPlugin.
            using (new AssemblyResolver(GetType(), true, RhinoCompatibilityLayer.RunningInNetCore()))
            {
                ShutdownPlugin();
            }
        }

        protected abstract void WritePluginDocument(RhinoDoc rhinoDoc, BinaryArchiveWriter archive);

        private void WriteDocumentCore(RhinoDoc rhinoDoc, BinaryArchiveWriter archive)
        {
            WritePluginDocument(rhinoDoc, archive);
        }

        protected abstract void ReadPluginDocument(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options);

        private void ReadDocumentCore(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
        {
            ReadPluginDocument(rhinoDoc, archive, options);
        }

        private static bool IsNotRhinoHost()
        {
            HostUtils.GetCurrentProcessInfo(out var processName, out _);
            // The comparison is culture-invariant and ignores case, so a process named RHINO or
            // rhino also counts as the Rhino host.
            return !processName.Equals("Rhino", StringComparison.InvariantCultureIgnoreCase);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] // Without `NoInlining` coverage for `IsNotRhinoHost` always adds 1 line.
        private static void ReportUnsupportedHost()
        {
            RhinoApp.WriteLine(UIStrings.UserMessage_PluginHostIsNotSupported);
        }
    }
}
