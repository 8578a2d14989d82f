using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators
{
    /// <summary>
    /// Turns tracker events into timeline commands, keeping the current application and computer
    /// usage activities between calls. Within one call, later commands about an activity created
    /// in that call are folded into its CreateActivity, since the change generator knows an
    /// activity only once its creation is stored.
    /// </summary>
    public class AggregateTimelineCommandGenerator
    {
        private readonly ApplicationGroupValueProvider _applicationGroupValueProvider;
        private readonly DocumentGroupValueProvider _documentGroupValueProvider;
        /// <summary>
        /// Open activities carried across calls. ResetState drops them, so the next events start
        /// new activities at their own times.
        /// </summary>
        private CurrentActivity _application;
        private CurrentActivity _usage;

        public AggregateTimelineCommandGenerator(ApplicationGroupValueProvider applicationGroupValueProvider,
            DocumentGroupValueProvider documentGroupValueProvider)
        {
            _applicationGroupValueProvider = applicationGroupValueProvider;
            _documentGroupValueProvider = documentGroupValueProvider;
        }

        public void ResetState()
        {
            _application = null;
            _usage = null;
        }

        public Dictionary<TimelineCommandType, object[]> ProcessEvents(TrackerEvent[] events)
        {
            var timeTracker = new CommandList();
            var computerUsage = new CommandList();
            foreach (var @event in events)
            {
                if (@event is ApplicationTrackerEvent application)
                {
                    ProcessApplication(application, timeTracker);
                    // Every application event also marks the computer active at its time,
                    // extending or opening the Active usage activity.
                    SetUsage(TrackerTimelineService.ActiveGroupKey, application.Time, computerUsage);
                }
                else if (@event is ComputerUsageTrackerEvent usage && usage.UsageType != ComputerUsageType.Unknown)
                {
                    if (usage.UsageType == ComputerUsageType.Inactive || usage.UsageType == ComputerUsageType.Locked)
                    {
                        // Idle since usage.Time: what was tracked after it is cut off.
                        CutBack(_application, usage.Time, timeTracker);
                        // Null so the next application event starts a new activity rather than
                        // extending across the idle gap.
                        _application = null;
                        // Cut back first, so the Inactive or Locked activity created next starts
                        // at usage.Time. For example, Active ticked to 10:06 with Inactive at
                        // 10:01 leaves Active ending 10:01 and Inactive starting 10:01.
                        _usage = CutBack(_usage, usage.Time, computerUsage);
                        SetUsage(usage.UsageType == ComputerUsageType.Locked ? TrackerTimelineService.LockedGroupKey : TrackerTimelineService.InactiveGroupKey, usage.Time, computerUsage);
                    }
                    else
                    {
                        // Active and Unlocked both map to the Active group.
                        SetUsage(TrackerTimelineService.ActiveGroupKey, usage.Time, computerUsage);
                    }
                }
            }

            var result = new Dictionary<TimelineCommandType, object[]>();
            // Only non-empty lists are returned, so an empty result means no commands.
            if (timeTracker.Count > 0)
            {
                result.Add(TimelineCommandType.TimeTracker, timeTracker.ToArray());
            }

            if (computerUsage.Count > 0)
            {
                result.Add(TimelineCommandType.ComputerUsage, computerUsage.ToArray());
            }

            return result;
        }

        private void ProcessApplication(ApplicationTrackerEvent @event, CommandList commands)
        {
            // With no process the open activity stays as it ended, and the next one starts at its
            // own time.
            if (@event.Process == null)
            {
                _application = null;
                return;
            }

            var group = _applicationGroupValueProvider.GetGroup(@event.Process);
            // A change of group, title, document group or document name starts a new activity.
            // Tuple Equals compares by value.
            var identity = (group.Key, @event.WindowTitle, @event.Document?.DocumentGroupName, @event.Document?.DocumentName);
            if (_application != null && _application.Identity.Equals(identity))
            {
                Extend(_application, @event.Time, commands);
                return;
            }

            var details = new List<ActivityTimelineDetails>
            {
                new ActivityTimelineDetails(ChangeLogSchemas.Applications.Type.Name, group, group.Key, @event.WindowTitle)
            };
            if (@event.Document != null)
            {
                var documentGroup = _documentGroupValueProvider.GetGroup(@event.Document);
                details.Add(new ActivityTimelineDetails(ChangeLogSchemas.Documents.Type.Name, documentGroup, documentGroup.Key, @event.Document.DocumentName));
            }

            // Passing the old activity lets the new one start at its end, so back-to-back
            // applications leave no gap.
            _application = Create(identity, _application, @event.Time, details.ToArray(), commands);
        }

        /// <summary>
        /// Extends the current usage activity when it has this group, else ends it here and starts
        /// one with this group.
        /// </summary>
        private void SetUsage(string groupKey, DateTimeOffset time, CommandList commands)
        {
            if (_usage != null)
            {
                Extend(_usage, time, commands);
                // Extended before the key check, so a change of group still closes the old
                // activity at this time.
                if (_usage.Identity.GroupKey == groupKey)
                {
                    return;
                }
            }

            // Usage details carry no group object: the groups come with the timeline, found by
            // groupKey.
            _usage = Create((groupKey, null, null, null), _usage,
                time, new[] { new ActivityTimelineDetails(ChangeLogSchemas.ComputerUsage.Type.Name, null, groupKey, null) }, commands);
        }

        /// <summary>
        /// The new activity starts where the previous one ended, or at the time when none was
        /// tracked.
        /// </summary>
        private static CurrentActivity Create((string GroupKey, string, string, string) identity, CurrentActivity previous, DateTimeOffset time,
            ActivityTimelineDetails[] details, CommandList commands)
        {
            // For example, previous End 10:00:05 with time 10:00:07 gives Start 10:00:05. A
            // previous End at or after the time gives Start equal to the time.
            var activity = new CurrentActivity
            {
                Identity = identity,
                Key = Guid.NewGuid(),
                Start = previous != null && previous.End < time ? previous.End : time,
                End = time
            };
            commands.Add(new CreateActivity(new TimelineActivity(activity.Key, activity.Start, activity.End, details)));
            return activity;
        }

        private static void Extend(CurrentActivity activity, DateTimeOffset time, CommandList commands)
        {
            // End never moves backwards; an event at or before End changes nothing.
            if (time > activity.End)
            {
                activity.End = time;
                commands.SetEnd(activity.Key, time);
            }
        }

        /// <summary>
        /// Ends the activity at the time, or deletes it (and returns null) when it began at or
        /// after it.
        /// </summary>
        private static CurrentActivity CutBack(CurrentActivity activity, DateTimeOffset time, CommandList commands)
        {
            if (activity == null)
            {
                return null;
            }

            // Started at or after the cut, so nothing of it remains and it is removed entirely.
            if (activity.Start >= time)
            {
                commands.Delete(activity.Key);
                return null;
            }

            // An End already at or before the time is left as is.
            if (activity.End > time)
            {
                activity.End = time;
                commands.SetEnd(activity.Key, time);
            }

            return activity;
        }

        private class CurrentActivity
        {
            /// <summary>
            /// Application (or usage) group key, window title, document group and name.
            /// </summary>
            public (string GroupKey, string, string, string) Identity;

            public Guid Key;

            public DateTimeOffset Start;

            public DateTimeOffset End;
        }

        /// <summary>
        /// One call's commands, at most one per activity key, with later changes folded into that
        /// one.
        /// </summary>
        private class CommandList : List<object>
        {
            public void SetEnd(Guid key, DateTimeOffset end)
            {
                // A create in this call gets the new end folded in, since the activity is not
                // stored yet. An earlier update is replaced, not added to.
                var i = FindLastIndex(c => KeyOf(c) == key);
                if (i >= 0 && this[i] is CreateActivity create)
                {
                    this[i] = new CreateActivity(new TimelineActivity(key, create.Activity.StartTime, end, create.Activity.TimelineDetails));
                }
                else if (i >= 0 && this[i] is UpdateActivity)
                {
                    this[i] = new UpdateActivity(key, null, end);
                }
                else
                {
                    Add(new UpdateActivity(key, null, end));
                }
            }

            public void Delete(Guid key)
            {
                // An activity created in this call was never stored, so dropping its commands is
                // enough; otherwise a DeleteActivity goes out.
                var createdHere = Exists(c => c is CreateActivity create && create.Activity.Key == key);
                RemoveAll(c => KeyOf(c) == key);
                if (!createdHere)
                {
                    Add(new DeleteActivity(key));
                }
            }

            private static Guid? KeyOf(object command)
            {
                // Null for any other command type, which then matches no key.
                return (command as CreateActivity)?.Activity.Key ?? (command as UpdateActivity)?.ActivityKey ?? (command as DeleteActivity)?.ActivityKey;
            }
        }
    }
}
