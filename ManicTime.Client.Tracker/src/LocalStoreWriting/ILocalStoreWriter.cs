using System;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    public interface ILocalStoreWriter
    {
        /// <summary>
        /// One commit per timeline write.
        /// </summary>
        IObservable<LocalStoreCommit> ObserveCommits();
    }
}
