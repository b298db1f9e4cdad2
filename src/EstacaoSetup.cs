/*
 * Runs a setup that allows one instance per Windows user at a time. Main tries to take a named
 * mutex built from the user's SID without waiting, and calls Instalar only if it gets the mutex.
 * Instalar's result becomes the process exit code. Instalar copies each embedded manifest resource
 * into a new temporary folder, runs the bundled PowerShell script with no window, waits for it to
 * end and then deletes the folder. The exit code is 2 if another instance holds the mutex, 1 if
 * setup throws, and otherwise the script's own code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class EstacaoSetup
{
    [STAThread]
    private static int Main()
    {
        string sid;
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            // The SID puts a separate mutex name on each user, and Local\ limits the name to the
            // current session.
            sid = identity.User.Value;
        }

        // Um mutex por usuário.
        using (var mutex = new Mutex(false, @"Local\Supreme.Estacao." + sid))
        {
            bool adquirido;
            try
            {
                // A timeout of zero tests the mutex without blocking.
                adquirido = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still gives ownership to this thread, so setup continues.
                adquirido = true;
            }

            if (!adquirido)
            {
                MessageBox.Show("A instalação do SUPREME já está aberta. Volte à janela em andamento.",
                    "SUPREME", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;
            }

            try
            {
                return Instalar();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private static int Instalar()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
        string tempDir = Path.Combine(Path.GetTempPath(), "SUPREME-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(tempDir);

            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                // A name such as "a\b.ps1" differs from its file name "b.ps1" and is rejected, so
                // every file stays directly inside tempDir.
                if (Path.GetFileName(resource) != resource)
                {
                    throw new InvalidDataException("O instalador tem um arquivo interno inválido.");
                }

                using (Stream source = assembly.GetManifestResourceStream(resource))
                using (FileStream destination = File.Open(Path.Combine(tempDir, resource), FileMode.CreateNew))
                {
                    source.CopyTo(destination);
                }
            }

            string powershell = Path.Combine(
                Environment.SystemDirectory,
                @"WindowsPowerShell\v1.0\powershell.exe");
            string installScript = Path.Combine(tempDir, "INSTALAR_ESTACAO.ps1");
            var startInfo = new ProcessStartInfo(
                powershell,
                "-NoProfile -NoLogo -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                installScript + "\" -Direto -ExecutavelInstalador \"" + assembly.Location + "\"");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                // Waiting keeps the mutex held and the extracted files in place until the script
                // ends.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception)
        {
            MessageBox.Show(
                "Não foi possível abrir a instalação. Baixe novamente o instalador do SUPREME e tente outra vez.",
                "SUPREME",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            if (Directory.Exists(tempDir))
            {
                // Cleanup errors of these types are swallowed, so they do not replace the returned
                // code.
                try
                {
                    // Directory.Delete without recursion needs an empty folder, so the files are
                    // removed first.
                    foreach (string file in Directory.GetFiles(tempDir))
                    {
                        File.Delete(file);
                    }
                    Directory.Delete(tempDir);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
