/*
 * One clinic appointment whose names, date and time fill reminder templates. clientName and
 * phoneNumber start as empty strings, and the other text fields start as null.
 */
using System;

namespace ValnoLin.Model
{
    class ScheduleClinic
    {
        public int id;
        public string companyName;
        public string companyNameFantasy;
        public string clientCode;
        public string clientName = "";
        public string clientNameFantasy;
        public string phoneNumber = "";
        public DateTime scheduledDate;
        public TimeSpan scheduledTime;
    }
}
