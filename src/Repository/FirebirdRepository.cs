/*
 * Reads messaging rules, holidays, sectors, users, requests and the clients, appointments,
 * service-order status changes and receivables due a message from a Firebird database chosen by an
 * integer index, and writes send history and status flags back. Each method gets a connection from
 * ConnectionDatabase.getInstancia().getConexao(database), opens it, runs one query or a batch
 * inside a transaction, copies reader columns into model objects and closes the connection in
 * finally, so no connection is held between calls. The rule readers return the company, branch,
 * rule id and rule type that fb_GetScheduleClinic, fb_GetTickets and fb_GetClientsBirthday take as
 * filters. Those three queries skip a client or document whose latest FCFOHISTENVIOMSG row of
 * sending type 'A' shows a successful send, and fb_InsertMessageLog writes exactly such rows. On
 * FbException most methods log, some also print to the console, and all rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValnoLin.Helper;
using ValnoLin.Model;
using FirebirdSql.Data.FirebirdClient;

namespace ValnoLin.Repository
{
    /// <summary>
    /// Holds only static members and has a private constructor, so it is never instantiated and
    /// keeps no state between calls.
    /// </summary>
    class FirebirdRepository
    {
        /// <summary>
        /// Private so that callers use the static methods directly.
        /// </summary>
        private FirebirdRepository() { }

        /// <summary>
        /// Returns the clinic message rules that are not marked inactive and that have a sector API
        /// key. The filter GS.APIKEY IS NOT NULL turns the LEFT JOIN to GSETOR into a required
        /// match, so a rule with no sector, or with a sector that has no key, is left out.
        /// FMENSAGENS stays optional, so a rule whose message row is missing still comes back, with
        /// message left unset. An empty result gives an empty list.
        /// </summary>
        public static List<RulesClinic> fb_GetRulesClinic(int database)
        {
            // The using block disposes the connection even if Close in finally is skipped; every
            // method in this class follows the same pattern.
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    // The reader indexes below follow this SELECT order: 0 CODEMPRESA, 1 IDREGRA,
                    // 2 CODFILIAL, 3 DESCRICAO, 4 IDMSG, 5 ENVIARAGENDAMENTO, 6 HORASANTES, 7
                    // DIASANTES, 8 NAOENVIANOFIMSEMANAFERIADO, 9 MENSAGEM, 10 APIKEY. Reordering
                    // the columns means changing every index.
                    FbCommand comm = new FbCommand(@"SELECT TCR.CODEMPRESA, TCR.IDREGRA, TCR.CODFILIAL, TCR.DESCRICAO, TCR.IDMSG, TCR.ENVIARAGENDAMENTO, TCR.HORASANTES,
                                                            TCR.DIASANTES, TCR.NAOENVIANOFIMSEMANAFERIADO, FM.MENSAGEM, GS.APIKEY
                                                    FROM TCLINICAREGRAENVIOMSG TCR
                                                    LEFT JOIN FMENSAGENS FM ON(TCR.CODEMPRESA = FM.CODEMPRESA AND TCR.IDMSG = FM.IDMSG)
                                                    LEFT JOIN GSETOR GS ON(GS.IDSETOR = TCR.IDSETOR AND GS.CODEMPRESA = TCR.CODEMPRESA)
                                                    WHERE
                                                            TCR.INATIVO <> 'T' AND
                                                            GS.APIKEY IS NOT NULL ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<RulesClinic> rulescollection = new List<RulesClinic>();
                    while (fb_reader.Read())
                    {
                        // Go for the next line.
                        RulesClinic rule = new RulesClinic();

                        // Mandatory fields
                        rule.companyCode = Convert.ToInt32(fb_reader[0]);
                        // The mandatory columns are converted without a DBNull check, so a NULL
                        // here makes Convert.ToInt32 throw InvalidCastException, which the
                        // FbException handler does not catch or log.
                        rule.id = Convert.ToInt32(fb_reader[1]);
                        rule.branchCode = Convert.ToInt32(fb_reader[2]);
                        // IDMSG sits at index 4, after DESCRICAO, even though it is read here with
                        // the other required integers.
                        rule.idMessage = Convert.ToInt32(fb_reader[4]);

                        // Description
                        if (fb_reader[3] != DBNull.Value)
                        {
                            rule.description = fb_reader[3].ToString();
                        }

                        // Send schedule
                        if (fb_reader[5] != DBNull.Value)
                        {
                            // Flag columns hold 'T' or 'F'; only the exact text "T" gives true,
                            // and any other value gives false. A NULL leaves the model's default.
                            rule.sendSchedule = (fb_reader[5].ToString() == "T");
                        }

                        // Hours before 
                        if (fb_reader[6] != DBNull.Value)
                        {
                            // A direct cast, not a conversion: the column must come back as a
                            // TimeSpan, as the Firebird provider returns TIME values. Any other
                            // stored type throws InvalidCastException.
                            rule.hoursBefore = (TimeSpan)(fb_reader[6]);
                        }

                        // Days before 
                        if (fb_reader[7] != DBNull.Value)
                        {
                            rule.daysBefore = Convert.ToInt32(fb_reader[7]);
                        }

                        // Not weekend and holidays
                        if (fb_reader[8] != DBNull.Value)
                        {
                            rule.notWeekendsAndHolidays = (fb_reader[8].ToString() == "T");
                        }

                        // Message 
                        if (fb_reader[9] != DBNull.Value)
                        {
                            rule.message = fb_reader[9].ToString();
                        }

                        // ApiKey
                        if (fb_reader[10] != DBNull.Value)
                        {
                            rule.apikey = fb_reader[10].ToString();
                        }

                        // One RulesClinic is added per row, and rows are not merged, so a rule
                        // matching two sector rows would appear twice.
                        rulescollection.Add(rule);
                    }

                    return rulescollection;
                }
                catch (FbException FbEx)
                {
                    // Clinic rule failures go to the schedule log through WriteScheduleLog, while
                    // the other readers use WriteLog.
                    Useful.WriteScheduleLog("Falha na obtenção de dados TCLINICAREGRAENVIOMSG. Erro: " + FbEx.ToString(), database);
                    throw FbEx;
                }
                finally
                {                    
                    // Runs on both the return path and the rethrow path, before the using block
                    // disposes the connection.
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the billing, information and birthday rules that are active on dateNow. A rule
        /// qualifies when DATAINICIO is NULL or not after dateNow, and DATAFIM is NULL or not
        /// before it. For example, a rule with no start date that ended the day before dateNow is
        /// excluded. As in fb_GetRulesClinic, inactive rules and rules without a sector API key are
        /// dropped.
        /// </summary>
        public static List<RulesBilling> fb_GetRulesBilling(string dateNow, int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    // dateNow is pasted into the SQL between quotes, with a space on each side, so
                    // it must be a text Firebird accepts as a date literal. Indexes below follow
                    // this column order, from 0 CODEMPRESA through 20 CODREGIAO.
                    FbCommand comm = new FbCommand(@"SELECT FR.CODEMPRESA, FR.IDREGRA, FR.CODFILIAL, FR.TIPOREGRA, FR.DESCRICAO, FR.IDMSG,
                                                            FR.INTERVALOENVIO, FR.HORAENVIO, FR.ANTESVENCER, FR.VENCIDOATE, FR.VENCIDOSHA, 
                                                            FR.VENCIDOMAISQUE, FR.DIAVENCIMENTO, FR.DIAANIVERSARIO, FR.DIAANTESANIVERSARIO, 
                                                            FM.MENSAGEM, GS.APIKEY, FR.INCLUIRLANCCOMBOLETO, FR.ENVIARLANCNAMGS, FR.NAOENVIANOFIMSEMANAFERIADO, FR.CODREGIAO
                                                     FROM FREGRACOBRANCA FR
                                                        LEFT JOIN FMENSAGENS FM ON (FR.CODEMPRESA = FM.CODEMPRESA AND FR.IDMSG = FM.IDMSG)
                                                        LEFT JOIN GSETOR GS ON (GS.IDSETOR = FR.IDSETOR AND GS.CODEMPRESA = FR.CODEMPRESA)
                                                    WHERE 
                                                        (FR.DATAINICIO <= ' " + dateNow + @" ' OR FR.DATAINICIO IS NULL) AND
                                                        (FR.DATAFIM >= ' " + dateNow + @" ' OR FR.DATAFIM IS NULL)  AND
                                                        FR.INATIVO <> 'T' AND
                                                        GS.APIKEY IS NOT NULL ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<RulesBilling> rulescollection = new List<RulesBilling>();
                    while (fb_reader.Read())
                    {
                        // Go for the next line.
                        RulesBilling rule = new RulesBilling();

                        // Mandatory fields
                        rule.companyCode = Convert.ToInt32(fb_reader[0]);
                        rule.id = Convert.ToInt32(fb_reader[1]);
                        rule.branchCode = Convert.ToInt32(fb_reader[2]);
                        // IDMSG is index 5 here because TIPOREGRA (3) and DESCRICAO (4) come
                        // before it.
                        rule.idMessage = Convert.ToInt32(fb_reader[5]);

                        // Type Rule
                        if (fb_reader[3] != DBNull.Value)
                        {
                            // Same rule type mapping as elsewhere: any value other than 1 or 2 is a
                            // birthday rule.
                            rule.typeRule = Convert.ToInt32(fb_reader[3]) == 1 ? TypeRule.Billing : Convert.ToInt32(fb_reader[3]) == 2 ? TypeRule.Information : TypeRule.Birthday;
                        }

                        // Description
                        if (fb_reader[4] != DBNull.Value)
                        {
                            rule.description = fb_reader[4].ToString();
                        }

                        // IntervalDay
                        if (fb_reader[6] != DBNull.Value)
                        {
                            // If INTERVALOENVIO is NULL, neither intervalDay nor withInterval is
                            // assigned.
                            rule.intervalDay = Convert.ToInt32(fb_reader[6]);
                            // Derived from the interval value: 0 or a negative number gives false,
                            // and 3 gives true.
                            rule.withInterval = rule.intervalDay > 0;
                        }

                        // Hour send
                        if (fb_reader[7] != DBNull.Value)
                        {
                            // HORAENVIO must come back as a TimeSpan for this cast to succeed.
                            rule.timeToSend = (TimeSpan)(fb_reader[7]);
                        }

                        // Before expire day
                        if (fb_reader[8] != DBNull.Value)
                        {
                            // The four expiry day counts are copied one to one; each stays at its
                            // default when its column is NULL.
                            rule.expiryBeforeDay = Convert.ToInt32(fb_reader[8]);
                        }

                        // Expire up to (Day)
                        if (fb_reader[9] != DBNull.Value)
                        {
                            rule.expiredUpToDay = Convert.ToInt32(fb_reader[9]);
                        }

                        // Expire ago (Day)
                        if (fb_reader[10] != DBNull.Value)
                        {
                            rule.expiredAgoDay = Convert.ToInt32(fb_reader[10]);
                        }

                        // Expire from (Day)
                        if (fb_reader[11] != DBNull.Value)
                        {
                            rule.expiredFromDay = Convert.ToInt32(fb_reader[11]);
                        }

                        // Expired Today
                        if (fb_reader[12] != DBNull.Value)
                        {
                            // DIAVENCIMENTO is a 'T'/'F' flag stored as expiredToday.
                            rule.expiredToday = (fb_reader[12].ToString() == "T");
                        }

                        // Birthday Send
                        if (fb_reader[13] != DBNull.Value)
                        {
                            // DIAANIVERSARIO is the flag for birthday sending, and
                            // DIAANTESANIVERSARIO, next, is its day offset.
                            rule.birthdaySend = (fb_reader[13].ToString() == "T");
                        }

                        // Before birthday (Day)
                        if (fb_reader[14] != DBNull.Value)
                        {
                            rule.birthdayBeforeDay = Convert.ToInt32(fb_reader[14]);
                        }

                        // Message
                        if (fb_reader[15] != DBNull.Value)
                        {
                            rule.message = fb_reader[15].ToString();
                        }

                        // ApiKey
                        if (fb_reader[16] != DBNull.Value)
                        {
                            rule.apikey = fb_reader[16].ToString();
                        }

                        // INCLUIRLANCCOMBOLETO
                        if (fb_reader[17] != DBNull.Value)
                        {
                            // Only the text "T" gives true for INCLUIRLANCCOMBOLETO and for
                            // ENVIARLANCNAMGS below.
                            rule.withBoleto = (fb_reader[17].ToString() == "T");
                        }
                        //ENVIARLANCNAMGS
                        if (fb_reader[18] != DBNull.Value)
                        {
                            rule.sendTickets = (fb_reader[18].ToString() == "T");
                        }

                        // Dont send in holidays and weekend
                        if (fb_reader[19] != DBNull.Value)
                        {
                            rule.notWeekendsAndHolidays = (fb_reader[19].ToString() == "T");
                        }

                        // Region Code
                        if (fb_reader[20] != DBNull.Value)
                        {
                            // regionCode stays unset when CODREGIAO is NULL; fb_GetTickets adds a
                            // region filter only when it is given a region value.
                            rule.regionCode = Convert.ToInt32(fb_reader[20]);
                        }

                        rulescollection.Add(rule);
                    }

                    return rulescollection;
                }
                catch (FbException FbEx)
                {
                    // The table name in the message identifies which reader failed; the exception
                    // is rethrown after logging.
                    Useful.WriteLog("Falha na obtenção de dados FREGRACOBRANCA. Erro: " + FbEx.ToString(), database);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Reads the CGC column of the company with CODEMPRESA 1; the company code is fixed in the
        /// query, not taken from a parameter. It returns null when there is no such row or when the
        /// value is NULL.
        /// </summary>
        public static string Fb_GetCnpj(int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    FbCommand comm = new FbCommand(@" SELECT G.CGC FROM GEMPRESA G WHERE G.CODEMPRESA = 1 ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    string cnpj = null;
                    // The loop reads every row, so if more than one row matched, the last non-NULL
                    // value would win.
                    while (fb_reader.Read())
                    {

                        if (fb_reader[0] != DBNull.Value)
                        {
                            cnpj = fb_reader[0].ToString();
                        }
                    }
                    return cnpj;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados GEMPRESA. Erro: " + FbEx.ToString(), database);
                    // Besides the log file, this reader and several below also print the exception
                    // to the console before rethrowing.
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }

        }
        /// <summary>
        /// Returns the holidays recorded for one company as day, month and year numbers. A NULL
        /// part is left at the model's default rather than skipped, so the list always has one
        /// entry per row.
        /// </summary>
        public static List<Holiday> Fb_GetHolidays(int database, int companyCode)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    // companyCode is an int, so it is joined into the SQL as a plain number.
                    FbCommand comm = new FbCommand(@" SELECT F.DIA, F.MES, F.ANO FROM GFERIADO F WHERE F.CODEMPRESA = " + companyCode + " ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<Holiday> holidaysColl = new List<Holiday>();
                    while (fb_reader.Read())
                    {
                        Holiday holiday = new Holiday();

                        if (fb_reader[0] != DBNull.Value)
                        {
                            holiday.day = Convert.ToInt32(fb_reader[0]);
                        }

                        if (fb_reader[1] != DBNull.Value)
                        {
                            holiday.month = Convert.ToInt32(fb_reader[1]);
                        }

                        if (fb_reader[2] != DBNull.Value)
                        {
                            // A stored year of 0 is replaced by the current year of the running
                            // machine. For example, a row 25 / 12 / 0 comes back as 25 December of
                            // the current year, while a row with year 2023 keeps 2023.
                            holiday.year = Convert.ToInt32(fb_reader[2]) == 0 ? DateTime.Now.Year : Convert.ToInt32(fb_reader[2]);
                        }

                        holidaysColl.Add(holiday);
                    }
                    return holidaysColl;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados GFERIADO. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns every sector not marked inactive, with its API key as the token, including
        /// sectors that have no key.
        /// </summary>
        public static  List<WappSector> Fb_GetTokensWapp(int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();

                    // Unlike the rule queries, this one does not filter on APIKEY, so token may
                    // stay null.
                    FbCommand comm = new FbCommand(@" SELECT GS.IDSETOR, GS.DESCRICAO, GS.APIKEY FROM GSETOR GS WHERE GS.INATIVO <> 'T' ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<WappSector> wappcoll = new List<WappSector>();
                    while (fb_reader.Read())
                    {
                        WappSector wapp = new WappSector();

                        if (fb_reader[0] != DBNull.Value)
                        {
                            // A direct (int) cast, not Convert.ToInt32: IDSETOR must come back
                            // boxed as a 32-bit int, and a column read as another numeric type
                            // throws InvalidCastException.
                            wapp.id = (int)fb_reader[0];
                        }

                        if (fb_reader[1] != DBNull.Value)
                        {
                            wapp.description = fb_reader[1].ToString();
                        }

                        if (fb_reader[2] != DBNull.Value)
                        {
                            wapp.token = fb_reader[2].ToString();
                        }

                        wappcoll.Add(wapp);
                    }
                    return wappcoll;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados GSETOR. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns the active TVENDEDOR rows that have an OBS value, taking name, first phone and
        /// the OBS text as the user's code.
        /// </summary>
        public static List<User> Fb_GetUsers(int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();

                    // Because of OBS IS NOT NULL, index 2 is never NULL in the result; the check
                    // below only covers index 0 and 1 being NULL.
                    FbCommand comm = new FbCommand(@" SELECT VE.NOME, VE.TELEFONE1, VE.OBS FROM TVENDEDOR VE WHERE VE.INATIVO <> 'T' AND OBS IS NOT NULL ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<User> useradmcoll = new List<User>();
                    while (fb_reader.Read())
                    {
                        User useradm = new User();

                        if (fb_reader[0] != DBNull.Value)
                        {
                            useradm.name = fb_reader[0].ToString();
                        }

                        if (fb_reader[1] != DBNull.Value)
                        {
                            useradm.phoneNumber = fb_reader[1].ToString();
                        }

                        if (fb_reader[2] != DBNull.Value)
                        {
                            // The OBS text is stored unchanged as the user's code.
                            useradm.code = fb_reader[2].ToString();
                        }

                        useradmcoll.Add(useradm);
                    }
                    return useradmcoll;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados TVENDEDOR. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns requests with STATUS 'A' whose IDSOLICITA does not appear as IDCONTEUDO in a
        /// ZFCMLOG row with TIPONOTIFICACAO 1, so a logged notification removes the request from
        /// later reads.
        /// </summary>
        public static List<Request> Fb_GetRequests(int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();

                    // SELECT * means the indexes below depend on GSOLICITACAO's column order in
                    // the table definition; adding or reordering table columns shifts the mapping.
                    FbCommand comm = new FbCommand(@" SELECT * FROM GSOLICITACAO GS WHERE GS.STATUS = 'A' AND GS.IDSOLICITA NOT IN (SELECT LOG.IDCONTEUDO FROM ZFCMLOG LOG WHERE LOG.TIPONOTIFICACAO = 1)", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<Request> requestscoll = new List<Request>();
                    while (fb_reader.Read())
                    {
                        Request request = new Request();

                        // Index 0 is converted without a DBNull check and must hold a number.
                        request.id = Convert.ToInt32(fb_reader[0]);
                        // DBNull.ToString() returns an empty string, so a NULL at index 2 or index
                        // 10 gives "" rather than null.
                        request.option = fb_reader[2].ToString();

                        if (fb_reader[4] != DBNull.Value)
                        {
                            request.user = fb_reader[4].ToString();
                        }
                        if (fb_reader[5] != DBNull.Value)
                        {
                            request.requestInfo = fb_reader[5].ToString();
                        }
                        if (fb_reader[9] != DBNull.Value)
                        {
                            // The date is kept as the text ToString produces, which follows the
                            // running machine's culture, and is not parsed.
                            request.date = fb_reader[9].ToString();
                        }
                        request.text = fb_reader[10].ToString();

                        requestscoll.Add(request);
                    }
                    return requestscoll;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados GSOLICITACAO. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the active clients of one company whose birth day and month equal dateFormated
        /// and who are still due a message today. SUBSTRING(CF.DATANASC FROM 6 FOR 5) takes
        /// characters 6 to 10 of the date's text, which for 'YYYY-MM-DD' is 'MM-DD', so
        /// dateFormated must look like "03-15". Clients with the given branch or with no branch
        /// both match.
        /// </summary>
        public static List<Client> fb_GetClientsBirthday(int companyCode, string dateFormated, int typeRule,
                                                            int branchCode, int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    // The history join takes the latest FCFOHISTENVIOMSG row of sending type 'A'
                    // and rule type typeRule for the client, by DATAHORA. Unlike the ticket query
                    // it does not filter on the rule id. A client passes when that row is from
                    // before today, when there is none, or when its ENVIADO is 'F'. A successful
                    // send earlier today therefore blocks a second message until tomorrow.
                    FbCommand comm = new FbCommand(@"SELECT CF.CODCFO, CF.NOME, CF.NOMEFANTASIA, CF.FAX, CFH.DATAHORA, CFH.ERRO, CFH.TIPOREGRA, GF.NOMEFANTASIA, GF.NOME
                            FROM FCFO CF
                            LEFT JOIN GEMPRESA GE ON GE.CODEMPRESA = CF.CODEMPRESA
                            LEFT JOIN GFILIAL GF ON GF.CODFILIAL = CF.CODFILIAL AND GF.CODEMPRESA = CF.CODEMPRESA
                            LEFT JOIN FCFOHISTENVIOMSG CFH ON
                                CF.CODCFO =  CFH.CODCFO AND
                                CF.CODEMPRESA = CFH.CODEMPRESA AND
                                CFH.DATAHORA = (SELECT FIRST 1 CFH1.DATAHORA
                                                    FROM FCFOHISTENVIOMSG CFH1
                                                    WHERE  CF.CODCFO = CFH1.CODCFO AND
                                                           CF.CODEMPRESA = CFH1.CODEMPRESA AND
                                                           CFH1.TIPOENVIO = 'A' AND
                                                           CFH1.TIPOREGRA = " + typeRule + @"
                                                    ORDER BY CFH1.DATAHORA DESC )
                          WHERE CF.CODEMPRESA = " + companyCode + @" AND
                                (CF.CODFILIAL = " + branchCode + @" OR CF.CODFILIAL IS NULL) AND
                                SUBSTRING(CF.DATANASC FROM 6 FOR 5) = '" + dateFormated + @"' AND
                                CF.ATIVO = 'T' AND
                                (CAST(CFH.DATAHORA AS DATE) < CURRENT_DATE OR (CFH.DATAHORA IS NULL) OR (CFH.ENVIADO = 'F') )", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<Client> clientColl = new List<Client>();
                    while (fb_reader.Read())
                    {
                        Client client = new Client();

                        // CODCFO is read without a DBNull check; a NULL would become an empty
                        // string.
                        client.code = fb_reader[0].ToString();

                        if (fb_reader[1] != DBNull.Value)
                        {
                            client.name = fb_reader[1].ToString();
                        }
                        if (fb_reader[2] != DBNull.Value)
                        {
                            client.nameFantasy = fb_reader[2].ToString();
                        }
                        if (fb_reader[3] != DBNull.Value)
                        {
                            client.phoneNumber = fb_reader[3].ToString();
                        }

                        // Historic 

                        if (fb_reader[4] != DBNull.Value)
                        {
                            // The hist_ fields describe the matched history row and stay at their
                            // defaults when the client has no history.
                            client.hist_sendDate = Convert.ToDateTime(fb_reader[4]);
                        }

                        if (fb_reader[5] != DBNull.Value)
                        {
                            // ERRO is a 'T'/'F' flag; only "T" marks the last send as failed.
                            client.hist_hasError = (fb_reader[5].ToString() == "T");
                        }

                        if (fb_reader[6] != DBNull.Value)
                        {
                            client.hist_typeRule = Convert.ToInt32(fb_reader[6]) == 1 ? TypeRule.Billing : Convert.ToInt32(fb_reader[6]) == 2 ? TypeRule.Information : TypeRule.Birthday;
                        }

                        // Branch
                        if (fb_reader[7] != DBNull.Value)
                        {
                            // Both names come from the client's branch in GFILIAL, not from
                            // GEMPRESA, and are stored as the company names used in the message.
                            client.companyNameFantasy = fb_reader[7].ToString();
                        }

                        if (fb_reader[8] != DBNull.Value)
                        {
                            client.companyName = fb_reader[8].ToString();
                        }


                        clientColl.Add(client);
                    }
                    return clientColl;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados fb_GetClientsBirthday. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns up to 25 appointments of one company and branch that are still due a message
        /// under rule idRule. Clients with NAOENVIARCARTACOBR 'T' are left out; a NULL flag counts
        /// as 'F'. An appointment is pending when its latest history row for this rule id, rule
        /// type and appointment id (IDLAN) is missing or has ENVIADO 'F'. Since this check has no
        /// date part, one successful send blocks that appointment for this rule for good.
        /// </summary>
        public static List<ScheduleClinic> fb_GetScheduleClinic(int companyCode, int branchCode, int idRule,
                                                                    int typeRule, int database,
                                                                    int daysBefore, int hourBeforeinSeconds,
                                                                    bool sendSchedule)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    // When sendSchedule is true the condition is empty, so every pending
                    // appointment of the branch qualifies whatever its date and time. Otherwise
                    // the appointment must fall daysBefore days after today and the current time
                    // must lie between HORAAGENDAMENTO minus hourBeforeinSeconds and 1800 seconds
                    // later. For example, 14:00 with 7200 seconds gives a window from 12:00 to
                    // 12:30. The text ends in AND so it joins the branch condition that follows
                    // it.
                    string condition = sendSchedule ? "" : @" ((TCA.DATAAGENDAMENTO = CURRENT_DATE + " + daysBefore + @" ) AND (TCA.HORAAGENDAMENTO - " + hourBeforeinSeconds + @" <= CURRENT_TIME AND TCA.HORAAGENDAMENTO - " + hourBeforeinSeconds + @" +1800 >= CURRENT_TIME )) AND  ";

                    conn.Open();
                    // FIRST 25 has no ORDER BY, so the query does not fix which 25 pending
                    // appointments a call returns; the rest are found on later calls once these
                    // are logged.
                    FbCommand comm = new FbCommand(@"SELECT FIRST 25 TCA.IDAGENDAMENTO, TCA.CODCFO, TCA.DATAAGENDAMENTO, TCA.HORAAGENDAMENTO, 
                         CF.NOME AS NOMECLIENTE, CF.NOMEFANTASIA AS APELIDOCLIENTE, CF.FAX AS NUMEROWHATS, 
                         GF.NOMEFANTASIA AS NOMEEMPRESA, GF.NOME AS RAZAOEMPRESA FROM  TCLINICAAGENDAMENTO TCA 
                        LEFT JOIN GFILIAL GF ON (TCA.CODFILIAL = GF.CODFILIAL AND TCA.CODEMPRESA = GF.CODEMPRESA) 
                        LEFT JOIN FCFO CF ON TCA.CODCFO = CF.CODCFO AND TCA.CODEMPRESA = CF.CODEMPRESA 
                        LEFT JOIN FCFOHISTENVIOMSG CFH ON 
                            CF.CODCFO = CFH.CODCFO AND 
                            CF.CODEMPRESA = CFH.CODEMPRESA AND 
                            CFH.ID = (SELECT FIRST 1 CFH1.ID
                                    FROM FCFOHISTENVIOMSG CFH1
                                    WHERE  CF.CODCFO = CFH1.CODCFO AND
                                           CF.CODEMPRESA = CFH1.CODEMPRESA AND
                                           CFH1.TIPOENVIO = 'A' AND
                                           CFH1.TIPOREGRA = " + typeRule + @" AND
                                           CFH1.IDREGRA = " + idRule + @" AND
                                           CFH1.IDLAN = TCA.IDAGENDAMENTO
                                    ORDER BY CFH1.DATAHORA DESC ) WHERE  COALESCE(CF.NAOENVIARCARTACOBR,'F') <> 'T' AND
                        " + condition + @" TCA.CODFILIAL = " + branchCode + @" AND
                        TCA.CODEMPRESA = " + companyCode + @" AND
                        ((CFH.ID IS NULL) OR (CFH.ENVIADO = 'F')) ", conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<ScheduleClinic> scheduleColl = new List<ScheduleClinic>();
                    while (fb_reader.Read())
                    {
                        ScheduleClinic schedule = new ScheduleClinic();

                        // Id, client code, date and time are read without DBNull checks; a NULL
                        // appointment date or id makes the Convert call throw
                        // InvalidCastException.
                        schedule.id = Convert.ToInt32(fb_reader[0]);
                        schedule.clientCode = fb_reader[1].ToString();
                        schedule.scheduledDate = Convert.ToDateTime(fb_reader[2]);
                        // The time is parsed from its text form, which must be in a format
                        // TimeSpan.Parse accepts, such as "14:00:00".
                        schedule.scheduledTime = TimeSpan.Parse(fb_reader[3].ToString());
                        // The client and branch names use ToString without a DBNull check, so a
                        // missing client or branch gives empty strings, not null.
                        schedule.clientName = fb_reader[4].ToString();
                        schedule.clientNameFantasy = fb_reader[5].ToString();
                        if (fb_reader[6] != DBNull.Value)
                        {
                            schedule.phoneNumber = fb_reader[6].ToString();
                        }
                        schedule.companyNameFantasy = fb_reader[7].ToString();
                        schedule.companyName = fb_reader[8].ToString();

                        scheduleColl.Add(schedule);
                    }
                    return scheduleColl;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados fb_GetScheduleClinic. Erro: " + FbEx.ToString(), database);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Returns today's service-order status changes whose status is set to send by WhatsApp and
        /// whose WHATSAPPENVIADO is not 'T'; a NULL flag counts as 'F'. When the order's client is
        /// the one named by the T_CODCFOCONSUMIDOR parameter, name and phones come from the TMOV
        /// consumer fields, and otherwise from FCFO. fb_UpdateStatusOs writes the flag that removes
        /// a row from later reads.
        /// </summary>
        public static List<StatusOs> fb_GetStatusOs(int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {

                try
                {
                    conn.Open();
                    
                    // Columns are read by alias below, so their order here does not matter, but
                    // each alias must match the name used in the reader.
                    var query = @"
                            SELECT  
                                MS.CODMOVSTATUSOS, 
                                MS.CODEMPRESA,
                                G.NOMEFANTASIA AS COMPANY_NAMEFANTASY,
                                G.NOME AS COMPANY_NAME,
                                F.CODCFO AS CLIENT_CODE,
                                CASE
                                    WHEN PARAM.CODE_CONSUMIDOR = F.CODCFO
                                    THEN M.NOMECONSUMIDOR
                                    ELSE F.NOMEFANTASIA
                                END AS CLIENT_NAMEFANTASY,
                                CASE
                                    WHEN PARAM.CODE_CONSUMIDOR = F.CODCFO
                                    THEN M.NOMECONSUMIDOR
                                    ELSE F.NOME
                                END AS CLIENT_NAME,
                                CASE
                                    WHEN PARAM.CODE_CONSUMIDOR = F.CODCFO
                                    THEN M.TELCONSUMIDOR
                                    ELSE F.FAX
                                END AS CLIENT_PHONE,
                                CASE
                                    WHEN PARAM.CODE_CONSUMIDOR = F.CODCFO
                                    THEN M.TELCONSUMIDOR2
                                    ELSE F.FAX
                                END AS CLIENT_PHONE2,
                                M.NUMEROMOV, 
                                M.DATAEMISSAO, 
                                M.VALORLIQUIDO, 
                                M.VALORBRUTO, 
                                STAT.DESCRICAO AS NEW_STATUS,
                                O.NUMEROSERIE AS PLACA, 
                                MS.OBSERVACAO AS NOTES_NEW_STATUS,
                                FM.MENSAGEM, GS.APIKEY
                            FROM TMOVSTATUSOS MS
                            LEFT JOIN TSTATUSOS STAT ON (STAT.CODSTATUS = MS.STATUSOS AND STAT.CODEMPRESA = MS.CODEMPRESA)
                            LEFT JOIN TMOV M ON (M.IDMOV = MS.IDMOV AND M.CODEMPRESA = MS.CODEMPRESA)
                            LEFT JOIN GEMPRESA G ON (G.CODEMPRESA = MS.CODEMPRESA)
                            LEFT JOIN FCFO F ON (M.CODCFO = F.CODCFO AND M.CODEMPRESA = F.CODEMPRESA)
                            LEFT JOIN FOBJETOS O ON (O.CODEMPRESA = M.CODEMPRESA AND O.IDOBJETO = M.IDOBJETO)
                            LEFT JOIN FMENSAGENS FM ON(STAT.CODEMPRESA = FM.CODEMPRESA AND STAT.IDMSG = FM.IDMSG)
                            LEFT JOIN GSETOR GS ON(GS.IDSETOR = STAT.IDSETOR AND GS.CODEMPRESA = STAT.CODEMPRESA)
                            LEFT JOIN ( SELECT P.PARVALOR AS CODE_CONSUMIDOR, P.CODEMPRESA 
                                        FROM GPARAMETROS P 
                                        WHERE P.PARAMETRO = 'T_CODCFOCONSUMIDOR') PARAM
                                        ON PARAM.CODEMPRESA = MS.CODEMPRESA
                            WHERE   CAST(MS.DATAHORA AS DATE) = CURRENT_DATE
                                    AND STAT.ENVIARWHATSAPP = 'T'
                                    AND COALESCE(MS.WHATSAPPENVIADO,'F') <> 'T' ;
                        ";

                    FbCommand comm = new FbCommand(query, conn);
                    // The full query text is written to the general log on every call, before it
                    // runs.
                    Useful.WriteGeneralLog(query, database);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<StatusOs> statusOsColl = new List<StatusOs>();
                    
                    while (fb_reader.Read())
                    {
                        // ToString turns NULL text columns into "", but DATAEMISSAO, VALORLIQUIDO,
                        // VALORBRUTO and the two ids go through Convert, so a NULL in any of them
                        // throws InvalidCastException, which is not an FbException and is not
                        // logged here.
                        StatusOs statusos = new StatusOs
                        {
                            id = Convert.ToInt32(fb_reader["CODMOVSTATUSOS"]),
                            companyCode = Convert.ToInt32(fb_reader["CODEMPRESA"]),
                            companyNameFantasy = fb_reader["COMPANY_NAMEFANTASY"].ToString(),
                            companyName = fb_reader["COMPANY_NAME"].ToString(),
                            clientCode = fb_reader["CLIENT_CODE"].ToString(),
                            clientNameFantasy = fb_reader["CLIENT_NAMEFANTASY"].ToString(),
                            clientName = fb_reader["CLIENT_NAME"].ToString(),
                            phoneNumber = fb_reader["CLIENT_PHONE"].ToString(),
                            phoneNumber2 = fb_reader["CLIENT_PHONE2"].ToString(),
                            documentNumber = fb_reader["NUMEROMOV"].ToString(),
                            emissionDate = Convert.ToDateTime(fb_reader["DATAEMISSAO"]),
                            totalValue = Convert.ToDouble(fb_reader["VALORLIQUIDO"]),
                            subTotalValue = Convert.ToDouble(fb_reader["VALORBRUTO"]),
                            descriptionStatusOs = fb_reader["NEW_STATUS"].ToString(),
                            placa = fb_reader["PLACA"].ToString(),
                            notesStatusOs = fb_reader["NOTES_NEW_STATUS"].ToString(),
                            message = fb_reader["MENSAGEM"].ToString(),
                            apikey = fb_reader["APIKEY"].ToString()
                        };

                        statusOsColl.Add(statusos);
                    }

                    return statusOsColl;
                }

                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados fb_GetStatusOs. Erro: " + FbEx.ToString(), database);
                    throw FbEx;
                }

                finally
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Returns up to 25 open receivables of one company and branch that are due between
        /// dateStart and dateEnd and still due a message under rule idRule. Both dates are pasted
        /// as quoted literals and must be texts Firebird reads as dates. A document is pending when
        /// its client's latest history row for this rule type and rule id is from before today,
        /// missing, or has ENVIADO 'F'. regionCode adds a client region filter only when it has a
        /// value.
        /// </summary>
        public static List<Ticket> fb_GetTickets(int companyCode, int branchCode,
                                                    string dateStart, string dateEnd, int typeRule,
                                                    bool hasBolNumber, int idRule, int database, int? regionCode)
        {
            // When hasBolNumber is true no boleto filter is added, so documents with and without a
            // boleto number both qualify; when false only documents without BOL_NUMERO qualify.
            // The trailing AND joins the history condition that follows.
            string bol_condition = hasBolNumber ? "" : "L.BOL_NUMERO IS NULL AND";

            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                try
                {
                    conn.Open();
                    // Interest, fine and their grace periods are subqueries on GPARAMETROS per
                    // company, returned as PARVALOR text. A document must differ in due and
                    // emission date or have a boleto number. If the rule has no
                    // FREGRACOBRANCATIPODOC rows every document type qualifies; otherwise only the
                    // listed types do.
                    string query = @"
                                    SELECT FIRST 25 L.IDLAN, GF.NOME, TD.DESCRICAO, L.CODCFO, CF.NOME, L.NUMERODOCUMENTO,
                                           L.PARCELA, L.NPARCELA, L.DATAVENCIMENTO, L.DATAEMISSAO, L.VALORORIGINAL,
                                           (SELECT GP.PARVALOR AS PERCJUR FROM GPARAMETROS GP WHERE GP.PARAMETRO = 'F_JUROS' AND GP.CODEMPRESA = L.CODEMPRESA),
                                           (SELECT GP.PARVALOR AS PERCMUL FROM GPARAMETROS GP WHERE GP.PARAMETRO = 'F_PERCMULTADEFAULT' AND GP.CODEMPRESA = L.CODEMPRESA),
                                           L.TIPOJUROSDIA, CF.FAX, CF.EMAIL, L.BOL_NUMERO,
                                           L.CODBARRABOLETO, L.DESCONTODIA, GF.NOMEFANTASIA, CF.NOMEFANTASIA,
                                           (SELECT GP.PARVALOR AS CARJUR FROM GPARAMETROS GP WHERE GP.PARAMETRO = 'F_DIASCARENCIAJUROS' AND GP.CODEMPRESA = L.CODEMPRESA),
                                           (SELECT GP.PARVALOR AS CARMUL FROM GPARAMETROS GP WHERE GP.PARAMETRO = 'F_CARENCIAMULTA' AND GP.CODEMPRESA = L.CODEMPRESA),
                                           CFH.DATAHORA, CFH.ERRO, CFH.TIPOREGRA
                                    FROM FLAN L
                                        LEFT JOIN GFILIAL GF ON (L.CODFILIAL = GF.CODFILIAL AND L.CODEMPRESA = GF.CODEMPRESA)
                                        LEFT JOIN FTIPODOC TD ON L.CODTDO = TD.CODTIPODOC AND L.CODEMPRESA = TD.CODEMPRESA
                                        LEFT JOIN FCFO CF ON L.CODCFO = CF.CODCFO AND L.CODEMPRESA = CF.CODEMPRESA
                                        LEFT JOIN FCFOHISTENVIOMSG CFH ON
                                            CF.CODCFO = CFH.CODCFO AND
                                            CF.CODEMPRESA = CFH.CODEMPRESA AND
                                            CFH.DATAHORA = (SELECT FIRST 1 CFH1.DATAHORA
                                                            FROM FCFOHISTENVIOMSG CFH1
                                                            WHERE CF.CODCFO = CFH1.CODCFO AND
                                                                  CF.CODEMPRESA = CFH1.CODEMPRESA AND
                                                                  CFH1.TIPOENVIO = 'A' AND
                                                                  CFH1.TIPOREGRA = " + typeRule + @" AND
                                                                  CFH1.IDREGRA = " + idRule + @"
                                                            ORDER BY CFH1.DATAHORA DESC)
                                    WHERE (L.DATAVENCIMENTO >= '" + dateStart + @"' AND L.DATAVENCIMENTO <= '" + dateEnd + @"') AND
                                          L.STATUSLAN = 'A' AND
                                          COALESCE(TD.CLASSIFICACAO, 'N') = 'N' AND
                                          L.INATIVO <> 'T' AND
                                          ((L.DATAVENCIMENTO <> L.DATAEMISSAO) OR (COALESCE(L.BOL_NUMERO, '') <> '')) AND
                                          COALESCE(CF.NAOENVIARCARTACOBR, 'F') <> 'T' AND
                                          L.PAGREC = 'R' AND
                                          L.CODFILIAL = " + branchCode + @" AND
                                          L.CODEMPRESA = " + companyCode + @" AND
                                          " + bol_condition + @"
                                          (CAST(CFH.DATAHORA AS DATE) < CURRENT_DATE OR (CFH.DATAHORA IS NULL) OR (CFH.ENVIADO = 'F')) AND
                                          (
                                              NOT EXISTS (
                                                  SELECT 1
                                                  FROM FREGRACOBRANCATIPODOC TDOC
                                                  WHERE TDOC.CODEMPRESA = " + companyCode + @"
                                                    AND TDOC.IDREGRA = " + idRule + @"
                                              )
                                              OR L.CODTDO IN (
                                                  SELECT TDOC.CODTIPODOC
                                                  FROM FREGRACOBRANCATIPODOC TDOC
                                                  WHERE TDOC.CODEMPRESA = " + companyCode + @"
                                                    AND TDOC.IDREGRA = " + idRule + @"
                                              )
                                          )";

                    if (regionCode.HasValue)
                    {
                        // Appended after the closing parenthesis of the document type test, with a
                        // leading space and AND. Because CF comes from a LEFT JOIN, documents
                        // whose client row is missing are excluded once a region is given.
                        query +=  " AND CF.CODREGIAO = " + regionCode.Value;
                    }

                    FbCommand comm = new FbCommand(query, conn);
                    FbDataReader fb_reader = comm.ExecuteReader();
                    List<Ticket> ticketsColl = new List<Ticket>();
                    while (fb_reader.Read())
                    {
                        Ticket ticket = new Ticket();

                        // The id, names, document number, dates and original value have no DBNull
                        // check; Convert calls throw on NULL, while ToString calls give "".
                        ticket.id = Convert.ToInt32(fb_reader[0]);
                        ticket.companyName = fb_reader[1].ToString();
                        ticket.documentType = fb_reader[2].ToString();
                        ticket.clientCode = fb_reader[3].ToString();
                        ticket.clientName = fb_reader[4].ToString();
                        ticket.documentNumber = fb_reader[5].ToString();
                        if (fb_reader[6] != DBNull.Value)
                        {
                            ticket.installmentNumber = Convert.ToInt32(fb_reader[6]);
                        }
                        if (fb_reader[7] != DBNull.Value)
                        {
                            ticket.totalInstallment = Convert.ToInt32(fb_reader[7]);
                        }
                        ticket.expirationDate = Convert.ToDateTime(fb_reader[8]);
                        ticket.emissionDate = Convert.ToDateTime(fb_reader[9]);
                        ticket.originalValue = Convert.ToDouble(fb_reader[10]);
                        if (fb_reader[11] != DBNull.Value)
                        {
                            // The GPARAMETROS values are kept as strings, not parsed, for interest
                            // here and for fine, discount and grace periods below.
                            ticket.interestFee = fb_reader[11].ToString();
                        }
                        if (fb_reader[12] != DBNull.Value)
                        {
                            ticket.fineFee = fb_reader[12].ToString();
                        }
                        if (fb_reader[13] != DBNull.Value)
                        {
                            // TIPOJUROSDIA is the only fee field converted to a number.
                            ticket.typeFee = Convert.ToInt32(fb_reader[13]);
                        }
                        if (fb_reader[14] != DBNull.Value)
                        {
                            ticket.phoneNumber = fb_reader[14].ToString();
                        }
                        if (fb_reader[15] != DBNull.Value)
                        {
                            ticket.email = fb_reader[15].ToString();
                        }
                        if (fb_reader[16] != DBNull.Value)
                        {
                            ticket.bolNumber = fb_reader[16].ToString();
                        }
                        if (fb_reader[17] != DBNull.Value)
                        {
                            ticket.bolCodBarras = fb_reader[17].ToString();
                        }
                        if (fb_reader[18] != DBNull.Value)
                        {
                            ticket.descFee = fb_reader[18].ToString();
                        }
                        // Branch and client trade names read without a check become "" when NULL.
                        ticket.companyNameFantasy = fb_reader[19].ToString();
                        ticket.clientNameFantasy = fb_reader[20].ToString();

                        if (fb_reader[21] != DBNull.Value)
                        {
                            ticket.carJur = fb_reader[21].ToString();
                        }
                        if (fb_reader[22] != DBNull.Value)
                        {
                            ticket.carMul = fb_reader[22].ToString();
                        }

                        // Historic
                        if (fb_reader[23] != DBNull.Value)
                        {
                            // The hist_ fields come from the history row matched by the join and
                            // stay at their defaults when there is none.
                            ticket.hist_sendDate = Convert.ToDateTime(fb_reader[23]);
                        }

                        if (fb_reader[24] != DBNull.Value)
                        {
                            // Only "T" in ERRO marks the last send as failed.
                            ticket.hist_hasError = (fb_reader[24].ToString() == "T");
                        }

                        if (fb_reader[25] != DBNull.Value)
                        {
                            // Any database rule type other than 1 or 2 maps to Birthday.
                            ticket.hist_typeRule = Convert.ToInt32(fb_reader[25]) == 1 ? TypeRule.Billing : Convert.ToInt32(fb_reader[25]) == 2 ? TypeRule.Information : TypeRule.Birthday;
                        }

                        ticketsColl.Add(ticket);
                    }

                    return ticketsColl;
                }
                catch (FbException FbEx)
                {
                    Useful.WriteLog("Falha na obtenção de dados fb_GetTickets. Erro: " + FbEx.ToString(), database);
                    Console.WriteLine(FbEx);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Runs all statements in list order inside one transaction and commits only after every
        /// one succeeds, so a failure leaves none of them applied. On FbException it rolls back,
        /// writes every statement in the batch to the SQL error log, not only the failing one, and
        /// rethrows. An empty list opens and commits an empty transaction.
        /// </summary>
        public static void fb_ExecStmt(List<string> stmts, int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                FbTransaction transaction = null;
                try
                {
                    conn.Open();
                    transaction = conn.BeginTransaction();
                    for (int i = 0; i < stmts.Count; i++)
                    {
                        new FbCommand(stmts[i], conn, transaction).ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (FbException FbEx)
                {
                    // transaction is still null when Open or BeginTransaction failed, hence the
                    // null-conditional Rollback.
                    transaction?.Rollback();
                 
                    for (int i = 0; i < stmts.Count; i++)
                    {
                        // Each statement is logged on its own, in the order it would have run.
                        Useful.WriteSqlError(stmts[i], database);
                    }
                    // The message names the SQL.txt file that the statements are written to.
                    Useful.WriteLog("Falha na inserção no banco de dados - arquivo SQL.txt", database);
                    throw FbEx;
                }
                finally
                {                   
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Same transactional batch as fb_ExecStmt, all or nothing in list order, but it writes
        /// nothing to any log on failure and only rolls back and rethrows.
        /// </summary>
        public static void fb_ScheduleExecStmt(List<string> stmts, int database)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                FbTransaction transaction = null;
                try
                {
                    conn.Open();
                    transaction = conn.BeginTransaction();
                    for (int i = 0; i < stmts.Count; i++)
                    {
                        new FbCommand(stmts[i], conn, transaction).ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (FbException FbEx)
                {
                    transaction?.Rollback();
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Sets WHATSAPPENVIADO on one status-change row, identified by its id and company, to
        /// msgSender, in its own transaction. fb_GetStatusOs skips rows whose flag is 'T', so "T"
        /// marks the row as sent, while any other value, or "" when msgSender is null, leaves it
        /// eligible for later reads on the same day.
        /// </summary>
        public static void fb_UpdateStatusOs(int id, int companyCode, int database, string msgSender)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                // Declared outside try so the catch block can write the statement text to the SQL
                // error log.
                string stmt = "";
                FbTransaction transaction = null;
                try
                {
                    // id and companyCode are formatted into the text as numbers; only msgSender is
                    // passed as a bound parameter.
                    stmt = string.Format(
                        @" UPDATE TMOVSTATUSOS MS
                            SET MS.WHATSAPPENVIADO = @msgSender
                            WHERE MS.CODMOVSTATUSOS = {0} AND MS.CODEMPRESA = {1};
                        ", id, companyCode);

                    conn.Open();
                    transaction = conn.BeginTransaction();

                    FbCommand comm = new FbCommand(stmt, conn, transaction);
                    // A null msgSender is stored as an empty string rather than NULL.
                    comm.Parameters.AddWithValue("@msgSender", msgSender ?? "");
                    comm.ExecuteNonQuery();
                    transaction.Commit();
                }
                catch (FbException FbEx)
                {
                    transaction?.Rollback();
                    // On failure the statement text and a general message are logged after the
                    // rollback, then the exception is rethrown.
                    Useful.WriteSqlError(stmt, database);
                    Useful.WriteGeneralLog("Falha na atualizacao no banco de dados - tabela TMOVSTATUSOS.", database);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Records one send attempt in FCFOHISTENVIOMSG and advances that table's ID counter in
        /// GAUTOINC, both in one transaction, so the history row and the counter commit or roll
        /// back together. The row uses sending type 'A', user 'VALNOLIN' and this machine's name;
        /// 'A' is the type the reader queries match. enviado 'F' makes the client or document
        /// pending again for the readers.
        /// </summary>
        public static void fb_InsertMessageLog(string clientCode, int idTicket, string phoneNumber, string response,
                                        string erroenvio, int database, string enviado, int typeRule, int companyCode,
                                        int messageId, int ruleId)
        {
            using (FbConnection conn = ConnectionDatabase.getInstancia().getConexao(database))
            {
                // Used only to write both statements to the SQL error log if the transaction
                // fails.
                List<string> stmts = new List<string>();

                string stmt = "";
                string stmt2 = "";

                FbTransaction transaction = null;
                try
                {
                    // response must not be null: unlike the other texts it has no ?? fallback, so
                    // Replace would throw NullReferenceException. Apostrophes are removed before
                    // storing, and the MATCHING test compares this stripped text.
                    response = response.Replace("'", "");

                    // The new ID is the company's GAUTOINC value plus one, read inside the insert
                    // itself; with no GAUTOINC row the subquery gives NULL. MATCHING on response,
                    // company, client, message and document means a repeat of those five values
                    // updates the existing row, including its ID, instead of adding a second one.
                    // The timestamp is the local time at the call.
                    stmt = @"UPDATE OR INSERT INTO FCFOHISTENVIOMSG (ID, CODEMPRESA, CODCFO, IDMSG, DATAHORA, TIPOENVIO, USUARIO, COMPUTADOR, 
                        TIPOREGRA, IDLAN, NUMEROCELULAR, ERRO, RESPOSTAENVIO, IDREGRA, ENVIADO )
                        VALUES ((SELECT COALESCE(G.VALOR,0)+1 FROM GAUTOINC G WHERE G.TABELA = 'FCFOHISTENVIOMSG'
                        AND G.CAMPO = 'ID' AND G.CODEMPRESA =  " + companyCode + @" ), " + companyCode + @", @clientCode, " + messageId + @",
                        '" + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ffff") + @"', 'A', 'VALNOLIN', '" + Environment.MachineName + @"', " + typeRule + @", " + idTicket + @", @phoneNumber, @erroenvio,
                        @response, " + ruleId + @", @enviado )
                        MATCHING (RESPOSTAENVIO, CODEMPRESA, CODCFO, IDMSG, IDLAN) ";

                    // Runs after the history statement in the same transaction, so the value read
                    // for ID is the one from before this increment; a counter of 7 gives ID 8 and
                    // leaves the counter at 8.
                    stmt2 = "UPDATE GAUTOINC G SET G.VALOR = COALESCE(G.VALOR,0) + 1 WHERE G.CODEMPRESA = " + companyCode + @" AND G.TABELA = 'FCFOHISTENVIOMSG' AND G.CAMPO = 'ID' ";

                    stmts.Add(stmt);
                    stmts.Add(stmt2);

                    conn.Open();
                    transaction = conn.BeginTransaction();

                    FbCommand insertComm = new FbCommand(stmt, conn, transaction);
                    // Null client code, phone, error text and sent flag are stored as empty
                    // strings.
                    insertComm.Parameters.AddWithValue("@clientCode", clientCode ?? "");
                    insertComm.Parameters.AddWithValue("@phoneNumber", phoneNumber ?? "");
                    insertComm.Parameters.AddWithValue("@erroenvio", erroenvio ?? "");
                    insertComm.Parameters.AddWithValue("@response", response);
                    insertComm.Parameters.AddWithValue("@enviado", enviado ?? "");
                    insertComm.ExecuteNonQuery();

                    // The counter update is not parameterized; companyCode is an int joined into
                    // the text.
                    new FbCommand(stmt2, conn, transaction).ExecuteNonQuery();
                    transaction.Commit();
                }
                catch (FbException FbEx)
                {
                    // After rollback both statements are logged for inspection, followed by a
                    // general message, then the exception is rethrown.
                    transaction?.Rollback();
                    for (int i = 0; i < stmts.Count; i++)
                    {
                        Useful.WriteSqlError(stmts[i], database);
                    }
                    Useful.WriteGeneralLog("Falha na inserção no banco de dados - tabela FCFOHISTENVIOMSG.", database);
                    throw FbEx;
                }
                finally
                {
                    conn.Close();
                }
            }
        }
    }
}
