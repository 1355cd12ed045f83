/*
 * Carries four independent boolean flags, one each for week, day, month and year, as a small value
 * type.
 */
using ApiSup.Models;
using Util;
using Setup;
using Newtonsoft.Json;

namespace Tracking
{
    internal struct TimeCheckResultFromFileForStats
    {
        public bool ThisWeek;
        public bool ThisDay;
        public bool ThisMonth;
        public bool ThisYear;
    }
}
