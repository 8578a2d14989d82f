/*
 * Implements the remote side of timeline synchronization over HTTP. Each public method checks the
 * cancellation token, builds a fresh client from the same stored factory, URL, credentials and
 * headers, makes one server call, and disposes the client when the using block ends. Every
 * timeline the server returns goes through one private helper that turns it into a
 * TimelineSynchronizationState, and a missing resource becomes a null result. The fields are set
 * only in the constructor, so calls share no mutable state and can come in any order. Change-log
 * locking is not supported: a lock key or an unlock call throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.ManicTime.Shared;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// Remote synchronization database that reaches the server over HTTP, building a new client for
	/// each call.
	/// </summary>
	public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
	{
		/// <summary>
		/// The four fields are read-only and are passed together to every CreateHttpClient call.
		/// </summary>
		private readonly ServerHttpClientFactory m_ServerHttpClientFactory;

		private readonly string m_ServerUrl;

		private readonly IServerHttpCredentials m_Credentials;

		private readonly KeyValuePair<string, string>[] m_DefaultRequestHeaders;

		/// <summary>
		/// Arguments are stored without null checks, so a bad value only shows up once a method
		/// builds a client.
		/// </summary>
		public WebRemoteTimelineSynchronizationDatabase(
			ServerHttpClientFactory serverHttpClientFactory,
			string serverUrl, 
			IServerHttpCredentials credentials,
			KeyValuePair<string, string>[] defaultRequestHeaders)
		{
			m_ServerHttpClientFactory = serverHttpClientFactory;
			m_ServerUrl = serverUrl;
			m_Credentials = credentials;
			m_DefaultRequestHeaders = defaultRequestHeaders;
		}

		public async Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken)
		{
			// Checking here stops a canceled call before any client is created; the token is still
			// passed to the request so it can stop the call in flight.
			cancellationToken.ThrowIfCancellationRequested();

			// The using block disposes the client even when the request throws.
			using (var httpClient = m_ServerHttpClientFactory.CreateHttpClient(m_ServerUrl, m_Credentials, m_DefaultRequestHeaders))
			{
				// Only a read-only timeline sends a property; otherwise no properties are passed.
				var propertiesToCreate = isReadOnly ? new[] { new V3TimelinePropertyResource { Name = "isReadOnly", Value = "true" } } : null;
				// The published timeline is returned by the server in the same response, so no
				// separate read is needed to get its state.
				var timelineResource = (await httpClient.PublishTimelineAsync(timelineKey, name, V3TimelineSchemaResource.Create(schemaType), propertiesToCreate, overwriteIfExists, cancellationToken).ConfigureAwait(false)).Resource;

				// A missing resource in the response maps to null rather than throwing.
				return timelineResource == null
					? null
					: CreateTimelineSynchronizationState(timelineResource);
			}
		}

		/// <summary>
		/// Looks up one timeline by its key and returns its current state.
		/// </summary>
		public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			using (var httpClient = m_ServerHttpClientFactory.CreateHttpClient(m_ServerUrl, m_Credentials, m_DefaultRequestHeaders))
			{
				var timelineResource = (await httpClient.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)).Resource;

				return timelineResource == null
					? null
					: CreateTimelineSynchronizationState(timelineResource);
			}
		}

		/// <summary>
		/// Finds a timeline by schema name instead of by key.
		/// </summary>
		public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			using (var httpClient = m_ServerHttpClientFactory.CreateHttpClient(m_ServerUrl, m_Credentials, m_DefaultRequestHeaders))
			{
				// The response carries both the timeline list and the server's environment id,
				// which the filter below compares against.
				var timelinesResource = await httpClient.GetTimelinesAsync(null, false, null, schemaName, cancellationToken).ConfigureAwait(false);
				// SingleOrDefault throws if more than one timeline matches; a match must be homed
				// in the server's own environment, have the schema, and accept added changes.
				var timelineResource = timelinesResource.Resource.Timelines.SingleOrDefault(
					t => t.HomeEnvironment.EnvironmentId == timelinesResource.ServerEnvironmentId
						&& t.Schema.Name == schemaName
						&& t.Links.Url("manictime/addchanges") != null);

				return timelineResource == null
					? null
					: CreateTimelineSynchronizationState(timelineResource);
			}
		}

		/// <summary>
		/// The home environment is copied field by field into a new SystemEnvironment, and the
		/// schema resource is turned back into a ChangeLogSchemaType.
		/// </summary>
		private static TimelineSynchronizationState CreateTimelineSynchronizationState(TimelineResource timeline)
		{
			// Changes are read from the server, so the last change and garbage collected ids are
			// parsed from its text form.
			return new TimelineSynchronizationState(
				timeline.TimelineKey,
				timeline.Name,
				new Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment
				{
					EnvironmentId = timeline.HomeEnvironment.EnvironmentId,
					DeviceName = timeline.HomeEnvironment.DeviceName
				},
				timeline.Schema.CreateSchemaType(),
				RandomSequence.Parse(timeline.LastChangeId),
				false,
				RandomSequence.Parse(timeline.LastGarbageCollectedChangeId),
				true);
		}

		// Synchronization
		public async Task<TimelineSynchronizationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			// Cancellation is checked before the client is built, as in the other methods.
			cancellationToken.ThrowIfCancellationRequested();

			using (var httpClient = m_ServerHttpClientFactory.CreateHttpClient(m_ServerUrl, m_Credentials, m_DefaultRequestHeaders))
			{
				// A null afterChangeId sends no id.
				var timelineResource = (await httpClient.GetChangesAsync(timelineKey, afterChangeId?.Format(), maxChangeCount, cancellationToken).ConfigureAwait(false)).Resource;

				// The state and the changes come from the same response. The changes are converted
				// with CreateChange and kept in the order the server sent them.
				return timelineResource == null
					? null
					: new TimelineSynchronizationChanges(
						CreateTimelineSynchronizationState(timelineResource),
						timelineResource.Changes.Select(c => c.CreateChange()).ToArray());
			}
		}

		/// <summary>
		/// Sends a batch of changes along with the environment and last change id the caller
		/// expects, and returns the timeline state from the server's reply.
		/// </summary>
		public async Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Server change locks are not handled, so any lock key is rejected.
			if (publicChangeLogLockKey != null)
			{
				// This check runs before any client is created, so a rejected call makes no
				// request.
				throw new NotImplementedException("Public change lock key not supported.");
			}

			using (var httpClient = m_ServerHttpClientFactory.CreateHttpClient(m_ServerUrl, m_Credentials, m_DefaultRequestHeaders))
			{
				// A null expectedLastChangeId is sent as a null id. A null changes array makes
				// Select throw ArgumentNullException before anything is sent.
				var request = new V3ChangesPostRequestResource()
				{
					Schema = V3TimelineSchemaResource.Create(schemaType),
					ExpectedEnvironmentId = expectedEnvironmentId,
					ExpectedLastChangeId = expectedLastChangeId?.Format(),
					Changes = changes.Select(V3ChangeResource.Create).ToArray()
				};

				var timelineResource = (await httpClient.SendChangesAsync(timelineKey, request, cancellationToken).ConfigureAwait(false)).Resource;

				return timelineResource == null 
					? null
					: CreateTimelineSynchronizationState(timelineResource);
			}
		}

		/// <summary>
		/// The method is not async, so the exception is thrown straight at the call site rather
		/// than stored in a returned task.
		/// </summary>
		public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
		{
			throw new NotImplementedException();
		}
	}
}
