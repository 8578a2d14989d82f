/*
 * Tag combinations (a set of tags plus notes) and a DTO that mirrors them, together with a cache
 * of tag combination lists keyed by list id. The cache stays current in two ways: save
 * notifications apply single updates, and RefreshCacheIfStaleAsync reloads every list from the
 * database once the cached data is older than a given age. Both paths go through a timestamped
 * cache manager under one lock. Each resulting update is forwarded to an observer on the thread
 * pool.
 */
using System;

namespace ManicTime.Client.TagCombinations
{
    /// <summary>
    /// Copies references only: the Tags array is shared with the source object, not cloned.
    /// </summary>
    public class TagCombinationDto
    {
        public string[] Tags { get; }
        public string Notes { get; }

        public TagCombinationDto(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public TagCombination CreateTagCombination()
        {
            return new TagCombination(Tags, Notes);
        }

        /// <summary>
        /// A null combination yields a null DTO rather than an exception.
        /// </summary>
        public static TagCombinationDto CreateDto(TagCombination tagCombination)
        {
            return tagCombination == null 
                ? null 
                : new TagCombinationDto(tagCombination.Tags, tagCombination.Notes);
        }
    }

    public class TagCombination
    {
        public string[] Tags { get; }
        public string Notes { get; }

        public TagCombination(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }
    }

    /// <summary>
    /// Reads go through TagCombinationLists; changes come only from save notifications and stale
    /// refreshes.
    /// </summary>
    public class TagCombinationListCache : IDisposable
    {
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly IObserver<Shared.Storage.Caching.CachedValueUpdated<int, TagCombinationList>> _tagCombinationListCacheUpdatedObserver;
        /// <summary>
        /// The timestamp selector tolerates a null list, but the key selector dereferences its
        /// argument.
        /// </summary>
        private readonly Shared.Storage.Caching.TimestampedValueCacheManager<int, TagCombinationList> _cacheManager;
        private readonly IDisposable _tagCombinationListSavedSubscription;

        public TagCombinationList[] TagCombinationLists => _cacheManager.Values;
        /// <summary>
        /// Guards every use of _cacheManager, because save notifications and refreshes can run
        /// concurrently.
        /// </summary>
        private readonly object _syncRoot = new object();

        public TagCombinationListCache(ITagCombinationListDatabase tagCombinationListDatabase,
            IObservable<TagCombinationListSaved> tagCombinationListSavedObservable,
            IObserver<Shared.Storage.Caching.CachedValueUpdated<int, TagCombinationList>> tagCombinationListCacheUpdatedObserver)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _tagCombinationListCacheUpdatedObserver = tagCombinationListCacheUpdatedObserver;
            _cacheManager = new Shared.Storage.Caching.TimestampedValueCacheManager<int, TagCombinationList>(
                tcl => tcl?.Timestamp,
                tcl => tcl.TagCombinationListId
            );

            // The subscription starts in the constructor, so saves can update the cache before any
            // refresh has loaded it.
            _tagCombinationListSavedSubscription = tagCombinationListSavedObservable
                .Subscribe(OnTagCombinationListSaved);
        }

        /// <summary>
        /// Uses double-checked staleness. It checks under the lock, loads without the lock (await
        /// is not allowed inside lock), then checks again, because a concurrent refresh may have
        /// finished meanwhile; in that case this load is discarded. The snapshot taken before
        /// loading is what UpdateList compares the loaded lists against.
        /// </summary>
        public async System.Threading.Tasks.Task<TagCombinationList[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, System.Threading.CancellationToken cancellationToken)
        {
            TagCombinationList[] loadedLists;
            TagCombinationList[] cachedBefore;
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                {
                    return TagCombinationLists;
                }

                cachedBefore = TagCombinationLists;
            }

            loadedLists = await _tagCombinationListDatabase.GetAllTagCombinationListsAsync(cancellationToken)
                .ConfigureAwait(false);
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                {
                    return TagCombinationLists;
                }

                // Every update that UpdateList reports is forwarded to the observer.
                foreach (var update in _cacheManager.UpdateList(cachedBefore, loadedLists))
                {
                    OnCachedUpdated(update);
                }

                return TagCombinationLists;
            }
        }

        /// <summary>
        /// Only stops save notifications; the cached values stay readable.
        /// </summary>
        public void Dispose()
        {
            _tagCombinationListSavedSubscription.Dispose();
        }

        private void OnTagCombinationListSaved(TagCombinationListSaved value)
        {
            lock (_syncRoot)
            {
                // A null result means the save produced nothing to announce.
                var additionalUpdate = _cacheManager.Update(value.TagCombinationListId, value.TagCombinationListAfterSave);
                if (additionalUpdate != null)
                {
                    OnCachedUpdated(additionalUpdate);
                }
            }
        }

        private void OnCachedUpdated(Shared.Storage.Caching.CachedValueUpdated<int, TagCombinationList> value)
        {
            // Runs on the thread pool so the observer is never called while _syncRoot is held.
            // Each update is a separate task, so updates can arrive concurrently and out of order.
            System.Threading.Tasks.Task.Run(() => { _tagCombinationListCacheUpdatedObserver.OnNext(value); });
        }
    }
}
