using System.Linq;
using Oblatix.ManicTime.Shared.Tags;
using ManicTime.Storage;

namespace ManicTime.Client.TagCombinations
{
	public class TagCombinationList
	{
		public int TagCombinationListId { get; }
		public string CacheTimestamp { get; }
		public TagCombination[] TagCombinations { get; }
		public RandomSequence Timestamp { get; }

		/// <summary>
		/// Builds a list from stored DTOs. The tag combination array must not be null.
		/// </summary>
		public TagCombinationList(int tagCombinationListId, string cacheTimestamp, TagCombinationDto[] tagCombinations, RandomSequence timestamp)
		{
			TagCombinationListId = tagCombinationListId;
			CacheTimestamp = cacheTimestamp;
			TagCombinations = tagCombinations.Select(x => x.CreateTagCombination()).ToArray();
			Timestamp = timestamp;
		}

		/// <summary>
		/// Builds a list from server strings. Each string is split into single tags with one
		/// casing, and every combination gets the same notes.
		/// </summary>
		public TagCombinationList(int tagCombinationListId, string cacheTimestamp, string[] tagCombinations, string notes, RandomSequence timestamp)
		{
			TagCombinationListId = tagCombinationListId;
			CacheTimestamp = cacheTimestamp;
			TagCombinations = tagCombinations.Select(tc => new TagCombination(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc), notes)).ToArray();
			Timestamp = timestamp;
		}
	}

	/// <summary>
	/// Fires every time anything is saved into <see cref="TagCombinationListDatabase"/>.
	/// </summary>
	public class TagCombinationListSaved
	{
		/// <summary>
		/// Seldom the only information needed after save. So we need a shortcut for this property.
		/// </summary>
		public int TagCombinationListId => TagCombinationListBeforeSave?.TagCombinationListId ?? TagCombinationListAfterSave.TagCombinationListId;

		/// <summary>
		/// Can be null if item is created.
		/// </summary>
		public TagCombinationList TagCombinationListBeforeSave { get; }

		/// <summary>
		/// Can be null if deleted.
		/// </summary>
		public TagCombinationList TagCombinationListAfterSave { get; }

		public TagCombinationListSaved(TagCombinationList tagCombinationListBeforeSave, TagCombinationList tagCombinationListAfterSave)
		{
			TagCombinationListBeforeSave = tagCombinationListBeforeSave;
			TagCombinationListAfterSave = tagCombinationListAfterSave;
		}
	}
}
