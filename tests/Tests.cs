/*
 * One test per job, run through EstacaoSetup.Main as the program runs it. The start command runs
 * this under Xvfb in a work folder where the powershell.exe stand-in is reachable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class Tests
{
    private static int passed;
    private static int failed;

    [STAThread]
    private static int Main()
    {
        // Both checks are needed: exit code 0 with no box, and RunSetup returns -1 instead of the
        // code if a SUPREME-* folder is left.
        Run("setup returns the script's exit code and removes its folder", () =>
        {
            bool boxShown;
            int code = RunSetup(out boxShown);
            return code == 0 && !boxShown;
        });

        Run("a second instance shows the information box and returns 2", () =>
        {
            // The mutex name is built from the current user's SID, so holding it on another thread
            // should make Main see a running instance.
            string name = @"Local\Supreme.Estacao." + WindowsIdentity.GetCurrent().User.Value;
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(true, name))
                    {
                        held.Set();
                        release.WaitOne();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                // Waits until the holder owns the mutex, so setup cannot start before it is taken.
                held.WaitOne();
                bool boxShown;
                int code = RunSetup(out boxShown);
                // Released only after setup returns; Join ensures the mutex is freed before the
                // next test.
                release.Set();
                holder.Join();
                return code == 2 && boxShown;
            }
        });

        Run("setup without PowerShell shows the error box, returns 1 and removes its folder", () =>
        {
            string folder = Environment.CurrentDirectory;
            // Runs setup from an empty subfolder, where no powershell.exe is present.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(folder, "empty")).FullName;
            try
            {
                bool boxShown;
                int code = RunSetup(out boxShown);
                return code == 1 && boxShown;
            }
            finally
            {
                // Restored in finally so later tests run from the original folder even if RunSetup
                // throws.
                Environment.CurrentDirectory = folder;
            }
        });

        Console.WriteLine("{0} passed, {1} failed", passed, failed);
        // The process exit code is the failure count, 0 when every test passes.
        return failed;
    }

    private static void Run(string name, Func<bool> test)
    {
        bool ok = test();
        Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
        if (ok) passed++; else failed++;
    }

    // Runs Main, closing any box it shows, and fails the run if a SUPREME-* folder is left behind.
    private static int RunSetup(out bool boxShown)
    {
        // Counts existing folders first, so earlier leftovers do not fail this run.
        int foldersBefore = Directory.GetDirectories(Path.GetTempPath(), "SUPREME-*").Length;
        bool shown = false;
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            timer.Tick += (sender, e) =>
            {
                // Each tick closes at most one open form and records that one was shown.
                foreach (Form form in Application.OpenForms)
                {
                    shown = true;
                    form.Close();
                    break;
                }
            };
            timer.Start();
            MethodInfo main = Type.GetType("EstacaoSetup, EstacaoSetup")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The WinForms timer ticks only while this thread pumps messages, which lets it close
            // a form Main shows.
            int code = (int)main.Invoke(null, null);
            boxShown = shown;
            bool folderLeft = Directory.GetDirectories(Path.GetTempPath(), "SUPREME-*").Length != foldersBefore;
            return folderLeft ? -1 : code;
        }
    }
}
