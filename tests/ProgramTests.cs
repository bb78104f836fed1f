/*
 * Exercises the CustomActions program end to end by invoking its entry point through reflection
 * with Install or Uninstall arguments, against registry keys under HKLM Software\Mozilla and
 * temporary folders. Each test registers folders as Plugins values, runs the program, then reads
 * npwimob.dll back from those folders to see whether it was copied, overwritten or deleted. The
 * static constructor points Mono's registry at a fresh temp folder before any registry access.
 * Each instance clears the Mozilla key and builds a source folder holding the new plugin, and
 * Dispose removes the temp folders.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32;
using Xunit;

namespace Evsalin.Client.Install.CustomActions.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string PLUGIN_FILENAME = "npwimob.dll";
        private readonly string root;
        private readonly string source;

        static ProgramTests()
        {
            // Mono keeps HKLM in files under this folder; it must be set before the first registry call.
            string registry = Path.Combine(Path.GetTempPath(), "customactions-registry-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public ProgramTests()
        {
            // xUnit creates a new instance for each test, so removing the key here stops
            // registrations leaking between tests; the false argument means it does not throw when
            // the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Mozilla", false);
            root = Path.Combine(Path.GetTempPath(), "customactions-" + Guid.NewGuid());
            source = Folder("source");
            File.WriteAllText(Path.Combine(source, PLUGIN_FILENAME), "new plugin");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        private static void Register(string subKey, string plugins)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Mozilla\\" + subKey))
            {
                key.SetValue("Plugins", plugins);
            }
        }

        private static void Run(params string[] args)
        {
            // Gives the program a single empty line on standard input so any console read returns
            // at once instead of waiting.
            Console.SetIn(new StringReader(Environment.NewLine));
            Assembly.Load("CustomActions").EntryPoint.Invoke(null, new object[] { args });
        }

        private static string Plugin(string folder)
        {
            string path = Path.Combine(folder, PLUGIN_FILENAME);
            // Null stands for an absent file, letting asserts tell a missing plugin from one with
            // empty content.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void InstallCopiesIntoEachExtensionPluginsFolder()
        {
            string a = Folder("a"), b = Folder("b"), c = Folder("c");
            File.WriteAllText(Path.Combine(b, PLUGIN_FILENAME), "old plugin");
            Register("Mozilla Firefox 3.6\\extensions", a);
            Register("Mozilla Firefox 4.0\\Extensions", b);
            // The plugin should reach only the folders under keys ending in extensions, whether or
            // not the name is capitalised, so the folder under Main must stay empty.
            Register("Mozilla Firefox 4.0\\Main", c);

            Run("Install", source);

            Assert.Equal("new plugin", Plugin(a));
            Assert.Equal("new plugin", Plugin(b));
            Assert.Null(Plugin(c));
        }

        [Fact]
        public void UninstallDeletesFromEachPluginsFolder()
        {
            string a = Folder("a"), b = Folder("b");
            Register("Mozilla Firefox 3.6\\extensions", a);
            Register("Mozilla Firefox 4.0\\Extensions", b);
            Run("Install", source);

            Run("Uninstall");

            Assert.Null(Plugin(a));
            Assert.Null(Plugin(b));
            Assert.Equal("new plugin", Plugin(source));
        }

        [Fact]
        public void InstallJoinsFolderArgumentsAndSkipsShow()
        {
            string spaced = Folder("plugin source");
            File.Copy(Path.Combine(source, PLUGIN_FILENAME), Path.Combine(spaced, PLUGIN_FILENAME));
            string a = Folder("a");
            Register("Mozilla Firefox 3.6\\extensions", a);

            // The first two arguments joined with a space give the "plugin source" folder, so the
            // copy only succeeds if the program rejoins the arguments and drops the trailing show.
            Run("Install", Path.Combine(root, "plugin"), "source", "show");

            Assert.Equal("new plugin", Plugin(a));
        }

        [Fact]
        public void EmptyPluginsValueOrNoMozillaKeyChangesNothingElse()
        {
            string a = Folder("a");
            Register("Mozilla Firefox 3.6\\extensions", "");
            Register("Mozilla Firefox 4.0\\Extensions", a);
            Run("Install", source);
            Assert.Equal("new plugin", Plugin(a));

            // With the Mozilla key gone, neither Install nor Uninstall may touch folder a or the
            // source.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Mozilla", false);
            Run("Install", source);
            Run("Uninstall");
            Assert.Equal("new plugin", Plugin(a));
            Assert.Equal("new plugin", Plugin(source));
        }
    }
}
