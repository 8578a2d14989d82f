using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    public interface ISqlSequence
    {
        Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);

        Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken);

        Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
    }
}
