// Stand-in for the host program's add-in loader: the logger interface that add-ins implement.
namespace AddInLoader
{
	#region AddInLoader

		public interface ILogger
		{
		}
		#endregion

}
