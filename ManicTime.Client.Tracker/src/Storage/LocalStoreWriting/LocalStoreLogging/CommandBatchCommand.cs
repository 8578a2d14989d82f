/*
 * Pairs a command object with a string naming its type.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class CommandBatchCommand
    {
        public string CommandType { get; set; }

        public object Command { get; set; }
    }
}
