using System;

namespace JalraDex.Common
{
    public static class Time
    {
        /// <summary>
        /// The clock that token_valid reads: this machine's clock.
        /// </summary>
        public static readonly SystemClock systemClock = new SystemClock();

        public class SystemClock
        {
            public DateTimeOffset Now { get { return DateTimeOffset.Now; } }
        }
    }
}
