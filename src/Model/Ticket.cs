/*
 * One receivable ticket with client, amount, fee and boleto data, plus the history of its last
 * send. CanSend applies a billing rule's interval in the same way as Client.CanSend, and ToString
 * and ToDetail give text for logs.
 */
using System;
using ValnoLin.Helper;

namespace ValnoLin.Model
{
    class Ticket
    {
        public int id;
        public string companyName;
        public string companyNameFantasy;
        public string documentType;
        public string clientCode;
        public string clientName = "";
        public string clientNameFantasy;
        public string phoneNumber = "";
        public string email;
        public string documentNumber;
        public int installmentNumber;
        public int totalInstallment;

        public DateTime expirationDate;
        public DateTime emissionDate;
        public double originalValue;
        public string interestFee = "";
        public string fineFee = "";
        public int typeFee;
        public string descFee = "";
        public string carJur = "";
        public string carMul = "";
        public string bolNumber;
        public string bolCodBarras;

        /// <summary>
        /// DateTime.MinValue until set, which lets CanSend pass.
        /// </summary>
        public DateTime hist_sendDate;
        public TypeRule hist_typeRule;
        public bool hist_hasError;

        public bool CanSend(RulesBilling rule)
        {
            try
            {
                if (rule.withInterval)
                {
                    // With intervalDay 0, sending is allowed only if the last send was before
                    // today, so there is at most one send per day.
                    return hist_sendDate.Date < (DateTime.Now.Date - TimeSpan.FromDays(rule.intervalDay));
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override string ToString()
        {
            // Joins the fields with " - " for logs; a null text field appears as empty.
            return id + " - " + companyName + " - " + documentType + " - " + clientCode + " - " + clientName
                + " - " + documentNumber + " - " + installmentNumber.ToString() + " - " + totalInstallment.ToString()
                + " - " + expirationDate.ToString() + " - " + emissionDate.ToString() + " - " + originalValue
                + " - " + interestFee + " - " + fineFee + " - " + typeFee.ToString() + " - " + phoneNumber + " - " + email
                + " - " + bolNumber + " - " + hist_sendDate.ToLongDateString() + " - " + hist_hasError.ToString();
        }

        public string ToDetail()
        {
            // expirationDate.ToString and originalValue.ToString follow the current culture, so
            // 1234.5 prints as 1234,5 under pt-BR.
            return "Nome: " + clientName + " - Vencimento: " + expirationDate.ToString() + " Valor: " + originalValue.ToString();
        }
    }
}
