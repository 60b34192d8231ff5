using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WFRCore
{
    public static class Core
    {
        static readonly Environment.SpecialFolder[] folders =
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData
        };

        /// <summary>
        /// Ends WiFree's processes and deletes its folders on a background thread, then calls
        /// done once: null when all went well, else the message of what failed.
        /// </summary>
        public static void Uninstall(Action<string> done)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string error = null;
                try
                {
                    foreach (Process process in Process.GetProcessesByName("WiFree"))
                    {
                        process.Kill();
                        // Its files stay locked while it runs.
                        process.WaitForExit();
                    }
                    foreach (Environment.SpecialFolder folder in folders)
                    {
                        // "" where the system has no such folder.
                        string path = Environment.GetFolderPath(folder);
                        if (path == "")
                            continue;
                        path = Path.Combine(path, "WiFree");
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                done(error);
            });
        }
    }
}
