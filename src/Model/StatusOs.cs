/*
 * One service-order status change to announce. It carries its own template in message and the
 * apikey to send it with. Wapp.MakeMessageStatusOs fills the template from these fields, and a
 * text field left null removes its tag.
 */
using System;

namespace ValnoLin.Model
{
    class StatusOs
    {
        public int id;
        public int companyCode;
        public string companyName;
        public string companyNameFantasy;
        public string clientCode;
        public string clientName = "";
        public string clientNameFantasy;
        public string phoneNumber = "";
        public string phoneNumber2 = "";
        public string documentNumber = "";
        public string descriptionStatusOs = "";
        public string placa = "";
        public DateTime emissionDate;
        public double totalValue;
        public double subTotalValue;
        public string notesStatusOs = "";
        public string message = "";
        public string apikey = "";
    }
}
