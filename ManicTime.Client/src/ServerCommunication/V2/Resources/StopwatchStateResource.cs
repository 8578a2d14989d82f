/*
 * Carries a running stopwatch's start time, with offset, and its tags and notes as plain strings.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class StopwatchStateResource
    {
        public DateTimeOffset StartTime { get; set; }

        public string Tags { get; set; }

        public string Notes { get; set; }
    }
}
