/*
 * Runs the scheduled WhatsApp sends for one database. Each public method reads rules or pending
 * records through FirebirdRepository, builds one Wapp message per recipient and blocks on each
 * send before starting the next. SendWhatsApp gates billing rules by time of day and non-working
 * days, then either sends birthday messages or collects due-date windows from GetWindows and
 * groups the tickets in each window by client. SendScheduleClinic applies only the day check to
 * appointment rules, and SendStatusOs sends every pending status with no rule checks. Holidays are
 * queried again for every rule that asks for the check.
 */
using FirebirdSql.Data.FirebirdClient;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using ValnoLin.Helper;
using ValnoLin.Model;
using ValnoLin.Repository;

namespace ValnoLin.Controller
{
    /// <summary>
    /// The service's jobs for one database, one method per switch in Config.
    /// </summary>
    class ScheduleController
    {
        public ScheduleController()
        {
        }

        /// <summary>
        /// Billing, information and birthday rules (FREGRACOBRANCA). The TIPOREGRA code passed on
        /// is (int)typeRule + 1.
        /// </summary>
        public void SendWhatsApp(int database)
        {
            // Taken once, so every rule in this pass is judged against the same moment even when
            // the sends take a while.
            DateTime now = DateTime.Now;

            foreach (RulesBilling rule in FirebirdRepository.fb_GetRulesBilling(Useful.GetFormatDateFirebird(now), database))
            {
                // The time gate only blocks sends before the rule's hour; for example, with
                // timeToSend 09:00 a call at 08:59 skips the rule and any call from 09:00 on goes
                // ahead. IsSkipped queries holidays only when the rule asks for it.
                if (now.TimeOfDay < rule.timeToSend || IsSkipped(rule.notWeekendsAndHolidays, rule.companyCode, now, database))
                {
                    continue;
                }

                // Worked value: Billing (0) becomes 1 and Birthday (2) becomes 3. This number is
                // what the birthday and ticket queries and the send receive.
                int typeRule = (int)rule.typeRule + 1;

                if (rule.typeRule == TypeRule.Birthday)
                {
                    if (!rule.birthdaySend)
                    {
                        continue;
                    }

                    // The target day is today plus birthdayBeforeDay, formatted as MM-dd, so the
                    // year is ignored. For example, birthdayBeforeDay 2 on 10 March matches
                    // clients born on 03-12.
                    foreach (Client client in FirebirdRepository.fb_GetClientsBirthday(rule.companyCode,
                        Useful.GetFormatDateBirthdayFirebird(now.Date.AddDays(rule.birthdayBeforeDay)), typeRule, rule.branchCode, database))
                    {
                        Wapp wapp = new Wapp();
                        wapp.SetPhoneNumber(client.phoneNumber, client.name);
                        wapp.MakeMessageBirthday(client, rule);
                        // Ticket id 0 is passed because a birthday message belongs to no ticket.
                        // Wait() keeps the sends strictly one after another.
                        wapp.SendMessage(client.code, 0, rule.apikey, database, typeRule, rule.companyCode, rule.idMessage, rule.id).Wait();
                    }

                    // Birthday rules end here, so they never reach the due-date windows below.
                    continue;
                }

                // Each window runs its own query with both bounds in MM/dd/yyyy. A rule with no
                // window fields set yields an empty list and sends nothing.
                foreach (DateTime[] window in GetWindows(rule, now.Date))
                {
                    List<Ticket> tickets = FirebirdRepository.fb_GetTickets(rule.companyCode, rule.branchCode,
                        Useful.GetFormatDateFirebird(window[0]), Useful.GetFormatDateFirebird(window[1]), typeRule,
                        rule.withBoleto, rule.id, database, rule.regionCode);

                    // Grouping by client code makes a client with several tickets in one window
                    // get a single message listing all of them.
                    foreach (IGrouping<string, Ticket> group in tickets.GroupBy(ticket => ticket.clientCode))
                    {
                        // The client's name, phone, fees and send history come from the group's
                        // first ticket only.
                        Ticket first = group.First();
                        Client client = new Client
                        {
                            code = first.clientCode,
                            name = first.clientName,
                            nameFantasy = first.clientNameFantasy,
                            companyName = first.companyName,
                            companyNameFantasy = first.companyNameFantasy,
                            phoneNumber = first.phoneNumber,
                            hist_sendDate = first.hist_sendDate,
                            hist_typeRule = first.hist_typeRule,
                            hist_hasError = first.hist_hasError,
                            interestFee = first.interestFee,
                            fineFee = first.fineFee,
                            descFee = first.descFee,
                            carJur = first.carJur,
                            carMul = first.carMul,
                            tickets = group.ToList()
                        };

                        // Client.CanSend can veto a client for this rule after the ticket query
                        // has already matched them.
                        if (!client.CanSend(rule))
                        {
                            continue;
                        }

                        Wapp wapp = new Wapp();
                        wapp.SetPhoneNumber(client.phoneNumber, client.name);
                        wapp.MakeMessage(client, rule, database);
                        // Only the first ticket's id goes with the send, even when the message
                        // covers several tickets.
                        wapp.SendMessage(client.code, first.id, rule.apikey, database, typeRule, rule.companyCode, rule.idMessage, rule.id).Wait();
                    }
                }
            }
        }

        /// <summary>
        /// Appointment reminders (TCLINICAREGRAENVIOMSG rules), sent with TIPOREGRA 4.
        /// </summary>
        public void SendScheduleClinic(int database)
        {
            DateTime now = DateTime.Now;

            foreach (RulesClinic rule in FirebirdRepository.fb_GetRulesClinic(database))
            {
                // Clinic rules have no send-hour check, only the optional weekend and holiday
                // skip.
                if (IsSkipped(rule.notWeekendsAndHolidays, rule.companyCode, now, database))
                {
                    continue;
                }

                // The 4 is the TIPOREGRA code for appointment reminders. hoursBefore goes to the
                // query as whole seconds, so 1.5 hours becomes 5400.
                foreach (ScheduleClinic schedule in FirebirdRepository.fb_GetScheduleClinic(rule.companyCode, rule.branchCode, rule.id, 4,
                    database, rule.daysBefore, (int)rule.hoursBefore.TotalSeconds, rule.sendSchedule))
                {
                    Wapp wapp = new Wapp();
                    wapp.SetPhoneNumber(schedule.phoneNumber, schedule.clientName);
                    wapp.MakeMessageScheduleClinic(schedule, rule, database);
                    wapp.SendMessage(schedule.clientCode, schedule.id, rule.apikey, database, 4, rule.companyCode, rule.idMessage, rule.id).Wait();
                }
            }
        }

        /// <summary>
        /// Work-order status notifications; SendStatusMessage marks each sent record.
        /// </summary>
        public void SendStatusOs(int database)
        {
            // Status messages are sent whenever this runs, with no time, weekend or holiday check.
            foreach (StatusOs status in FirebirdRepository.fb_GetStatusOs(database))
            {
                Wapp wapp = new Wapp();
                wapp.SetPhoneNumber(status.phoneNumber, status.clientName);
                wapp.MakeMessageStatusOs(status, database);
                wapp.SendStatusMessage(status.id, status.companyCode, status.apikey, database).Wait();
            }
        }

        /// <summary>
        /// Returns false without touching the database when the flag is off. Otherwise it loads the
        /// company's holidays and tests the given moment.
        /// </summary>
        private static bool IsSkipped(bool notWeekendsAndHolidays, int companyCode, DateTime now, int database)
        {
            return notWeekendsAndHolidays && Useful.IsNonWorkingDay(now, FirebirdRepository.Fb_GetHolidays(database, companyCode));
        }

        /// <summary>
        /// The due-date windows (first and last day) of a billing or information rule, one per
        /// field that is set. VENCIDOMAISQUE N ("more than N days") reaches back to a fixed early
        /// date.
        /// </summary>
        private static List<DateTime[]> GetWindows(RulesBilling rule, DateTime today)
        {
            // Windows are appended in a fixed order and may overlap. With today 10 March:
            // expiryBeforeDay 3 gives 13–13 March, expiredAgoDay 5 gives 5–5 March, expiredUpToDay
            // 5 gives 5–9 March, and expiredFromDay 5 gives the early date to 4 March.
            List<DateTime[]> windows = new List<DateTime[]>();

            if (rule.expiryBeforeDay > 0)
            {
                windows.Add(new[] { today.AddDays(rule.expiryBeforeDay), today.AddDays(rule.expiryBeforeDay) });
            }

            if (rule.expiredToday)
            {
                windows.Add(new[] { today, today });
            }

            if (rule.expiredAgoDay > 0)
            {
                windows.Add(new[] { today.AddDays(-rule.expiredAgoDay), today.AddDays(-rule.expiredAgoDay) });
            }

            if (rule.expiredUpToDay > 0)
            {
                windows.Add(new[] { today.AddDays(-rule.expiredUpToDay), today.AddDays(-1) });
            }

            if (rule.expiredFromDay > 0)
            {
                // The extra -1 makes "more than N days" mean a due date at least N+1 days back.
                // For N=5 on 10 March, the window ends on 4 March.
                windows.Add(new[] { new DateTime(1900, 1, 1), today.AddDays(-rule.expiredFromDay - 1) });
            }

            return windows;
        }
    }
}
