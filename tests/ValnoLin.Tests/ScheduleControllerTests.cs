/*
 * Drives ScheduleController end to end against the test database. Each test seeds rows with the
 * helpers below, runs one send method for database 0, and reads what reached wapp-outbox.jsonl
 * through TestEnv.Sent. Afterwards it checks the FCFOHISTENVIOMSG or TMOVSTATUSOS rows the run
 * wrote. xUnit builds a new instance for every test, so the constructor's Reset gives each one
 * empty tables plus company 1, branch 1 and sector 1.
 */
using System;
using System.Linq;
using ValnoLin.Controller;
using Xunit;

namespace ValnoLin.Tests
{
    public class ScheduleControllerTests
    {
        /// <summary>
        /// Captured once, so every date a test inserts and every date it expects derive from the
        /// same day.
        /// </summary>
        private static readonly DateTime today = DateTime.Today;

        public ScheduleControllerTests()
        {
            TestEnv.Reset();
        }

        /// <summary>
        /// The FAX column carries the phone, and NOMEFANTASIA gets a suffix so a test can tell
        /// which name a placeholder used. A null birth becomes DBNull through TestEnv.
        /// </summary>
        private static void Client(string code, string name, string phone, DateTime? birth = null)
        {
            TestEnv.Insert("FCFO", "CODEMPRESA, CODCFO, CODFILIAL, NOME, NOMEFANTASIA, FAX, DATANASC, ATIVO",
                1, code, 1, name, name + " Apelido", phone, birth, "T");
        }

        /// <summary>
        /// The document number is the prefix plus the id, e.g. NF100. It is issued 30 days before
        /// the due date and is always open, active and receivable ('A', 'F', 'R').
        /// </summary>
        private static void Entry(int id, string client, DateTime due, int branch = 1, string document = "NF")
        {
            TestEnv.Insert("FLAN", "IDLAN, CODEMPRESA, CODFILIAL, CODCFO, NUMERODOCUMENTO, DATAVENCIMENTO, DATAEMISSAO, " +
                "VALORORIGINAL, STATUSLAN, INATIVO, PAGREC", id, 1, branch, client, document + id, due, due.AddDays(-30), 150.5m, "A", "F", "R");
        }

        /// <summary>
        /// A FREGRACOBRANCA rule sent from 00:00 with the sector of TestEnv.Reset; window is the
        /// due-date column and its value.
        /// </summary>
        private static void BillingRule(int id, int branch, string message, string window, object value,
            string sendTickets = "F", string notOnNonWorkingDays = "F")
        {
            // The rule id doubles as the message id, so each rule points to its own FMENSAGENS
            // text.
            TestEnv.Insert("FMENSAGENS", "CODEMPRESA, IDMSG, MENSAGEM", 1, id, message);
            TestEnv.Insert("FREGRACOBRANCA", "CODEMPRESA, IDREGRA, CODFILIAL, TIPOREGRA, IDMSG, IDSETOR, HORAENVIO, " +
                "INCLUIRLANCCOMBOLETO, ENVIARLANCNAMGS, NAOENVIANOFIMSEMANAFERIADO, INATIVO, " + window,
                1, id, branch, 1, id, 1, TimeSpan.Zero, "T", sendTickets, notOnNonWorkingDays, "F", value);
        }

        /// <summary>
        /// Single throws on zero or several rows, so every caller also checks that the client got
        /// exactly one history row.
        /// </summary>
        private static object[] History(string client)
        {
            return TestEnv.Query("SELECT ENVIADO, ERRO, IDLAN, TIPOREGRA, RESPOSTAENVIO FROM FCFOHISTENVIOMSG WHERE CODCFO = @p0", client).Single();
        }

        [Fact]
        public void Billing_SendsOneMessagePerClientWithItsEntriesAndRecordsEachAttempt()
        {
            // Company 2 carries a different rate, so the 2% expected below proves the parameter is
            // read for company 1 only.
            TestEnv.Insert("GPARAMETROS", "CODEMPRESA, PARAMETRO, PARVALOR", 1, "F_JUROS", "2");
            TestEnv.Insert("GPARAMETROS", "CODEMPRESA, PARAMETRO, PARVALOR", 2, "F_JUROS", "5");
            // sendTickets 'T' is what makes the message list each entry, which the
            // Documento/Vencimento assertions depend on.
            BillingRule(1, 1, "Olá [NOME], a [RFIL] lembra: juros de [PJUR]% ao mês.", "DIAVENCIMENTO", "T", sendTickets: "T");
            Client("C1", "Ana", "(11) 99876-5432");
            // A three-digit phone cannot be normalized, so C2's attempt must be recorded as failed
            // rather than sent.
            Client("C2", "Bruno", "123");
            Entry(100, "C1", today);
            Entry(101, "C1", today);
            Entry(102, "C2", today);

            // C1's two entries produce one message, and C2 produces none because its number is
            // rejected.
            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0));

            string content = (string)sent.Single()["content"];
            Assert.Equal("551198765432", (string)sent.Single()["to"]);
            Assert.StartsWith("Olá Ana, a Valno Matriz Ltda lembra: juros de 2% ao mês.\r\n", content);
            Assert.Contains("Documento: NF100\r\nVencimento: " + today.ToString("dd/MM/yyyy"), content);
            Assert.Contains("Documento: NF101", content);
            // No '[' may remain, meaning every placeholder in the template was replaced.
            Assert.DoesNotContain("[", content);

            // Only one history row for C1 despite two entries; its IDLAN may be either entry.
            object[] accepted = History("C1");
            Assert.Equal("T", accepted[0]);
            Assert.Equal("F", accepted[1]);
            Assert.Equal(1, Convert.ToInt32(accepted[3]));
            Assert.Contains(Convert.ToInt32(accepted[2]), new[] { 100, 101 });
            // The failed attempt is stored with ENVIADO 'F' and ERRO 'T', and RESPOSTAENVIO holds
            // the reason.
            object[] rejected = History("C2");
            Assert.Equal("F", rejected[0]);
            Assert.Equal("T", rejected[1]);
            Assert.Contains("Número em branco ou inválido", (string)rejected[4]);

            // A second run right after sends nothing, so entries already handled today are not
            // picked up again.
            Assert.Empty(TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0)));
        }

        [Fact]
        public void Billing_EachDueDateWindowTakesOnlyItsOwnDays()
        {
            // One rule a branch; per rule the entry due inside the window is sent, the one just
            // outside is not.
            var windows = new[]
            {
                new { column = "ANTESVENCER", value = 3, inside = today.AddDays(3), outside = today.AddDays(2) },
                new { column = "VENCIDOSHA", value = 2, inside = today.AddDays(-2), outside = today.AddDays(-1) },
                new { column = "VENCIDOATE", value = 5, inside = today.AddDays(-5), outside = today.AddDays(-6) },
                new { column = "VENCIDOATE", value = 5, inside = today.AddDays(-1), outside = today },
                new { column = "VENCIDOMAISQUE", value = 10, inside = today.AddDays(-11), outside = today.AddDays(-10) },
            };
            // Each window gets its own branch (10 + i), and the rule is tied to that branch, so a
            // rule never matches another window's entries.
            for (int i = 0; i < windows.Length; i++)
            {
                int branch = 10 + i;
                BillingRule(branch, branch, "Olá [NOME]", windows[i].column, windows[i].value);
                // Phones end in i so that every client has a distinct number.
                Client("IN" + i, "Dentro" + i, "1199876543" + i);
                Client("OUT" + i, "Fora" + i, "1199876542" + i);
                Entry(200 + i, "IN" + i, windows[i].inside, branch);
                Entry(300 + i, "OUT" + i, windows[i].outside, branch);
            }

            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0));

            // The expected windows are: exactly 3 days before due, exactly 2 days overdue, 1 to 5
            // days overdue inclusive, and more than 10 days overdue. Both sides are sorted so the
            // order of sending does not matter.
            Assert.Equal(Enumerable.Range(0, windows.Length).Select(i => "Olá Dentro" + i).OrderBy(c => c),
                sent.Select(message => (string)message["content"]).OrderBy(c => c));
        }

        [Fact]
        public void Billing_WithAnIntervalWaitsMoreThanIntervalDaysSinceTheLastSend()
        {
            BillingRule(1, 1, "Olá [NOME]", "DIAVENCIMENTO", "T");
            // Sets the interval on every rule; only one exists here.
            TestEnv.Execute("UPDATE FREGRACOBRANCA SET INTERVALOENVIO = @p0", 3);
            foreach (var client in new[] { new { code = "C3", days = 3 }, new { code = "C4", days = 4 } })
            {
                Client(client.code, "Dias" + client.days, "(11) 99876-543" + client.days);
                Entry(client.days, client.code, today);
                // Each client gets a successful history row dated 3 or 4 days back, matching the
                // rule's TIPOREGRA 1 and IDREGRA 1.
                TestEnv.Insert("FCFOHISTENVIOMSG", "ID, CODEMPRESA, CODCFO, DATAHORA, TIPOENVIO, TIPOREGRA, IDREGRA, ERRO, ENVIADO",
                    client.days, 1, client.code, today.AddDays(-client.days), "A", 1, 1, "F", "T");
            }

            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0));

            // 3 days since the last send is not enough with an interval of 3, and 4 days is, so
            // only Dias4 is greeted.
            Assert.Equal("Olá Dias4", (string)sent.Single()["content"]);
        }

        [Fact]
        public void Billing_RuleMarkedForWorkingDaysIsSkippedOnAHolidayOfTheCompany()
        {
            // A company holiday on today's day and month, with the same ANO 0 form as the rules
            // test.
            TestEnv.Insert("GFERIADO", "CODEMPRESA, DIA, MES, ANO", 1, today.Day, today.Month, 0);
            // The entry due today would match DIAVENCIMENTO, so the empty result comes only from
            // the non-working-day flag.
            BillingRule(1, 1, "Olá [NOME]", "DIAVENCIMENTO", "T", notOnNonWorkingDays: "T");
            Client("C1", "Ana", "(11) 99876-5432");
            Entry(100, "C1", today);

            Assert.Empty(TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0)));
        }

        [Fact]
        public void Birthday_GreetsTheClientBornToday()
        {
            TestEnv.Insert("FMENSAGENS", "CODEMPRESA, IDMSG, MENSAGEM", 1, 5, "Parabéns, [NOME]! [LN]Equipe [NFIL]");
            // The rule's TIPOREGRA is 3, and the history check below expects that value copied.
            TestEnv.Insert("FREGRACOBRANCA", "CODEMPRESA, IDREGRA, CODFILIAL, TIPOREGRA, IDMSG, IDSETOR, HORAENVIO, DIAANIVERSARIO, " +
                "DIAANTESANIVERSARIO, INATIVO", 1, 5, 1, 3, 5, 1, TimeSpan.Zero, "T", 0, "F");
            // Company 2 also has a branch 1, so the expected 'Valno Centro' proves [NFIL] reads
            // the branch of company 1.
            TestEnv.Insert("GFILIAL", "CODEMPRESA, CODFILIAL, NOME, NOMEFANTASIA", 2, 1, "Outra Ltda", "Outra Centro");
            Client("C1", "Carla", "+55 (21) 98888-7777", today.AddYears(-30));
            // Born tomorrow thirty years ago, so Davi must not be greeted today.
            Client("C2", "Davi", "(21) 98888-6666", today.AddDays(1).AddYears(-30));

            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendWhatsApp(0));

            // [NOME] gives the NOME column, not NOMEFANTASIA. [LN] becomes \r\n, and the space
            // before it in the template stays.
            Assert.Equal("Parabéns, Carla! \r\nEquipe Valno Centro", (string)sent.Single()["content"]);
            Assert.Equal("552188887777", (string)sent.Single()["to"]);
            object[] history = History("C1");
            Assert.Equal("T", history[0]);
            Assert.Equal(3, Convert.ToInt32(history[3]));
        }

        [Fact]
        public void Clinic_RemindsTheAppointment()
        {
            TestEnv.Insert("FMENSAGENS", "CODEMPRESA, IDMSG, MENSAGEM", 1, 20, "[NOME], consulta em [DTA] às [HOA] na [NFIL].");
            // Rule columns: HORASANTES 2 hours, DIASANTES 1, never skipped on non-working days.
            TestEnv.Insert("TCLINICAREGRAENVIOMSG", "CODEMPRESA, IDREGRA, CODFILIAL, IDMSG, IDSETOR, ENVIARAGENDAMENTO, HORASANTES, " +
                "DIASANTES, NAOENVIANOFIMSEMANAFERIADO, INATIVO", 1, 2, 1, 20, 1, "T", TimeSpan.FromHours(2), 1, "F", "F");
            Client("C1", "Ana", "(11) 99876-5432");
            TestEnv.Insert("TCLINICAAGENDAMENTO", "IDAGENDAMENTO, CODEMPRESA, CODFILIAL, CODCFO, DATAAGENDAMENTO, HORAAGENDAMENTO",
                500, 1, 1, "C1", today.AddDays(1), new TimeSpan(14, 30, 0));

            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendScheduleClinic(0));

            // [DTA] is expected as ToShortDateString, so it follows the current culture, while
            // [HOA] is hours and minutes.
            Assert.Equal("Ana, consulta em " + today.AddDays(1).ToShortDateString() + " às 14:30 na Valno Centro.", (string)sent.Single()["content"]);
            object[] history = History("C1");
            Assert.Equal("T", history[0]);
            // For clinic sends, IDLAN holds the appointment id 500, and TIPOREGRA is expected to
            // be 4.
            Assert.Equal(500, Convert.ToInt32(history[2]));
            Assert.Equal(4, Convert.ToInt32(history[3]));
        }

        [Fact]
        public void StatusOs_NotifiesTheChangeAndMarksItSent()
        {
            TestEnv.Insert("FMENSAGENS", "CODEMPRESA, IDMSG, MENSAGEM", 1, 30, "[NOME], a OS [NUM] do veículo [NSERIE] está [DSOS]. [OBSOS]");
            TestEnv.Insert("TSTATUSOS", "CODEMPRESA, CODSTATUS, DESCRICAO, ENVIARWHATSAPP, IDMSG, IDSETOR", 1, 7, "pronta", "T", 30, 1);
            Client("C1", "Ana", "(11) 99876-5432");
            TestEnv.Insert("FOBJETOS", "CODEMPRESA, IDOBJETO, NUMEROSERIE", 1, 40, "ABC1D23");
            // The movement links to FOBJETOS through IDOBJETO 40, which is where [NSERIE] gets
            // ABC1D23.
            TestEnv.Insert("TMOV", "IDMOV, CODEMPRESA, CODCFO, NUMEROMOV, DATAEMISSAO, VALORLIQUIDO, VALORBRUTO, IDOBJETO",
                900, 1, "C1", "OS-900", today, 250m, 300m, 40);
            TestEnv.Insert("TMOVSTATUSOS", "CODMOVSTATUSOS, CODEMPRESA, IDMOV, STATUSOS, OBSERVACAO, DATAHORA",
                800, 1, 900, 7, "Retirar após 14h.", DateTime.Now);

            var sent = TestEnv.Sent("wapp-outbox.jsonl", () => new ScheduleController().SendStatusOs(0));

            // Placeholders resolve as [NUM] to NUMEROMOV, [DSOS] to the status DESCRICAO and
            // [OBSOS] to the OBSERVACAO of the TMOVSTATUSOS row.
            Assert.Equal("Ana, a OS OS-900 do veículo ABC1D23 está pronta. Retirar após 14h.", (string)sent.Single()["content"]);
            // Marking the status row sent is what keeps the next run from repeating the message.
            Assert.Equal("T", TestEnv.Query("SELECT WHATSAPPENVIADO FROM TMOVSTATUSOS WHERE CODMOVSTATUSOS = @p0", 800).Single()[0]);
        }
    }
}
