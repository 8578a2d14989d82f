/*
 * Empty marker class like FlushEnded, carrying nothing beyond its type.
 */
using System.Diagnostics.CodeAnalysis;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class FlushStarted
    {
    }
}
