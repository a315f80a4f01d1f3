/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using System.Diagnostics.CodeAnalysis;

namespace APIInterop
{
	#region APIInterop

		internal class AddInAssembly
		{
			public AddInAssembly()
			{
			}
		}
		#endregion
		
}
