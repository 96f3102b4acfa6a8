/*
 * Windows service installer found by installation tools through RunInstaller, registering a
 * service named "ValnoLin" that runs under LocalSystem. After the standard install finishes, it
 * runs a shell echo and writes the captured output to the console.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace ValnoLin.Services
{
    [RunInstaller(true)]
    public class CustomInstaller : Installer
    {
        public CustomInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "ValnoLin" });
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Runs first so the confirmation prints only after the service installers succeed; an
            // exception here skips it.
            base.Install(stateSaver);

            // Criar um novo processo para executar um comando
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            psi.Arguments = "/c echo Serviço instalado com sucesso!";
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
                Console.WriteLine(process.StandardOutput.ReadToEnd());
            }
        }
    }
}
