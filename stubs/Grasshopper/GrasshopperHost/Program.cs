// Stand-in for Grasshopper loading a plug-in and solving a component (does Grasshopper's part and no more): loads the
// plug-in assembly (GH_AssemblyInfo, GH_AssemblyPriority.PriorityLoad, its components), lists the components, and
// solves one with the inputs given, printing its outputs, message and runtime messages.
// Start: dotnet run --project stubs/Grasshopper/GrasshopperHost -- <plug-in .gha/.dll> [command]
// Without a command it reads commands from standard input, one a line (see Help).
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;

namespace Grasshopper.StandIn.Host
{
    internal static class Program
    {
        private const string Help =
            "commands:\n" +
            "  list                                   list the loaded components with their inputs and outputs\n" +
            "  solve <component> [<input>=<value>]... solve a component (name, nickname or guid); an input given twice is a list\n" +
            "      <value>: plain text (text, numbers, true/false), @<type full name>{json} for an object of that type (as a\n" +
            "      script component would hand in), or $<n>.<output> for the items of output <output> of solve number <n>\n" +
            "  quit";

        private static int Main(string[] args)
        {
            var path = args.FirstOrDefault();
            if (path == null || !System.IO.File.Exists(path))
            {
                Console.Error.WriteLine("usage: GrasshopperHost <plug-in .gha/.dll> [command]");
                return 2;
            }

            var session = new HostSession();
            try
            {
                session.Load(path, Console.Out);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error: loading failed: {exception.GetBaseException().GetType().Name}: {exception.GetBaseException().Message}");
                return 1;
            }

            if (args.Length > 1)
            {
                return session.Execute(args.Skip(1).ToList(), Console.Out) ? 0 : 1;
            }

            Console.WriteLine("Type \"help\" for commands.");
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = CommandLine.Split(line);
                if (words.Count == 0)
                {
                    continue;
                }

                if (words[0] == "quit")
                {
                    break;
                }

                if (words[0] == "help")
                {
                    Console.WriteLine(Help);
                    continue;
                }

                session.Execute(words, Console.Out);
            }

            return 0;
        }
    }
}
