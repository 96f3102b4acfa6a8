using System;
using System.ServiceProcess;
using System.Timers;
using ValnoLin.Controller;
using ValnoLin.Helper;
using ValnoLin.Model;

namespace ValnoLin.Services
{
    public class ValnoLinService : ServiceBase
    {
        private Timer timer;

        public ValnoLinService()
        {
            ServiceName = "ValnoLin";
        }

        protected override void OnStart(string[] args)
        {
            DotEnv.Load();
            Config config = new Config();
            config.FormatTime();

            // Restarted only after each run ends, so a run that waits on the gateway never
            // overlaps the next one.
            timer = new Timer(60000) { AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                Cycle(config, DateTime.Now);
                timer.Start();
            };
            timer.Start();
        }

        protected override void OnStop()
        {
            timer.Stop();
        }

        /// <summary>
        /// Runs the enabled jobs for each configured database (Server1, Server2, ...) while the
        /// time of day is within startTime..endTime; one database's failure is logged and the
        /// others still run.
        /// </summary>
        internal static void Cycle(Config config, DateTime now)
        {
            if (now.TimeOfDay < config.startTime || now.TimeOfDay > config.endTime)
            {
                return;
            }

            ScheduleController controller = new ScheduleController();

            for (int database = 0; DotEnv.Read("Server" + (database + 1)) != null; database++)
            {
                try
                {
                    if (config.enableWapp)
                    {
                        controller.SendWhatsApp(database);
                    }

                    if (config.enableSchedule)
                    {
                        controller.SendScheduleClinic(database);
                    }

                    if (config.enableStatusOs)
                    {
                        controller.SendStatusOs(database);
                    }
                }
                catch (Exception ex)
                {
                    Useful.WriteGeneralLog(ex.ToString(), database);
                }
            }
        }
    }
}
