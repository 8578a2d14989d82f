/*
 * Stores tag combination lists as documents of one type in the document database, keyed by list
 * id, and converts between TagCombinationList and its DTO. The timestamp is kept as document
 * metadata instead of in the serialized body; the new one is computed as the next RandomSequence
 * value after the stored one. A metadata callback copies id and timestamp back into each loaded
 * DTO. A null Timestamp on the list being saved selects create, otherwise update. Saves and
 * successful deletes publish a TagCombinationListSaved event with the lists before and after.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Annotations;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.TagCombinations
{
	/// <summary>
	/// All tag combination lists that are to be synchronized with the server should be stored in this database. All operations are executed inside database synchronization context.
	/// </summary>
	public class TagCombinationListDatabase : ITagCombinationListDatabase
	{
		private readonly DocumentDatabase _documentDatabase;
		private readonly IObserver<TagCombinationListSaved> _tagCombinationListSavedObserver;

		public TagCombinationListDatabase(DocumentDatabase documentDatabase, IObserver<TagCombinationListSaved> tagCombinationListSavedObserver)
		{
			_documentDatabase = documentDatabase;
			_tagCombinationListSavedObserver = tagCombinationListSavedObserver;

			_documentDatabase.Configure
				(
					DocumentConfiguration.Create<TagCombinationListDto>().SetDocumentType("TagSourceTagCombinationList")
						.SetId(c => c.TagCombinationListId, false)
						.DisableSequence()
						.SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
						.DoNotSerialize(c => c.Timestamp)
						.SetUpdateDocumentMetadata
						(
							(c, dm) =>
							{
								// The document id is kept as a string; every id written by this
								// class comes from an int ToString, so it parses back.
								c.TagCombinationListId = Convert.ToInt32(dm.Id);

								c.Timestamp = dm.Timestamp;

								return c;
							}
						)
				);
		}

		public async Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken)
		{
			var dtos = await _documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);

			return dtos.Select(dto => dto.CreateTagCombinationList()).ToArray();
		}

		[ItemCanBeNull]
		public async Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
		{
			var dtos = await _documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All.WithIds(tagCombinationListId.ToString()), cancellationToken).ConfigureAwait(false);

			// Null when no document has this id; SingleOrDefault throws if more than one matches.
			return dtos.SingleOrDefault()?.CreateTagCombinationList();
		}

		public async Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken)
		{
			TagCombinationList existing = null;

			var tagCombinationListDto = TagCombinationListDto.CreateDto(tagCombinationList);
			TagCombinationListDto updatedDto;
			// A null Timestamp means the list was never stored. Any other value first loads the
			// stored list, both to detect a missing document and to report the state before the
			// save.
			if (tagCombinationList.Timestamp == null)
			{
				updatedDto = await _documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				existing = await GetTagCombinationListAsync(tagCombinationList.TagCombinationListId, cancellationToken).ConfigureAwait(false);
				if (existing == null)
				{
					// A list that carries a timestamp but is no longer stored was deleted in
					// between, so this fails instead of recreating it.
					throw new DBConcurrencyException("TagCombination not found");
				}

				updatedDto = await _documentDatabase.UpdateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
			}

			var updatedTagCombinationList = updatedDto?.CreateTagCombinationList();
			// existing is null on create, so the event's TagCombinationListId falls back to the
			// list after the save.
			_tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, updatedTagCombinationList));

			return updatedTagCombinationList;
		}

		public async Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
		{
			var existing = await GetTagCombinationListAsync(tagCombinationListId, cancellationToken).ConfigureAwait(false);
			if (existing == null)
			{
				// Nothing is stored, so nothing is deleted and no event is raised.
				return;
			}

			// Matching on the stored timestamp as well as the id means a change in between leaves
			// the count at 0, and then no event is raised.
			var query = DocumentQuery.All.WithIds(tagCombinationListId.ToString()).WithTimestamp(existing.Timestamp.Format());
			var result = await _documentDatabase.DeleteAsync<TagCombinationListDto>(query, cancellationToken).ConfigureAwait(false);
			if (result == 1)
			{
				_tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, null));
			}
		}
	}

	public class TagCombinationListDto
	{
		public int TagCombinationListId { get; set; }
		public string Timestamp { get; set; }
		public string CacheTimestamp { get; set; }
		public TagCombinationDto[] TagCombinations { get; set; }

		public TagCombinationList CreateTagCombinationList()
		{
			return new TagCombinationList(TagCombinationListId, CacheTimestamp, TagCombinations, RandomSequence.Parse(Timestamp));
		}

		public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
		{
			// Null in gives null out; otherwise a null Timestamp stays null, which the database
			// treats as a new document.
			if (tagCombinationList == null)
			{
				return null;
			}

			return new TagCombinationListDto
			{
				TagCombinationListId = tagCombinationList.TagCombinationListId,
				TagCombinations = tagCombinationList.TagCombinations.Select(TagCombinationDto.CreateDto).ToArray(),
				CacheTimestamp = tagCombinationList.CacheTimestamp,
				Timestamp = tagCombinationList.Timestamp?.Format()
			};
		}
	}
}
