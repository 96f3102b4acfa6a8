/*
 * Holds a holiday date; year 0 places it in the current year, so it recurs.
 */
using System;

namespace ValnoLin.Model
{
    class Holiday
    {
        public int day;
        public int month;
        public int year;

        public DateTime ToDatetime()
        {
            return new DateTime(year == 0 ? DateTime.Now.Year : year, month, day);
        }
    }
}
