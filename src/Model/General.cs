/*
 * Builds WhatsApp message texts from templates filled with client, appointment or service-order
 * data, normalises the target phone number and sends through WappRest. A Wapp object carries state
 * between calls: SetPhoneNumber and one Make method fill phoneNumber, numberValid and message, and
 * SendMessage or SendStatusMessage then sends them. Each send first polls SendStatus until the
 * token check succeeds, then records the outcome in Firebird or a log. ResponseApi is the JSON
 * shape parsed from every reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ValnoLin.Helper;
using ValnoLin.Repository;
using ValnoLin.Rest;


namespace ValnoLin.Model
{
    /// <summary>
    /// Filled by Newtonsoft from the API's JSON reply; by default property names match the JSON
    /// keys without regard to case.
    /// </summary>
    class ResponseApi
    {
        public bool ok { get; set; }
        public string status { get; set; }
        public string error { get; set; }
        public string message { get; set; }
        public string reason { get; set; }
        public string messageId { get; set; }
    }

    class Wapp
    {
        private string phoneNumber;
        private string message;
        /// <summary>
        /// Starts true and is cleared only by SetPhoneNumber; when false, the logged answer carries
        /// the invalid-number note instead of the API's reason.
        /// </summary>
        private bool numberValid;



        public Wapp()
        {
            phoneNumber = "";
            message = "";
            numberValid = true;
        }

        /// <summary>
        /// Waits for a working token, then sends the prepared message to phoneNumber. An HTTP
        /// success status marks the service order with "T" through fb_UpdateStatusOs, while a
        /// failure status is only written to the status log. The returned Task&lt;Task&gt; wraps an
        /// already completed task.
        /// </summary>
        public async Task<Task> SendStatusMessage(int id, int companyCode, string apikey, int database)
        {
            try
            {
                bool canSend = false;

                // Retries every 120000 ms, which is two minutes, with no upper bound until
                // SendStatus returns true.
                do
                {
                    canSend = await SendStatus(apikey, database);

                    if (!canSend)
                    {
                        await Task.Delay(120000);
                    }

                } while (!canSend);

                HttpResponseMessage responseApi = await WappRest.SendMessageServiceAsync(
                    phoneNumber, message, apikey);

                var response = responseApi.Content.ReadAsStringAsync().Result;
                ResponseApi responseS;
                try
                {
                    // A body that is not valid JSON is passed to WriteResponseError, noted in the
                    // general log and rethrown.
                    responseS = JsonConvert.DeserializeObject<ResponseApi>(response);
                }
                catch (Exception ex)
                {
                    Useful.WriteResponseError(response, database);
                    Useful.WriteGeneralLog(string.Format("Estrutura retornada da api inválida! Cópia em response-error{0}.txt", database), database);
                    throw ex;
                }

                // For message "Sent", reason "queued", status "200" and messageId "m1", this gives
                // "Sent: queued, cod. 200 m1".
                var answer = responseS.message + ": " + (!numberValid ? "Número em branco ou inválido" : responseS.reason) + ", cod. " + responseS.status + " " + responseS.messageId;

                // Success is decided by the HTTP status alone, not by responseS.ok.
                if (responseApi.IsSuccessStatusCode)
                {
                    FirebirdRepository.fb_UpdateStatusOs(id, companyCode, database, "T");
                }
                else
                {
                    Useful.WriteStatusOsLog("Falha ao enviar whatsapp de alteracao de status o.s - " + answer, database);
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Follows the same sequence as SendStatusMessage, but writes every outcome to the message
        /// log with fb_InsertMessageLog. The success and failure calls differ only in their fifth
        /// and seventh arguments, "F"/"T" against "T"/"F", and a failure is also written to the
        /// billing log.
        /// </summary>
        public async Task<Task> SendMessage(string clientCode, int idTicket, string apikey, int database, int typeRule, int companyCode, int messageId, int ruleId)
        {
            try
            {
                bool canSend = false;

                do
                {
                    canSend = await SendStatus(apikey, database);

                    if (!canSend)
                    {
                        await Task.Delay(120000);
                    }

                } while (!canSend);

                HttpResponseMessage responseApi = await WappRest.SendMessageServiceAsync(
                    phoneNumber, message, apikey);
               
                var response = responseApi.Content.ReadAsStringAsync().Result;
                ResponseApi responseS;
                try
                {
                    responseS = JsonConvert.DeserializeObject<ResponseApi>(response);
                }
                catch (Exception ex)
                {
                    Useful.WriteResponseError(response, database);
                    Useful.WriteGeneralLog(string.Format("Estrutura retornada da api inválida! Cópia em response-error{0}.txt", database), database);
                    throw ex;
                }

                var answer = responseS.message + ": " + (!numberValid ? "Número em branco ou inválido" : responseS.reason) + ", cod. " + responseS.status + " " + responseS.messageId;

                if (responseApi.IsSuccessStatusCode)
                {
                    FirebirdRepository.fb_InsertMessageLog(clientCode, idTicket, phoneNumber, answer, "F", database, "T", 
                        typeRule, companyCode, messageId, ruleId);
                }
                else
                {
                    FirebirdRepository.fb_InsertMessageLog(clientCode, idTicket, phoneNumber, answer, "T", database, "F",
                        typeRule, companyCode, messageId, ruleId);
                    Useful.WriteLog("Falha ao enviar whatsapp - " + clientCode + " - " + answer, database);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only when the reply parses and ok is true. Every failure, whether from
        /// HTTP, JSON or ok being false, goes to the general log and comes back as false, so the
        /// send methods keep polling instead of failing.
        /// </summary>
        public async Task<bool> SendStatus(string apikey, int database)
        {
            try
            {
                // The HTTP status is not checked here; the body is parsed whatever it holds, and
                // only ok decides.
                HttpResponseMessage responseApi = await WappRest.SendStatusServiceAsync(apikey);
                var response = responseApi.Content.ReadAsStringAsync().Result;
                ResponseApi responseS;
                try
                {
                    responseS = JsonConvert.DeserializeObject<ResponseApi>(response);
                }
                catch (Exception ex)
                {
                    Useful.WriteResponseError(response, database);
                    throw new Exception(string.Format("Estrutura retornada da api inválida! Consulta de Status falhou, cópia em response-error{0}.txt. {1}", database + 1, ex.ToString()));
                }

                if (responseS.ok)
                {
                    return true;
                }
                else
                {
                    throw new Exception("Tentativa de consulta status do token falhou: " + responseS.message + " ");
                }
            }
            catch(Exception ex)
            {
                Useful.WriteGeneralLog(ex.ToString(), database);
                return false;
            }
        }

        /// <summary>
        /// Replaces each tag at every occurrence. String.Replace with a null value deletes the tag,
        /// so an unset field such as clientNameFantasy leaves nothing behind. [LN] is replaced
        /// last, so markers brought in by inserted values also become line breaks.
        /// </summary>
        public void MakeMessageStatusOs(StatusOs status, int database)
        {
            string message = status.message;

            try
            {
                message = message.Replace("[NFAN]", status.clientNameFantasy);
                message = message.Replace("[NOME]", status.clientName);
                message = message.Replace("[NFIL]", status.companyNameFantasy);
                message = message.Replace("[RFIL]", status.companyName);
                message = message.Replace("[NUM]", status.documentNumber);
                message = message.Replace("[EMI]", status.emissionDate.ToString("dd/MM/yyyy"));
                // C2 follows the machine's current culture, so 1234.5 becomes "R$ 1.234,50" under
                // pt-BR and "$1,234.50" under en-US.
                message = message.Replace("[VRLI]", status.totalValue.ToString("C2", System.Globalization.CultureInfo.CurrentCulture));
                message = message.Replace("[VRBR]", status.subTotalValue.ToString("C2", System.Globalization.CultureInfo.CurrentCulture));
                message = message.Replace("[DSOS]", status.descriptionStatusOs);
                message = message.Replace("[NSERIE]", status.placa);

                // [OBSOS] is removed when there are no notes.
                message = message.Replace("[OBSOS]", status.notesStatusOs);

                message = message.Replace("[LN]", "\r\n");
            }
            catch(Exception ex)
            {
                Useful.WriteScheduleLog("Erro na construção das variaveis de mensagem" + ex.ToString(), database);
                throw ex;
            }

            // The message is stored only after every replacement succeeds; after an exception the
            // previous message stays in place.
            this.message = message;
        }

        public void MakeMessageScheduleClinic(ScheduleClinic schedule, RulesClinic rule, int database)
        {
            string message = rule.message;

            try
            {
                message = message.Replace("[NFAN]", schedule.clientNameFantasy);
                message = message.Replace("[NOME]", schedule.clientName);
                message = message.Replace("[NFIL]", schedule.companyNameFantasy);
                message = message.Replace("[RFIL]", schedule.companyName);
                message = message.Replace("[DTA]", schedule.scheduledDate.ToShortDateString());
                // TimeSpan.ToString gives hh:mm:ss, so 14:30:00 becomes 14:30; a span of a day or
                // more, shown as 1.02:00:00, would give 1.02:.
                message = message.Replace("[HOA]", schedule.scheduledTime.ToString().Substring(0, 5));
                message = message.Replace("[LN]", "\r\n");

            }
            catch (Exception ex)
            {
                Useful.WriteScheduleLog("Erro na construção das variaveis de mensagem" + ex.ToString(), database);
                throw ex;
            }

            this.message = message;
        }

        /// <summary>
        /// When rule.sendTickets is set, one block per ticket and a fixed footer are appended
        /// before substitution, so their [LN] markers turn into line breaks along with the
        /// template's.
        /// </summary>
        public void MakeMessage(Client client, RulesBilling rule, int database)
        {
            string message = rule.message;

            if (rule.sendTickets)
            {
                string ticketLines = "[LN]";
                string footer = "[LN][LN]" + "*_Enviado por ELRIVIO SISTEMAS_*" + "  ";

                for (var j = 0; j < client.tickets.Count; j++)
                {
                    Ticket curTicket = client.tickets[j];
                    // For one ticket the text starts with two breaks, then the separator line,
                    // then the Documento, Vencimento and Valor Original lines, each on its own
                    // line.
                    ticketLines += "[LN]" + "--------------------------------" + "[LN]" + "Documento: " + curTicket.documentNumber + "[LN]"
                        + "Vencimento: " + curTicket.expirationDate.ToString("dd/MM/yyyy") + "[LN]"
                        + "Valor Original: " + curTicket.originalValue.ToString("C2", System.Globalization.CultureInfo.CurrentCulture);
                }

                // An empty ticket list still appends the leading break and the footer.
                message += ticketLines + footer;
            }

            try
            {
                message = message.Replace("[NFAN]", client.nameFantasy);
                message = message.Replace("[NOME]", client.name);
                message = message.Replace("[NFIL]", client.companyNameFantasy);
                message = message.Replace("[RFIL]", client.companyName);
                message = message.Replace("[PJUR]", client.interestFee);
                message = message.Replace("[PMUL]", client.fineFee);
                message = message.Replace("[PDES]", client.descFee);
                message = message.Replace("[CARJ]", client.carJur);
                message = message.Replace("[CARM]", client.carMul);
                message = message.Replace("[LN]", "\r\n");
            }
            catch (Exception ex)
            {
                Useful.WriteLog("Erro na construção das variaveis de mensagem" + ex.ToString(), database);
                throw ex;
            }

            this.message = message;
        }

        /// <summary>
        /// Handles only the four name tags and [LN]. There is no try block, so any exception
        /// reaches the caller without a log entry.
        /// </summary>
        public void MakeMessageBirthday(Client client, RulesBilling rule)
        {
            string message = rule.message;
            message = message.Replace("[NFAN]", client.nameFantasy);
            message = message.Replace("[NOME]", client.name);
            message = message.Replace("[NFIL]", client.companyNameFantasy);
            message = message.Replace("[RFIL]", client.companyName);
            message = message.Replace("[LN]", "\r\n");

            this.message = message;
        }

        public void SetPhoneNumber(string phoneNumber, string clientName)
        {
            // A "number" key in the environment replaces every client's number, so all messages go
            // to that one phone, and numberValid is left as it was.
            if (DotEnv.Read("number") != null)
            {
                this.phoneNumber = DotEnv.Read("number");
            }
            else {
                if (phoneNumber != null && phoneNumber != "")
                {
                    string phoneResult = phoneNumber.Trim();
                    phoneResult = phoneResult
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace("-", "")
                        .Replace(".", "")
                        .Replace(" ", "")
                        .Replace("+", "");


                    if (phoneResult.StartsWith("0"))
                    {
                        phoneResult = phoneResult.Substring(1);
                    }


                    // Numbers that start with 55 and are longer than 11 digits are taken as
                    // already carrying the country code. At 13 digits the character at index 4 is
                    // removed, so 5511912345678 becomes 551112345678.
                    if (phoneResult.StartsWith("55") && phoneResult.Length > 11)
                    {
                        if (phoneResult.Length == 13)
                        {
                            phoneResult = phoneResult.Remove(4, 1);
                        }
                    }
                    else
                    {
                        // Otherwise the prefix is missing. At 11 or more digits index 2 is
                        // removed, so 11912345678 becomes 1112345678, and then 55 is prefixed,
                        // giving 551112345678.
                        if (phoneResult.Length > 10)
                        {
                            phoneResult = phoneResult.Remove(2, 1);
                        }

                        phoneResult = phoneResult.Insert(0, "55");
                    }

                    // Only 12 digits count as valid. Any other length is still stored and sent,
                    // but numberValid is cleared, so the answer carries the invalid-number note.
                    if (phoneResult.Length == 12)
                    {
                        this.phoneNumber = phoneResult;
                    }
                    else
                    {
                        numberValid = false;
                        this.phoneNumber = phoneResult;
                    }
                }
                else
                {
                    // Null or empty input leaves phoneNumber unchanged, which is "" on a new
                    // object.
                    numberValid = false;
                }
            }        
        }

        public override string ToString()
        {
            return "Tel: " + phoneNumber + " - Mensagem: " + message;
        }
    }
}
