/*
 * Maps a DayOfWeek onto the matching per-day members of two drafting DTOs, one for enabled flags
 * and one for time periods.
 */
using System;
using static BradaRio.Shared.Api.Models.DraftingDataDto;

namespace DraftingService.Utils
{
    public static class DraftingDataAreaScheduleTimesDaysEnabledDtoExtensions
    {
        public static bool IsEnabledOn(this DraftingDataAreaScheduleTimesDaysEnabledDto dto, DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                // Comparing with true makes a null flag count as disabled.
                case DayOfWeek.Sunday: return dto.Sunday == true;
                case DayOfWeek.Monday: return dto.Monday == true;
                case DayOfWeek.Tuesday: return dto.Tuesday == true;
                case DayOfWeek.Wednesday: return dto.Wednesday == true;
                case DayOfWeek.Thursday: return dto.Thursday == true;
                case DayOfWeek.Friday: return dto.Friday == true;
                case DayOfWeek.Saturday: return dto.Saturday == true;
                // A DayOfWeek value outside Sunday to Saturday, for example (DayOfWeek)7, is
                // treated as disabled.
                default: return false;
            }
        }

        /// <summary>
        /// Returns null both when the day has no period and for an out-of-range day.
        /// </summary>
        public static DraftingDataTimeTimePeriodDto? PeriodOn(this DraftingDataTimeTimeDto dto, DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday: return dto.Sunday;
                case DayOfWeek.Monday: return dto.Monday;
                case DayOfWeek.Tuesday: return dto.Tuesday;
                case DayOfWeek.Wednesday: return dto.Wednesday;
                case DayOfWeek.Thursday: return dto.Thursday;
                case DayOfWeek.Friday: return dto.Friday;
                case DayOfWeek.Saturday: return dto.Saturday;
                default: return default;
            }
        }
    }
}
