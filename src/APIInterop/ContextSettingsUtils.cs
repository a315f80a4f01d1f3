/*
 * Declares an internal class whose only member is an empty public constructor.
 */
namespace APIInterop
{
	#region APIInterop

		internal class ContextSettingsUtils
		{
			public ContextSettingsUtils()
			{
			}
		}
		#endregion
		
}
