// Stand-in for the host program's add-in loader: its message box writes to standard output.
namespace AddInLoader
{
	#region AddInLoader

		public static class MessageBox
		{
			/// <summary>
			/// Writes the caption and the text to standard output and returns, as when the user
			/// closes the box.
			/// </summary>
			public static void Show(string caption, string text)
			{
				System.Console.WriteLine(caption);
				System.Console.WriteLine(text);
			}
		}
		#endregion

}
