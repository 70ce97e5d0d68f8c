using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrawFix.Tests
{
    /// <summary>
    /// Each test runs in a fresh folder made the current directory, where the services' Windows
    /// paths are plain names, with TEMP inside it and the AutoCAD stand-ins under the names the
    /// services look for.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected static readonly string AutoCADFolder = $@"C:\Program Files\Autodesk\AutoCAD {DateTime.Now.Year}";
        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly string? _previousTemp = Environment.GetEnvironmentVariable("TEMP");
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "drawfix-" + Guid.NewGuid().ToString("N"));

        protected Sandbox()
        {
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
        }

        protected static void InstallAutoCAD(params string[] programs)
        {
            Directory.CreateDirectory(AutoCADFolder);
            foreach (var (stub, name) in new[] { ("accoreconsole", "accoreconsole.exe"), ("acad", "Acad.exe") })
                if (Array.IndexOf(programs, stub) >= 0)
                    File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", stub), AutoCADFolder + @"\" + name);
        }

        protected string Drawing(string name, params string[] lines)
        {
            var path = Path.Combine(Root, "drawings", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
            return path;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDirectory);
            Environment.SetEnvironmentVariable("TEMP", _previousTemp);
            Directory.Delete(Root, recursive: true);
        }
    }

    /// <summary>Keeps every reported line in order, as the page's progress handler sees them.</summary>
    public sealed class Messages : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }
}
