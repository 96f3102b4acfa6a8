/*
 * Holds a client's names, phone, fee texts and the tickets grouped under it, plus the history of
 * its last send. CanSend uses that history to decide whether a billing rule may send again.
 */
using System;
using System.Collections.Generic;

namespace ValnoLin.Model
{
    class Client
    {
        public string code;
        public string name = "";
        public string nameFantasy = "";
        public string companyName = "";
        public string companyNameFantasy = "";
        public string phoneNumber = "";
        public DateTime hist_sendDate;
        public TypeRule hist_typeRule;
        public bool hist_hasError;
        public string interestFee = "";
        public string fineFee = "";
        public string descFee = "";
        public string carJur = "";
        public string carMul = "";

        public List<Ticket> tickets = new List<Ticket>();

        public bool CanSend(RulesBilling rule)
        {
            try
            {
                if (rule.withInterval)
                {
                    // With intervalDay 3, sending is allowed on the 10th only if the last send
                    // fell on the 6th or earlier, since 10 - 3 = 7 and the comparison is strict;
                    // an unset hist_sendDate, DateTime.MinValue, passes.
                    return hist_sendDate.Date < (DateTime.Now.Date - TimeSpan.FromDays(rule.intervalDay));
                }

                return true;
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        public override string ToString()
        {
            return code + " - " + name + " - " + nameFantasy + " - " + phoneNumber + " - " + hist_sendDate.ToLongDateString() + " - " + hist_hasError.ToString();
        }
    }
}
