/*
 * Settings of one billing send rule. In the code shown, Client.CanSend and Ticket.CanSend read
 * withInterval and intervalDay, and Wapp.MakeMessage reads message and sendTickets.
 */
using System;

namespace ValnoLin.Model
{
    class RulesBilling
    {
        public int id;
        public int companyCode;
        public int branchCode;
        public TypeRule typeRule;
        public string description;
        public int idMessage;
        public int intervalDay;
        public TimeSpan timeToSend;
        public int expiredUpToDay;
        public int expiredAgoDay;
        public int expiredFromDay;
        public bool expiredToday;
        public bool birthdaySend;
        public int birthdayBeforeDay;
        public int expiryBeforeDay;
        public string message;
        public string apikey;

        public bool withInterval;
        public bool withBoleto;
        public bool sendTickets;
       
        public bool notWeekendsAndHolidays;
        /// <summary>
        /// Nullable, so a rule can leave it unset.
        /// </summary>
        public int? regionCode;

        /// <summary>
        /// Lists the scheduling fields only; message, apikey, the four flags after it and
        /// regionCode are left out.
        /// </summary>
        public override string ToString()
        {
            return id + " - " + companyCode + " - " + branchCode + " - " + typeRule + " - " + description + " - " + idMessage + " - " + intervalDay + " - " + timeToSend.ToString()
                + " - " + expiredUpToDay + " - " + expiredAgoDay + " - " + expiredFromDay + " - " + expiredToday.ToString() + " - " + birthdaySend.ToString() + " - " + birthdayBeforeDay + " - " + expiryBeforeDay;
        }
    }
}
