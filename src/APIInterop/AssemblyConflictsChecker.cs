/*
 * Detects version conflicts between the assemblies an add-in references and the versions already
 * loaded in the current AppDomain, and reports them in message boxes. CreateInstance registers an
 * add-in's loaded assembly in a shared static map from full name to checker. Once LoadEventHandler
 * subscribes to AssemblyLoad, each new non-dynamic module referenced by a registered assembly is
 * registered under the same checker and checked by CheckVersionConflicts. The map, the message
 * queue and the in-progress flag are shared static state guarded by one lock object, taken with
 * lock statements or with the Lock helper; Monitor is reentrant, so nested acquisition on one
 * thread does not block.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.IO;
using System.Threading;
using System;

namespace APIInterop
{
	#region APIInterop

		/// <summary>
		/// Holds a Monitor lock on the given object from construction until Dispose, so a using
		/// block brackets a critical section the same way a lock statement does.
		/// </summary>
		internal class Lock : System.IDisposable
		{
			#region Private Interface Data Members

			private object m_pObject;

			#endregion

			#region Instance Constructors & Destructor

			public Lock(object pObject)
			{
				m_pObject = pObject;
				System.Threading.Monitor.Enter(m_pObject);
			}

			#endregion

			#region APIInterop.Lock Methods

			public static bool IsAlreadyLockedByThread(object pObject)
			{
				return System.Threading.Monitor.IsEntered(pObject);
			}

			private void Unlock()
			{
				System.Threading.Monitor.Exit(m_pObject);
			}

			#endregion

			#region APIInterop.Lock Methods (Implementing IDisposable)
			/// <summary>
			/// Exits the monitor only on the Dispose path; disposal must happen on the thread that
			/// constructed the object, or Monitor.Exit throws SynchronizationLockException.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if( disposing )
				{
					System.Threading.Monitor.Exit(m_pObject);
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			#endregion
		}

		public partial class AssemblyConflictsChecker
		{
			#region Private Interface Data Fields

			/// <summary>
			/// Maps an assembly's FullName to its add-in's checker; add-in assemblies and the
			/// modules they pulled in share the add-in's one instance.
			/// </summary>
			private static System.Collections.Generic.Dictionary<string, AssemblyConflictsChecker> s_rootAssemblies = null;

			private static bool s_isSettedEventHandler = false;

			/// <summary>
			/// True while one handler call is draining s_msgBoxQueue; other calls then only enqueue
			/// their reports.
			/// </summary>
			private static bool s_isMsgBoxInprogress = false;
			private static System.Collections.Generic.Queue<System.Tuple<AssemblyConflictsChecker, string>> s_msgBoxQueue = null;

			private static readonly object s_lockObject = new object();

			#endregion

			#region Public Static Methods

				/// <summary>
				/// Finds the first non-dynamic loaded assembly whose simple name or file location
				/// equals addinName, and returns null when none is loaded. A repeat call for the
				/// same assembly returns the checker already stored under its FullName, so a
				/// differing vendor in the later call is ignored.
				/// </summary>
				public static AssemblyConflictsChecker CreateInstance(string addinName, string vendor)
				{
					AssemblyConflictsChecker checker;
					lock(s_lockObject)
					{
						System.Reflection.Assembly addinAssembly = null;
						for(int i = 0;
						i < System.AppDomain.CurrentDomain.GetAssemblies().Length; ++i)
						{
							System.Reflection.Assembly loadedAssembly;
							loadedAssembly = System.AppDomain.CurrentDomain.GetAssemblies()[ i ];
							if
							(
								!loadedAssembly.IsDynamic
							&&
								(loadedAssembly.GetName().Name == addinName
								|| loadedAssembly.Location == addinName
								)
							)
							{
								addinAssembly = loadedAssembly;
								break;
							}
						}
						if(addinAssembly == null)
						{
							return null;
						}
						string assemblyName = addinAssembly.FullName;
						if(s_rootAssemblies.ContainsKey(assemblyName))
						{
							checker = s_rootAssemblies[ assemblyName ];
							return checker;
						}
						// The checker stores the simple name rather than the argument, so a path
						// passed as addinName still yields a short caption.
						checker = new AssemblyConflictsChecker(addinAssembly.GetName().Name, vendor);
						s_rootAssemblies[ assemblyName ] = checker;
					}
					return checker;
				}

				/// <summary>
				/// Returns an empty string when the assembly is not loaded or every reference
				/// matches; otherwise a header line followed by one line per mismatching reference,
				/// joined with newline characters.
				/// </summary>
				public static string CheckVersionConflicts(string assemblyForCheckName)
				{
					lock(s_lockObject)
					{
						System.Reflection.Assembly assemblyForCheck = null;
						System.Collections.Generic.List<string> errs = new System.Collections.Generic.List<string>();
						System.Collections.Generic.Dictionary<string, System.Version> allAssems = new System.Collections.Generic.Dictionary<string, System.Version>();

						for(int i = 0;
						i < System.AppDomain.CurrentDomain.GetAssemblies().Length; ++i)
						{
							System.Reflection.Assembly loadedAssembly;
							loadedAssembly = System.AppDomain.CurrentDomain.GetAssemblies()[ i ];
							System.Version assemblyVersion = loadedAssembly.GetName().Version;
							string assemblyName = loadedAssembly.GetName().Name;
							// Dynamic assemblies are included here; when two loaded assemblies
							// share a simple name, the later one in GetAssemblies order wins.
							allAssems[ assemblyName ] = assemblyVersion;
							if(!loadedAssembly.IsDynamic)
							{
								// There is no break, so the last matching assembly is the one
								// checked.
								if(loadedAssembly.GetName().Name == assemblyForCheckName
								|| loadedAssembly.Location == assemblyForCheckName
								)
								{
									assemblyForCheck = loadedAssembly;
								}
							}
						}

						if(assemblyForCheck != null)
						{
							System.Reflection.AssemblyName[] referencedAssemblies;
							referencedAssemblies = assemblyForCheck.GetReferencedAssemblies();

							for(int i = 0;
							i < referencedAssemblies.Length; ++i)
							{
								System.Reflection.AssemblyName referencedAssembly;
								referencedAssembly = referencedAssemblies[ i ];
								if(allAssems.ContainsKey(referencedAssembly.Name))
								{
									if(allAssems[ referencedAssembly.Name ] != referencedAssembly.Version)
									{
										string refAssemblyVersion;

										// A reference without a version prints with an empty
										// version string.
										if(referencedAssembly.Version != null)
											refAssemblyVersion = referencedAssembly.Version.ToString();

										else
											refAssemblyVersion = "";
										System.Version loadedTheSameAssemblyVersion;
										string refAssemblyName;
										loadedTheSameAssemblyVersion = allAssems[ referencedAssembly.Name ];
										refAssemblyName = referencedAssembly.Name;
										string err;
										err = string.Format("Addin's module {0} of version {1} conflicts with same preloaded module of version {2}", refAssemblyName, refAssemblyVersion, loadedTheSameAssemblyVersion);
										errs.Add(err);
									}
								}
							}
						}

						if(errs.Count > 0)
						{
							string assemblyNameOnly;
							string headerError;

							// Only the file name goes into the header, so a full-path argument
							// prints as its last segment.
							assemblyNameOnly = System.IO.Path.GetFileName(assemblyForCheckName);

							headerError = string.Format(": Assembly version conflict in some references in {0} assembly", assemblyNameOnly);

							errs.Insert(0, headerError);
						}

						return string.Join("\n", errs);
					}
				}

				/// <summary>
				/// The flag keeps repeated calls from subscribing the handler more than once.
				/// </summary>
				public static void LoadEventHandler()
				{
					if(!s_isSettedEventHandler)
					{
						System.AppDomain.CurrentDomain.AssemblyLoad += new System.AssemblyLoadEventHandler(AssemblyLoadEventHandler);

						s_isSettedEventHandler = true;
					}
				}

				public static void UnLoadEventHandler()
				{
					if(s_isSettedEventHandler)
					{
						// Removing a newly created delegate works because delegates compare equal
						// by target and method.
						System.AppDomain.CurrentDomain.AssemblyLoad -= new System.AssemblyLoadEventHandler(AssemblyLoadEventHandler);

						s_isSettedEventHandler = false;
					}
				}

			#endregion

			public string AssemblyName
			{
				get; set;
			}

			public string Vendor
			{
				get; set;
			}

			#region Private Static Methods

					/// <summary>
					/// Returns null if the root is not registered. Otherwise it also registers
					/// assemblyFullName under the root's checker, so modules referenced by that
					/// assembly are attributed to the same add-in when they load. The handler calls
					/// this while already holding s_lockObject, which Monitor allows on the same
					/// thread.
					/// </summary>
					private static AssemblyConflictsChecker GetRootAssemblyConflictsChecker(string rootAssemblyFullName, string assemblyFullName)
					{
						lock(s_lockObject)
						{
							if
							(
								!s_rootAssemblies.ContainsKey(rootAssemblyFullName)
							)
							
							{
								return null;
							}
							
							AssemblyConflictsChecker checker;
							checker = s_rootAssemblies[ rootAssemblyFullName ];
							s_rootAssemblies[ assemblyFullName ] = checker;

							return checker;
						}
					}

					/// <summary>
					/// Registers a loaded module under the add-in of a registered assembly that
					/// references it, checks it, and shows a non-empty report in a message box.
					/// Reports that arrive while a box is open wait in the queue; the call that
					/// opened the first box shows them in order until the queue is empty.
					/// </summary>
					private static void AssemblyLoadEventHandler(object sender, System.AssemblyLoadEventArgs args)
					{
						System.Reflection.Assembly module = args.LoadedAssembly;
						if(module.IsDynamic)
						{
							return;
						}
						string moduleName = module.GetName().Name;
						AssemblyConflictsChecker checker = null;
						using(new Lock(s_lockObject))
						{
							// The first registered, non-dynamic assembly that references the
							// module by simple name decides which add-in owns it.
							foreach(System.Reflection.Assembly registered in System.AppDomain.CurrentDomain.GetAssemblies())
							{
								if
								(
									!registered.IsDynamic
								&&
									s_rootAssemblies.ContainsKey(registered.FullName)
								&&
									registered.GetReferencedAssemblies().Any(reference => reference.Name == moduleName)
								)
								{
									checker = GetRootAssemblyConflictsChecker(registered.FullName, module.FullName);
									break;
								}
							}
						}
						if(checker == null)
						{
							return;
						}
						// Called after the lock is released; CheckVersionConflicts takes the lock
						// itself.
						string report = CheckVersionConflicts(moduleName);
						if(report.Length == 0)
						{
							return;
						}
						using(new Lock(s_lockObject))
						{
							s_msgBoxQueue.Enqueue(System.Tuple.Create(checker, report));
							// Another call is already showing boxes and will take this report from
							// the queue.
							if(s_isMsgBoxInprogress)
							{
								return;
							}
							s_isMsgBoxInprogress = true;
						}
						// Boxes are shown outside the lock, so loads on other threads, or loads
						// triggered during Show, can enqueue in the meantime. The flag is cleared
						// under the lock in the same step that finds the queue empty, so no
						// enqueued report is left unshown.
						while(true)
						{
							System.Tuple<AssemblyConflictsChecker, string> message;
							using(new Lock(s_lockObject))
							{
								if(s_msgBoxQueue.Count == 0)
								{
									s_isMsgBoxInprogress = false;
									return;
								}
								message = s_msgBoxQueue.Dequeue();
							}
							// The caption pairs the checker's simple name and vendor, for example
							// "Foo (Bar)".
							string caption = string.Format("{0} ({1})", message.Item1.AssemblyName, message.Item1.Vendor);
							AddInLoader.MessageBox.Show(caption, message.Item2);
						}
					}

			#endregion

			#region Instance Constructors & Destructor

				/// <summary>
				/// Creates the shared map and queue before any static method can use them.
				/// </summary>
				static AssemblyConflictsChecker()
				{
					s_rootAssemblies = new System.Collections.Generic.Dictionary<string, AssemblyConflictsChecker>();
					s_msgBoxQueue = new System.Collections.Generic.Queue<System.Tuple<AssemblyConflictsChecker, string>>();
				}

				/// <summary>
				/// Private, so instances come only from CreateInstance.
				/// </summary>
				private AssemblyConflictsChecker(string assemblyName, string vendor)
				{
					AssemblyName = assemblyName;

					Vendor = vendor;
				}

			#endregion
		}
		#endregion
		
}
