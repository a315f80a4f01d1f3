/*
 * Declares an internal class whose only member is an empty public constructor.
 */
namespace vc.cppcli.modopts
{
    #region vc.cppcli.modopts

    	
		internal class ThisPointer
		{
			public ThisPointer()
			{
			}
		}
		#endregion
		
}
