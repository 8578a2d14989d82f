/*
 * Holds the fixed database id of the server-sourced tag combination list.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagSource
	{
		public static readonly int TagCombinationListId = 1;
	}
}
