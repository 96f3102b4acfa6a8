/*
 * Pins down two rules the message code relies on. SetPhoneNumber must turn a recipient's phone
 * into country, area and eight digits unless the number setting overrides it. IsNonWorkingDay must
 * treat weekends, national holidays and the company's GFERIADO rows as non-working. These tests
 * read and write process environment variables and the shared database, so they depend on the
 * serial run TestEnv sets up.
 */
using System;
using ValnoLin.Helper;
using ValnoLin.Model;
using ValnoLin.Repository;
using Xunit;

namespace ValnoLin.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Worked case: '(11) 99876-5432' keeps 55, area 11 and the last eight digits 98765432,
        /// dropping the extra leading 9. In '011 9876-5432' the leading 0 is dropped before area
        /// 11.
        /// </summary>
        [Theory]
        [InlineData("(11) 99876-5432", "551198765432")]
        [InlineData("+55 (11) 99876-5432", "551198765432")]
        [InlineData("011 9876-5432", "551198765432")]
        [InlineData("(55) 5512-3456", "555555123456")]
        [InlineData("(55) 99123-4567", "555591234567")]
        public void SetPhoneNumber_GivesCountryAreaAndEightDigits(string phone, string expected)
        {
            Wapp wapp = new Wapp();
            wapp.SetPhoneNumber(phone, "Ana");
            Assert.Equal("Tel: " + expected + " - Mensagem: ", wapp.ToString());
        }

        [Fact]
        public void SetPhoneNumber_NumberSettingOverridesEveryRecipient()
        {
            // Set through the environment, where DotEnv settings live. The finally block clears it
            // so later tests send to their own recipients again.
            Environment.SetEnvironmentVariable("number", "554799990000");
            try
            {
                Wapp wapp = new Wapp();
                wapp.SetPhoneNumber("(11) 99876-5432", "Ana");
                Assert.Equal("Tel: 554799990000 - Mensagem: ", wapp.ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable("number", null);
            }
        }

        [Fact]
        public void IsNonWorkingDay_WeekendsNationalAndCompanyHolidays()
        {
            TestEnv.Reset();
            DateTime workday = new DateTime(DateTime.Now.Year, 3, 10);
            // Skipping Friday as well as the weekend leaves workday on Monday to Thursday, so the
            // next day is a weekday that only the GFERIADO row can make non-working.
            while (workday.DayOfWeek == DayOfWeek.Saturday || workday.DayOfWeek == DayOfWeek.Sunday || workday.DayOfWeek == DayOfWeek.Friday)
            {
                workday = workday.AddDays(1);
            }
            DateTime companyHoliday = workday.AddDays(1);
            // ANO 0 is inserted, yet the assertion below expects the day to count in the current
            // year.
            TestEnv.Insert("GFERIADO", "CODEMPRESA, DIA, MES, ANO", 1, companyHoliday.Day, companyHoliday.Month, 0);
            var holidays = FirebirdRepository.Fb_GetHolidays(0, 1);

            Assert.False(Useful.IsNonWorkingDay(workday, holidays));
            Assert.True(Useful.IsNonWorkingDay(companyHoliday, holidays));
            // No GFERIADO row exists for 15 November, so the national calendar alone must mark it.
            Assert.True(Useful.IsNonWorkingDay(new DateTime(DateTime.Now.Year, 11, 15), holidays));
            // Saturday is DayOfWeek 6, so for a Tuesday (2) this adds 4 and lands on that week's
            // Saturday.
            Assert.True(Useful.IsNonWorkingDay(workday.AddDays(6 - (int)workday.DayOfWeek), holidays));
        }
    }
}
