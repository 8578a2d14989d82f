/*
 * Carries one server answer for the tag combination list with its ETag; the shared NoChanges
 * instance means the stored list stays.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationList
	{
		public static readonly ServerTagCombinationList NoChanges = new ServerTagCombinationList(null, null);

		public string ETag { get; }
		public string[] TagCombinations { get; }

		public ServerTagCombinationList(string eTag, string[] tagCombinations)
		{
			ETag = eTag;
			TagCombinations = tagCombinations;
		}
	}
}
