/*
 * Exercises the static AssemblyConflictsChecker with xUnit facts covering three behaviours:
 * finding a registered checker by path or by simple name, building the version-conflict report,
 * and printing one box per add-in load while the load event is watched. All three facts share the
 * checker's static registry and the console output.
 */
using Xunit;

namespace APIInterop.Tests
{
	/// <summary>
	/// One class, so the tests run one at a time: the checker's state is static and the stand-in's
	/// message box writes to standard output.
	/// </summary>
	public class AssemblyConflictsCheckerTests
	{
		private const string Vendor = "Acme Ltd";

		private static readonly System.Reflection.Assembly s_sampleAddin = typeof(SampleAddin.SampleModule).Assembly;

		private static string SampleReport(string checkedName)
		{
			// The first line names the checked assembly as it was given: the file name for a path,
			// the simple name for a later load. The second line pairs the add-in's System.Runtime
			// reference with the loaded version.
			return ": Assembly version conflict in some references in " + checkedName + " assembly\n"
				+ "Addin's module System.Runtime of version 8.0.0.0 conflicts with same preloaded module of version 10.0.0.0";
		}

		private static void LoadSampleAddinAgain()
		{
			// A new context lets the same file load again, so the AssemblyLoad event fires even
			// though the default context already holds it.
			new System.Runtime.Loader.AssemblyLoadContext(null).LoadFromAssemblyPath(s_sampleAddin.Location);
		}

		[Fact]
		public void CreateInstanceReturnsOneCheckerPerLoadedAssembly()
		{
			System.Reflection.Assembly self = typeof(AssemblyConflictsCheckerTests).Assembly;
			AssemblyConflictsChecker byLocation = AssemblyConflictsChecker.CreateInstance(self.Location, Vendor);
			AssemblyConflictsChecker byName = AssemblyConflictsChecker.CreateInstance(self.GetName().Name, "Other Vendor");

			Assert.NotNull(byLocation);
			// The path and the simple name must both find the same checker, and the later vendor
			// must not replace the first one.
			Assert.Same(byLocation, byName);
			Assert.Equal("APIInterop.Tests", byName.AssemblyName);
			Assert.Equal(Vendor, byName.Vendor);
			Assert.Null(AssemblyConflictsChecker.CreateInstance("Not.Loaded.Anywhere", Vendor));
		}

		[Fact]
		public void CheckVersionConflictsReportsReferencesToOtherVersions()
		{
			Assert.Equal("", AssemblyConflictsChecker.CheckVersionConflicts("Not.Loaded.Anywhere"));
			Assert.Equal("", AssemblyConflictsChecker.CheckVersionConflicts("APIInterop"));
			Assert.Equal(SampleReport("SampleAddin.dll"), AssemblyConflictsChecker.CheckVersionConflicts(s_sampleAddin.Location));
		}

		[Fact]
		public void LoadedModuleOfRegisteredAddinShowsOneBoxUntilUnsubscribed()
		{
			System.IO.TextWriter stdout = System.Console.Out;
			System.IO.StringWriter shown = new System.IO.StringWriter();
			string whileWatching;
			AssemblyConflictsChecker checker = AssemblyConflictsChecker.CreateInstance("APIInterop.Tests", Vendor);
			try
			{
				System.Console.SetOut(shown);
				AssemblyConflictsChecker.LoadEventHandler();
				// A second subscription must still produce one box per load.
				AssemblyConflictsChecker.LoadEventHandler();
				LoadSampleAddinAgain();
				whileWatching = shown.ToString();
				AssemblyConflictsChecker.UnLoadEventHandler();
				LoadSampleAddinAgain();
			}
			finally
			{
				// Unsubscribing here as well keeps the handler from staying attached if an assert
				// fails, so a second call must be harmless.
				AssemblyConflictsChecker.UnLoadEventHandler();
				System.Console.SetOut(stdout);
			}

			string newLine = System.Environment.NewLine;
			Assert.Equal("APIInterop.Tests (Acme Ltd)" + newLine + SampleReport("SampleAddin") + newLine, whileWatching);
			Assert.Same(checker, AssemblyConflictsChecker.CreateInstance("SampleAddin", "Other Vendor"));
			// Nothing may be printed after unsubscribing.
			Assert.Equal(whileWatching, shown.ToString());
		}
	}
}
