/*
 * Settings of one clinic reminder rule; Wapp.MakeMessageScheduleClinic fills its message template
 * with a ScheduleClinic's data.
 */
using System;

namespace ValnoLin.Model
{
    class RulesClinic
    {
        public int id;
        public int companyCode;
        public int branchCode;
        public string description;
        public int idMessage;
        public string message;
        public string apikey;

        public bool sendSchedule;
        public TimeSpan hoursBefore;
        public int daysBefore;
        public bool notWeekendsAndHolidays;
    }
}
