/*
 * Exercises the service shell. OnStart must load config.env and validate the time window, Cycle
 * must honor that window and go on past a failing database, and the installer must run to its
 * success message. OnStart and OnStop are protected, so they are reached by reflection. Every
 * change to the environment is undone in finally blocks, because settings live in process-wide
 * environment variables that later tests read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ValnoLin.Model;
using ValnoLin.Services;
using Xunit;

namespace ValnoLin.Tests
{
    public class ServiceTests
    {
        public ServiceTests()
        {
            TestEnv.Reset();
        }

        private static void Call(ServiceBase service, string method, params object[] args)
        {
            // Looks the method up on ServiceBase itself, where OnStart and OnStop are declared as
            // non-public instance methods.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        /// <summary>
        /// OnStart with config.env in a folder of its own, as mono-service runs it.
        /// </summary>
        private static Exception Start(params string[] lines)
        {
            string folder = Path.Combine(TestEnv.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "config.env"), lines);
            // Pointing VALNOLIN at the new folder makes DotEnv.Load read this config.env instead
            // of the shared one.
            TestEnv.UseFolder(folder);
            ValnoLinService service = new ValnoLinService();
            try
            {
                Call(service, "OnStart", new object[] { new string[0] });
                // Stopping right away disposes of the cycle, since the 60-second timer never fires
                // during the test.
                Call(service, "OnStop");
                return null;
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever OnStart threw in TargetInvocationException, so the
                // inner exception is what the caller asserts on.
                return ex.InnerException;
            }
            finally
            {
                // Load leaves its keys in the environment, so the folder and a full-day window are
                // restored for the tests that follow.
                TestEnv.UseFolder(TestEnv.Folder);
                Environment.SetEnvironmentVariable("StartTime", "00:00");
                Environment.SetEnvironmentVariable("EndTime", "23:59");
            }
        }

        [Fact]
        public void Start_LoadsConfigEnvAndFailsOnAMissingOrBadTime()
        {
            // Expected: a line with several '=' splits at the first one, so Chave gets
            // 'com=igual', and a line with no '=' is ignored.
            Assert.Null(Start("StartTime=08:00", "EndTime=18:30", "TesteChave=valor", "Chave=com=igual", "linha sem igual"));
            Assert.Equal("valor", Environment.GetEnvironmentVariable("TesteChave"));
            Assert.Equal("com=igual", Environment.GetEnvironmentVariable("Chave"));
            Assert.Null(Environment.GetEnvironmentVariable("linha sem igual"));

            // The finally above left StartTime at 00:00, so it must be removed for the config
            // without StartTime to see it missing.
            Environment.SetEnvironmentVariable("StartTime", null);
            Assert.IsType<ArgumentNullException>(Start("EndTime=18:30"));
            Assert.Equal("start time or end time: Bad Format", Start("StartTime=oito horas", "EndTime=18:30").Message);
        }

        [Fact]
        public void Cycle_RunsOnlyWithinTheTimeWindowAndOneFailingDatabaseDoesNotStopTheNext()
        {
            TestEnv.Insert("FMENSAGENS", "CODEMPRESA, IDMSG, MENSAGEM", 1, 30, "OS [NUM] [DSOS]");
            TestEnv.Insert("TSTATUSOS", "CODEMPRESA, CODSTATUS, DESCRICAO, ENVIARWHATSAPP, IDMSG, IDSETOR", 1, 7, "pronta", "T", 30, 1);
            TestEnv.Insert("FCFO", "CODEMPRESA, CODCFO, NOME, FAX, ATIVO", 1, "C1", "Ana", "(11) 99876-5432", "T");
            TestEnv.Insert("TMOV", "IDMOV, CODEMPRESA, CODCFO, NUMEROMOV, DATAEMISSAO, VALORLIQUIDO, VALORBRUTO", 900, 1, "C1", "OS-900", DateTime.Today, 1m, 1m);
            TestEnv.Insert("TMOVSTATUSOS", "CODMOVSTATUSOS, CODEMPRESA, IDMOV, STATUSOS, DATAHORA", 800, 1, 900, 7, DateTime.Now);
            // Only the status job is enabled, and the window runs from 08:00 to 18:00.
            Config config = new Config { enableStatusOs = true, startTime = new TimeSpan(8, 0, 0), endTime = new TimeSpan(18, 0, 0) };

            // Database 1 is missing, database 2 is the test database.
            string[] keys = { "Server", "User", "Password", "Database" };
            foreach (string key in keys)
            {
                // Copies the working connection settings to slot 2. The rows were inserted first,
                // through database 0, so slot 2 sees the same data.
                Environment.SetEnvironmentVariable(key + "2", Environment.GetEnvironmentVariable(key + "1"));
            }
            // Slot 1 now names a file that does not exist, so database index 0 fails when Cycle
            // reaches it.
            Environment.SetEnvironmentVariable("Database1", "/var/lib/firebird/3.0/data/nao-existe.fdb");
            try
            {
                // 18:01 is past endTime, so Cycle returns before touching any database.
                Assert.Empty(TestEnv.Sent("wapp-outbox.jsonl", () => ValnoLinService.Cycle(config, DateTime.Today.AddHours(18).AddMinutes(1))));
                // 08:00 equals startTime and is not below it, so the run proceeds. Index 0 fails,
                // and index 1 sends the one status message.
                Assert.Equal("OS OS-900 pronta", (string)TestEnv.Sent("wapp-outbox.jsonl", () => ValnoLinService.Cycle(config, DateTime.Today.AddHours(8))).Single()["content"]);
                // The failure of index 0 is expected in log-general1.txt, with the bad file name
                // in the exception text.
                Assert.Contains("nao-existe.fdb", File.ReadAllText(Path.Combine(TestEnv.Folder, "log-general1.txt")));
            }
            finally
            {
                // Restores slot 1 and removes the slot 2 keys, because Cycle keeps looping while a
                // Server key exists and would otherwise visit a second database in later tests.
                Environment.SetEnvironmentVariable("Database1", TestEnv.TestDatabase);
                foreach (string key in keys)
                {
                    Environment.SetEnvironmentVariable(key + "2", null);
                }
            }
        }

        [Fact]
        public void Install_RunsTheInstallerToItsMessage()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe ValnoLin.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Root/stubs goes first on PATH, so programs the installer launches are looked up
            // there before the system ones.
            psi.EnvironmentVariables["PATH"] = Path.Combine(TestEnv.Root, "stubs") + ":" + psi.EnvironmentVariables["PATH"];

            using (Process process = Process.Start(psi))
            {
                // Reading all output before WaitForExit keeps a full redirected pipe from blocking
                // the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Serviço instalado com sucesso!", output);
            }
        }
    }
}
