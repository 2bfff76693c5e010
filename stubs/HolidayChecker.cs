// Stand-in for the holiday helper class: tells a Japanese national holiday (from the PublicHoliday
// package's Japan calendar) and the day of the week for a date.
using System;
using PublicHoliday;

namespace TrainTimeTable
{
    public static class HolidayChecker
    {
        public enum Holidays
        {
            平日,
            祝日
        }

        public struct HolidayInfo
        {
            public Holidays holiday;
            public DayOfWeek week;
        }

        private static readonly JapanPublicHoliday calendar = new JapanPublicHoliday();

        public static HolidayInfo Holiday(DateTime date)
        {
            HolidayInfo info = new HolidayInfo();
            info.holiday = calendar.IsPublicHoliday(date.Date) ? Holidays.祝日 : Holidays.平日;
            info.week = date.DayOfWeek;
            return info;
        }
    }
}
