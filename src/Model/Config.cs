/*
 * Reads service switches and the daily send window from the environment that DotEnv loaded. The
 * constructor sets the flags, and FormatTime must be called separately to fill startTime and
 * endTime.
 */
using System;
using ValnoLin.Helper;

namespace ValnoLin.Model
{
    class Config
    {
        public bool enableFCM;
        public bool enableWapp;
        public bool enablePingAzureWapp;
        public bool enableSchedule;
        public bool enableStatusOs;
        public TimeSpan startTime;
        public TimeSpan endTime;


        public Config()
        {
            enableFCM = false;
            // Only the exact text "1" turns a service on; a missing key or any other value leaves
            // it off.
            enableWapp = DotEnv.Read("ServiceWhatsApp") == "1";
            enableSchedule = DotEnv.Read("ServiceAgendamento") == "1";
            enableStatusOs = DotEnv.Read("ServiceStatusOs") == "1";
            enablePingAzureWapp = false;
        }

        public void FormatTime()
        {
            try
            {
                // Values use TimeSpan syntax such as 08:00 or 18:30; format and overflow errors
                // are rethrown with a generic message naming both keys.
                startTime = TimeSpan.Parse(DotEnv.Read("StartTime"));
                endTime = TimeSpan.Parse(DotEnv.Read("EndTime"));
            }
            catch (FormatException)
            {
                throw new Exception("start time or end time: Bad Format");
            }
            catch (OverflowException)
            {
                throw new Exception("start time or end time: Overflow");
            }
        }
    }
}
