/*
 * Declares an internal logger implementing AddInLoader.ILogger, with only an empty constructor.
 */
using AddInLoader;

namespace APIInterop
{
	#region APIInterop

		internal class AddInLoaderLogger : AddInLoader.ILogger
		{
			public AddInLoaderLogger()
			{
			}
		}
		#endregion
		
}
