namespace AddInHost
{
	/// <summary>
	/// Plays the host program's part: watches loads, loads and registers an add-in, prints its
	/// report, then loads its modules.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				System.Console.WriteLine("usage: AddInHost <vendor> <add-in .dll> [<module .dll> ...]");
				return 1;
			}
			APIInterop.AssemblyConflictsChecker.LoadEventHandler();
			System.Reflection.Assembly addin = System.Reflection.Assembly.LoadFrom(args[1]);
			APIInterop.AssemblyConflictsChecker.CreateInstance(addin.Location, args[0]);
			string report = APIInterop.AssemblyConflictsChecker.CheckVersionConflicts(addin.Location);
			System.Console.WriteLine(report.Length == 0 ? addin.GetName().Name + " has no version conflicts" : report);
			for(int i = 2; i < args.Length; ++i)
			{
				System.Reflection.Assembly.LoadFrom(args[i]);
			}
			APIInterop.AssemblyConflictsChecker.UnLoadEventHandler();
			return 0;
		}
	}
}
