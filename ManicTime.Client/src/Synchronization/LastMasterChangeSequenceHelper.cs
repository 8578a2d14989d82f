/*
 * Stores a replica timeline's last master change sequence as a string timeline property and reads
 * it back as a nullable int. Both timeline methods reject timelines whose PrivateChangeLog is
 * null. A null sequence deletes the property instead of storing it.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
	public static class LastMasterChangeSequenceHelper
	{
		private const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

		public static int? GetLastMasterChangeSequence(this Timeline timeline)
		{
			if (timeline.PrivateChangeLog == null)
			{
				throw new InvalidOperationException("Timeline must be replica.");
			}

			var value = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName)?.Value;
			// A missing property yields null, while a stored value that is not an integer makes
			// int.Parse throw.
			return value != null ? (int?)int.Parse(value) : null;
		}

		public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
		{
			if (timeline.PrivateChangeLog == null)
			{
				throw new InvalidOperationException("Timeline must be replica.");
			}

			if (sequence != null)
			{
				// A sequence of 42 is stored as the text "42", written with false as the third
				// argument.
				return timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
			}

			return timeline.DeleteProperty(LastMasterChangeSequencePropertyName);
		}

		/// <summary>
		/// Applies the same set-or-delete rule to a batch of pending property updates, without a
		/// replica check.
		/// </summary>
		public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
		{
			return sequence != null
				? propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.ToString(), false)
				: propertyUpdates.Delete(LastMasterChangeSequencePropertyName);
		}

		public static TimelineProperty CreateProperty(int sequence) => TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
	}
}
