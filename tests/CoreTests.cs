/*
 * Tests run Core.Uninstall against a throwaway temp folder, with HOME and the XDG variables
 * pointed inside it so the user's data folders resolve there. xUnit builds a new instance for each
 * test: the constructor redirects the variables, and Dispose restores them and the working
 * directory before deleting temp. Run turns the done callback into a returned message. The tests
 * cover the core loaded from the resource embedded in WiFreeRemoval.exe, ending a WiFree process
 * and deleting its folder, and reporting a folder that cannot be removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using Xunit;

namespace WiFreeRemoval.Tests
{
    // One class, so that no two calls of Uninstall run at once: they share the environment
    // and the machine's processes.
    public class CoreTests : IDisposable
    {
        static readonly string[] homeVariables = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// the redirect; an unset variable saves null, which Dispose passes back to remove the
        /// variable.
        /// </summary>
        readonly string[] savedHome = Array.ConvertAll(homeVariables, Environment.GetEnvironmentVariable);
        readonly string temp = Directory.CreateTempSubdirectory("wfr").FullName;
        readonly string savedDirectory = Directory.GetCurrentDirectory();

        public CoreTests()
        {
            // The user's data folders live under temp for each test.
            foreach (string name in homeVariables)
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(temp, name)).FullName);
        }

        public void Dispose()
        {
            // This comes before deleting temp, since a test may leave the working directory inside
            // it.
            Directory.SetCurrentDirectory(savedDirectory);
            for (int i = 0; i < homeVariables.Length; i++)
                Environment.SetEnvironmentVariable(homeVariables[i], savedHome[i]);
            Directory.Delete(temp, true);
        }

        static string Run(Action<Action<string>> uninstall)
        {
            var result = new TaskCompletionSource<string>();
            uninstall(result.SetResult);
            // On timeout, Wait returns false, so a missing callback fails the test rather than
            // hanging it.
            Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)), "no callback");
            return result.Task.Result;
        }

        static string LeftoverFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WiFree");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "settings.ini"), "x");
            return folder;
        }

        [Fact]
        public void StartLoadsEmbeddedCoreAndUninstallsNothing()
        {
            Assembly exe = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WiFreeRemoval.exe"));
            // The core assembly is stored in the exe's resources as a byte array named WFRCore.
            var bytes = (byte[])new ResourceManager("WiFreeRemoval.Properties.Resources", exe).GetObject("WFRCore");
            MethodInfo uninstall = Assembly.Load(bytes).GetType("WFRCore.Core").GetMethod("Uninstall");

            Assert.Null(Run(done => uninstall.Invoke(null, new object[] { done })));
        }

        [Fact]
        public void UninstallEndsProcessesAndDeletesFolders()
        {
            string exe = Path.Combine(temp, "HOME", "WiFree");
            // A copy of sleep named WiFree is found by GetProcessesByName and holds running for 60
            // seconds unless killed.
            File.Copy("/bin/sleep", exe);
            using Process process = Process.Start(exe, "60");
            string folder = LeftoverFolder();
            // Program Files is "" here: combined with "WiFree" it would name this folder.
            Directory.SetCurrentDirectory(temp);
            string working = Directory.CreateDirectory("WiFree").FullName;

            Assert.Null(Run(WFRCore.Core.Uninstall));
            Assert.True(process.HasExited);
            Assert.False(Directory.Exists(folder));
            Assert.True(Directory.Exists(working));
        }

        [Fact]
        public void UninstallReportsWhatCannotBeRemoved()
        {
            string file = Path.Combine(LeftoverFolder(), "settings.ini");
            // Making the file immutable makes Directory.Delete throw, so done gets a message.
            Process.Start("chattr", new[] { "+i", file }).WaitForExit();
            try
            {
                Assert.NotNull(Run(WFRCore.Core.Uninstall));
                Assert.True(File.Exists(file));
            }
            finally
            {
                // Clears the flag so Dispose can delete temp.
                Process.Start("chattr", new[] { "-i", file }).WaitForExit();
            }
        }
    }
}
