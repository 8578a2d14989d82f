/*
 * Turns a timeline command type and a sequence of commands into one entry. The entry holds the
 * type as a string and one CommandBatchCommand for each command, each tagged with the command's
 * runtime class name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCreated
    {
        public string TimelineCommandType { get; set; }

        public CommandBatchCommand[] Commands { get; set; }

        public CommandBatchCreated(TimelineCommandType timelineCommandType, IEnumerable<object> commands)
        {
            TimelineCommandType = timelineCommandType.ToString();
            // The sequence is enumerated once into an array. Name gives the short class name,
            // without its namespace.
            Commands = commands.Select(c => new CommandBatchCommand{ CommandType = c.GetType().Name, Command = c }).ToArray();
        }
    }
}
