/*
 * Stores tag combination lists identified by an integer id. It can read all lists or one, save a
 * list and get the saved version back, or delete a list by id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.TagCombinations
{
    public interface ITagCombinationListDatabase
    {
        Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken);
        Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);
        Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken);
        Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken);
    }
}
