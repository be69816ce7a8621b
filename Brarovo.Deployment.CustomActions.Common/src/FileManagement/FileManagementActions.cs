/*
 * Windows Installer custom actions that read the SmartRemoveFiles, SmartMoveFiles and
 * SmartMigrateProfileData tables and turn their rows into scheduled file removals or moves. The
 * remove and move actions resolve a source folder, walk it through InternalProcessFolderFiles,
 * test each file against the include/exclude predicate from FileMatcher, and schedule entries
 * through session extension methods. SmartMigrateProfileData scans the AppData folder of each
 * local profile found in the registry and inserts temporary SmartMoveFiles rows. SmartMoveFiles
 * only sees those rows if it runs after SmartMigrateProfileData. FileMatcher keeps a static regex
 * cache that all calls share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

using DotNet.Globbing;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;

using static System.Diagnostics.Trace;

using static Brarovo.Deployment.SessionExtensions;

namespace Brarovo.Deployment.CustomActions.Common.FileManagement
{
	public static class FileManagementActions
	{

		/// <summary>
		/// Планирование удаление списка файлов при деинсталляции. При этом будет
		/// выполнена фильтрация по включаемым и исключаемым маскам файлов.
		/// </summary>
		[CustomAction]
		public static ActionResult SmartRemoveFiles(Session session)
		{
			using (session.AttachCustomActionTracing("SmartRemoveFiles"))
			{
				SmartRemoveFilesInfo[] filesFilterList;
				// The rows are copied into an array with ToArray before the view is disposed,
				// because Select is lazy and would otherwise read from a closed view.
				var smartRemoveFilesTableQuery = session.Database.Tables["SmartRemoveFiles"].SqlSelectString;
				using (var view = session.Database.OpenView (smartRemoveFilesTableQuery))
				{
					view.Execute();
					filesFilterList = view.Select(SmartRemoveFilesInfo.CreateFromRecord).ToArray();
				}

				foreach (var filesFilter in filesFilterList)
				{
					// DirProperty is read as a property name as it stands, without Format, unlike
					// the move action.
					var sourceRoot = session[filesFilter.DirProperty];
					// An unset folder property or a folder that is already gone leaves nothing to remove.
					if (string.IsNullOrEmpty(sourceRoot) || !Directory.Exists(sourceRoot))
						continue;
					// GetFileFilter may return null, which InternalProcessFolderFiles treats as
					// matching every file.
					InternalRemoveFiles (session, sourceRoot, FileMatcher.GetFileFilter(filesFilter.FileName, filesFilter.Exclude), filesFilter.Component, filesFilter.InstallMode);
				}

				return ActionResult.Success;
			}
		}

		/// <summary>
		/// Schedules one entry for each matching file, and one entry with a null file name for
		/// every folder in the tree, the root included; the mapper turns each folder path into a
		/// directory property.
		/// </summary>
		private static void InternalRemoveFiles(Session session, string sourceRoot, Predicate<string> filter, string component, RemoveFileModes mode)
		{
			var directoryMapper = new SimpleDirPropertyProvider(session);
			InternalProcessFolderFiles(sourceRoot, filter, (path, fn) =>
			{
				session.ScheduleRemoveFile(component, directoryMapper.DirProperty(path), fn, mode);
			}, path =>
			{
				session.ScheduleRemoveFile(component, directoryMapper.DirProperty(path), null, mode);
			});
		}

		/// <summary>
		/// Планирование перемещения списка файлов. При этом будет
		/// выполнена фильтрация по включаемым и исключаемым маскам файлов.
		/// </summary>
		[CustomAction]
		public static ActionResult SmartMoveFiles(Session session)
		{
			using (session.AttachCustomActionTracing("SmartMoveFiles"))
			{
				SmartMoveFilesInfo[] filesFilterList;
				var smartMoveFilesTableQuery = session.Database.Tables["SmartMoveFiles"].SqlSelectString;
				using (var view = session.Database.OpenView(smartMoveFilesTableQuery))
				{
					view.Execute();
					filesFilterList = view.Select(SmartMoveFilesInfo.CreateFromRecord).ToArray();
				}

				foreach (var filesFilter in filesFilterList)
				{
					try
					{
						string sourceDir = session.Format(filesFilter.SourceDirProperty);
						string destDir = session.Format(filesFilter.DestDirProperty);
						// Once formatted, the value may be a literal path or the name of a
						// property. For example, "[INSTALLDIR]Data" formats to a path, while a set
						// property name is replaced by its value.
						if (sourceDir.IsValidInstallerPropertyName() && session.IsPropertySet(sourceDir))
							sourceDir = session[sourceDir];
						// Relative or empty sources are skipped, because the folder walk and the
						// directory property mapping both need an absolute path.
						if (string.IsNullOrEmpty(sourceDir) || !Path.IsPathRooted(sourceDir))
						{
							TraceInformation("Skip move files from " + filesFilter.SourceDirProperty + ": '" + sourceDir + "'. Path not rooted.");
							continue;
						}
						if (!Directory.Exists(sourceDir))
						{
							TraceInformation("Skip move files from " + filesFilter.SourceDirProperty + ": '" + sourceDir + "'. Source directory not exists.");
							continue;
						}
						// The row's condition is checked only after the source folder is known to
						// exist.
						if (!string.IsNullOrEmpty(filesFilter.Condition) && !session.EvaluateCondition(filesFilter.Condition))
							continue;
						// The destination does not have to be rooted, because InternalMoveFiles
						// chooses a different directory mapper for relative targets.
						if (destDir.IsValidInstallerPropertyName() && session.IsPropertySet(destDir))
							destDir = session[destDir];

						var includeMask = session.Format(filesFilter.FileName);
						var excludeMask = session.Format(filesFilter.Exclude);
						// The trace shows the raw masks, while the filter is built from the
						// formatted ones.
						TraceInformation("Plan move files with:" + Environment.NewLine +
							"\tSource = " + sourceDir + Environment.NewLine +
							"\tTarget = " + destDir + Environment.NewLine +
							"\tInclude = " + filesFilter.FileName + Environment.NewLine +
							"\tExclude = " + filesFilter.Exclude);
						InternalMoveFiles(session, sourceDir, destDir,
							FileMatcher.GetFileFilter(includeMask, excludeMask),
							filesFilter.Component, filesFilter.InstallMode);
					}
					catch (Exception error)
					{
						// A failure on one row is only logged, and the loop goes on with the next
						// row; the action still returns Success.
						TraceError(string.Format("Error occurred when trying to schedule move files from {0} to {1}: {2}",
							filesFilter.SourceDirProperty, filesFilter.DestDirProperty, error));
					}
				}

				return ActionResult.Success;
			}
		}

		private static void InternalMoveFiles(Session session, string sourcePath, string destPath, Predicate<string> filter, string component, MoveFileModes mode)
		{
			var sourceMapper = new SimpleDirPropertyProvider(session);
			// A rooted destination is mapped like the source; a relative one is handed to
			// VirtualDirTreeProvider.
			var destMapper = Path.IsPathRooted(destPath) ? (DirPropertyProviderBase) sourceMapper : new VirtualDirTreeProvider(session);

			// Both paths end with a separator, so the root folder (passed as the source itself)
			// and its subfolders map the same way. For example, with C:\Old\ to D:\New\, folder
			// C:\Old\Logs becomes D:\New\Logs.
			sourcePath = sourcePath.EnsureTrailingPathSeparator();
			destPath = destPath.EnsureTrailingPathSeparator();

			InternalProcessFolderFiles(sourcePath, filter, (path, fn) =>
			{
				// Passing null as the new file name leaves each moved file's name unchanged.
				session.ScheduleMoveFile(component, sourceMapper.DirProperty(path), fn, destMapper.DirProperty(path.Replace(sourcePath, destPath)), null, mode);
			});
		}

		private static void InternalProcessFolderFiles(string source, Predicate<string> predicate, Action<string, string> processFile, Action<string> processFolder = null)
		{
			// Rejects a path that has no separator, or only one at index 0 such as "\data". "C:\x"
			// has its separator at index 2 and passes.
			if (source.LastIndexOfAny (new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 1)
				throw new ArgumentException("Invalid path: " + source);
			// The enumeration is recursive and lazy, and the root is appended so that it is
			// processed after all of its descendants.
			var allFolders = Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories).Concat(new[]{source});
			foreach (var folder in allFolders)
			{
				// Each folder's callback runs before the callbacks for its files.
				if(processFolder != null)
					processFolder(folder);
				if (processFile == null)
					continue;
				foreach (var fullPath in Directory.EnumerateFiles(folder))
				{
					TraceInformation("Check file: " + fullPath + Environment.NewLine);
					var action = "SKIPPED";
					if (predicate == null || predicate(fullPath))
					{
						processFile(folder, Path.GetFileName(fullPath));
						// The trace label says MOVED for removals as well.
						action = "MOVED";
					}
					TraceInformation("\tAction: " + action);
				}
			}
		}
		/// <summary>
		/// Планирование переноса данных из профилей всех локальных пользователей. Найденные папки
		/// добавляются временными записями в таблицу SmartMoveFiles.
		/// </summary>
		[CustomAction]
		public static ActionResult SmartMigrateProfileData(Session session)
		{
			using (session.AttachCustomActionTracing("SmartMigrateProfileData"))
			{
				TraceInformation("Reading profile migration table...");
				MigrateProfileDataInfo[] filesFilterList;
				var smartMigrateProfileDataTableQuery = session.Database.Tables["SmartMigrateProfileData"].SqlSelectString;
				using (var view = session.Database.OpenView(smartMigrateProfileDataTableQuery))
				{
					view.Execute();
					filesFilterList = view.Select(MigrateProfileDataInfo.CreateFromRecord).ToArray();
				}

				var smartMoveFilesTableQuery = session.Database.Tables["SmartMoveFiles"].SqlSelectString;
				TraceInformation("Getting local profile paths...");

				var allSidsProfilesPath = UserProfilesHelper.GetAllSidsWithLocalProfile();
				// This sets a process-wide default for DotNet.Globbing, and it must be set before
				// the Glob.Parse calls below so that they pick it up.
				GlobOptions.Default.Evaluation.CaseInsensitive = true;
				foreach (var currentProfile in allSidsProfilesPath)
				{
					var rootPathLength = Path.Combine(currentProfile.Value, "AppData").Length + 1;
					var currentUserProfilePath = Path.Combine(currentProfile.Value, "AppData");
					TraceInformation("Processing '" + currentProfile.Key + "' user profile folder: " + currentUserProfilePath);
					foreach (var fileFilter in filesFilterList)
					{
						if (!string.IsNullOrEmpty(fileFilter.Condition) && !session.EvaluateCondition(fileFilter.Condition))
						{
							TraceInformation(
								"Skip migrating profile folder '" + fileFilter.SourceDirPattern + "' to '" + fileFilter.TargetSubDir + "'. Control condition is 'false'");
							continue;
						}
						var targetDir = Path.Combine(currentUserProfilePath, session.Format(fileFilter.TargetSubDir));
						var sourceDirPat = Glob.Parse(session.Format(fileFilter.SourceDirPattern));
						// Unlike the other two columns, the marker pattern is not formatted;
						// CreateFromRecord makes it "*" when the column is null.
						var mask = Glob.Parse(fileFilter.MarkerFilePattern);
						// EnumDirectories yields the target but does not descend into it, and the
						// second Where drops the target itself, so a folder is never migrated into
						// itself.
						var foundFolders = EnumDirectories(currentUserProfilePath, new[] { targetDir })
							.Where(s => sourceDirPat.IsMatch(s.Substring(rootPathLength)))
							.Where(p => !p.Equals(targetDir, StringComparison.OrdinalIgnoreCase));
						foreach (var root in foundFolders)
						{
							try
							{
								// A candidate qualifies only if some file anywhere below it
								// matches the marker pattern, tested against the file's path
								// relative to the candidate.
								var markerFile = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
									.FirstOrDefault(s => mask.IsMatch(s.Substring(root.Length + 1)));
								if (markerFile == null)
									continue;
								markerFile = Path.Combine(targetDir, markerFile.Substring(root.Length + 1));
								// If the same marker already exists under the target, the data is
								// treated as migrated, and no other candidate is tried for this
								// filter.
								if (File.Exists(markerFile))
								{
									TraceInformation("Skip migrating folder '" + root + "'. Destination marker file alredy exists: " + markerFile);
									break;
								}
								TraceInformation("Plan moving [" + fileFilter.Component + "]:: '" + root + "', " +
									fileFilter.FileName + ", exclude: " + fileFilter.Exclude + " => '" + fileFilter.TargetSubDir +
									"', with condition: " + fileFilter.Condition);
								using (var view = session.Database.OpenView(smartMoveFilesTableQuery))
								using (var record = new Record(fileFilter.Component, root, fileFilter.FileName, fileFilter.Exclude, targetDir, (int)fileFilter.Mode, fileFilter.Condition))
								{
									view.Execute();
									view.InsertTemporary(record);
								}
								// At most one folder is scheduled for each filter in each profile.
								break;
							}
							catch (UnauthorizedAccessException error)
							{
								// Access errors only skip this candidate, and the search goes on
								// with the next one.
								TraceError("Unable to enumerate files in folder: " + error.Message);
							}
						}
					}
				}

				return ActionResult.Success;
			}
		}

		/// <summary>
		/// Depth-first, lazy walk using an explicit stack. The root is never yielded, because
		/// isRootSkipped turns true only after the first pop. Skipped folders are yielded but not
		/// descended into. Subfolders named "temp" in any case are neither yielded nor entered. An
		/// access or IO error logs and drops that subtree. Skip paths are normalised with
		/// GetFullPath and compared case-insensitively.
		/// </summary>
		private static IEnumerable<string> EnumDirectories(string root, IEnumerable<string> foldersToSkip = null)
		{
			var skipFolders = new HashSet<string>((foldersToSkip ?? Enumerable.Empty<string>()).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
			var stack = new Stack<DirectoryInfo>();
			var isRootSkipped = false;
			stack.Push(new DirectoryInfo(root));
			while (stack.Count > 0)
			{
				var dir = stack.Pop();
				if(isRootSkipped)
					yield return dir.FullName;
				isRootSkipped = true;
				if (skipFolders.Contains(dir.FullName))
					continue;
				try
				{
					foreach (var info in dir.EnumerateDirectories().Where(info => !info.Name.Equals("temp", StringComparison.OrdinalIgnoreCase)))
					{
						stack.Push(info);
					}
				}
				catch (Exception error) when (error is UnauthorizedAccessException || error is IOException)
				{
					TraceError($"Unable to enumerate directory: '\\{dir}', Error: [{error.GetType().FullName}] {error.Message}");
					// skip unreachable dirs
				}
			}
		}

		internal static class FileMatcher
		{
			/// <summary>
			/// Keys are compared case-insensitively, and "*" is preseeded with ".", which matches
			/// any non-empty path.
			/// </summary>
			private static readonly IDictionary<string, Regex> RegexCache = new Dictionary<string, Regex>(StringComparer.InvariantCultureIgnoreCase)
			{
				["*"] = new Regex(".", RegexOptions.IgnoreCase | RegexOptions.Compiled)
			};

			/// <summary>
			/// Returns null when neither list narrows the selection. An include list that is empty
			/// or exactly "*" falls back to excludes only, and an exclude list of exactly "*" is
			/// ignored rather than rejecting everything. For example, include "*.log" with exclude
			/// "debug*" rejects C:\x\debug1.log. Both lists must be non-null, since they are split
			/// directly.
			/// </summary>
			public static Predicate<string> GetFileFilter (string includePatternList, string excludePatternList)
			{
                var includes = GetExpressionsFrom (includePatternList);
				var excludes = GetExpressionsFrom (excludePatternList);

				Predicate<string> result = null;
				if (includes.Length > 0 && !includePatternList.Equals ("*", StringComparison.OrdinalIgnoreCase))
				{
					result = excludes.Length == 0 || excludePatternList.Equals("*", StringComparison.OrdinalIgnoreCase)
						? new Predicate<string> (fullPath => includes.Any (p => p.IsMatch (fullPath)))
						: fullPath => includes.Any (p => p.IsMatch (fullPath)) && excludes.All (p => !p.IsMatch (fullPath));
				}
				else if (excludes.Length > 0 && !excludePatternList.Equals ("*", StringComparison.OrdinalIgnoreCase))
				{
					result = fullPath => excludes.All (p => !p.IsMatch (fullPath));
				}

				return result;
			}

			private static Regex [] GetExpressionsFrom (string patternsList)
			{
				// Masks are separated by ';', trimmed and de-duplicated, and then looked up in or
				// added to the shared cache.
				return patternsList
					.Split (new [] { ";" }, StringSplitOptions.RemoveEmptyEntries)
					.Select (mask => mask.Trim ())
					.Distinct ()
					.Select (mask =>
					{
						Regex expression;
						if (!RegexCache.TryGetValue (mask, out expression))
						{
							expression = new Regex (ConvertFileMaskToRegEx (mask), RegexOptions.IgnoreCase | RegexOptions.Compiled);
							RegexCache.Add (mask, expression);
						}
						return expression;
					}).ToArray ();
			}

			/// <summary>
			/// Turns a wildcard mask into a regex anchored at the end of the path that starts at a
			/// segment boundary. For example, "*.txt" becomes (^|\\)[^\\]*[.]txt$. "**" becomes
			/// ".*", which can cross separators, while "*" and "?" stay inside one segment.
			/// </summary>
			private static string ConvertFileMaskToRegEx (string mask)
			{
				// Нужно сделать защиту всех спец. символов, иначе некоторые *.* будут распознаны не верно
				var dotEscape = "__DOT__";
				var doubleStarEscape = "__DSTAR__";
				var starEscape = "__STAR__";
				var questionMarkEscape = "__QM__";
				// "**" has to be replaced before "*", or it would become two single-star
				// placeholders. The placeholders use only letters and underscores, which
				// Regex.Escape leaves unchanged.
				var escapedMask = mask
					.Replace(".", dotEscape)
					.Replace("**", doubleStarEscape)
					.Replace("*", starEscape)
					.Replace("?", questionMarkEscape);

				escapedMask = Regex.Escape(escapedMask);

				escapedMask = escapedMask
					.Replace(dotEscape, "[.]")
					.Replace(doubleStarEscape, ".*")
					.Replace(starEscape, @"[^\\]*")
					.Replace(questionMarkEscape, @"[^\\]");

				string regex = @"(^|\\)" + escapedMask + @"$";
				return regex;
			}
		}

		internal record MigrateProfileDataInfo
		{
			public string Component { get; private set; }
			public string SourceDirPattern { get; private set;}
			public string MarkerFilePattern { get; private set; }
			public string TargetSubDir { get; private set; }
			public string FileName { get; private set; }
			public string Exclude { get; private set; }
			public MoveFileModes Mode { get; private set; }
			public string Condition { get; private set; }

			/// <summary>
			/// Missing text columns stay null, except MarkerFilePattern, which defaults to "*".
			/// </summary>
			public static MigrateProfileDataInfo CreateFromRecord(Record record)
			{
				return new MigrateProfileDataInfo
				{
					Component      = record.GetString("Component"),
					SourceDirPattern  = record.GetString("SourceDirPattern"),
					MarkerFilePattern = record.GetString("MarkerFilePattern")?.Trim() ?? "*",
					FileName       = record.GetString("FileName")?.Trim(),
					Exclude        = record.GetString("Exclude")?.Trim(),
					TargetSubDir        = record.GetString("TargetSubDir")?.Trim(),
					Mode           = (MoveFileModes)record.GetInteger("Mode"),
					Condition = record.GetString("Condition")
				};
			}
		}
		public static class UserProfilesHelper
		{
			private const string ALL_PROFILES_PATH = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";

			private const string PROFILE_IMAGE_KEY = "ProfileImagePath";

			/// <summary>
			/// Maps each SID subkey name to its ProfileImagePath, keeping only folders that exist.
			/// By default, GetValue expands environment variables in expandable string values.
			/// </summary>
			public static Dictionary<string, string> GetAllSidsWithLocalProfile()
			{
				WriteLine("Start getting all sids with local profiles..");
				var result = new Dictionary<string, string>();
				using (var key = Registry.LocalMachine.OpenSubKey(ALL_PROFILES_PATH, false))
				{
					// Without the ProfileList key, the dictionary is empty and the migration
					// schedules nothing.
					if (key == null)
						return result;

					foreach (var sidStr in key.GetSubKeyNames())
					{
						using (var subKey = key.OpenSubKey(sidStr, false))
						{
							if (subKey == null)
								continue;
							var profilePath = (string)subKey.GetValue(PROFILE_IMAGE_KEY, string.Empty);
							if (!string.IsNullOrEmpty(profilePath) && Directory.Exists(profilePath))
							{
								WriteLine("Adding " + sidStr + " : " + profilePath);
								result.Add(sidStr, profilePath);
							}
						}
					}
					return result;
				}
			}
		}
	}
}
