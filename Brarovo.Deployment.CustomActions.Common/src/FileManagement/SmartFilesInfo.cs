/*
 * Turns rows of the SmartRemoveFiles and SmartMoveFiles tables into read-only objects. Each
 * CreateFromRecord reads the record's columns by name, trims FileName and Exclude, and casts the
 * integer InstallMode to the matching mode enum.
 */
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions.Common.FileManagement
{
	/// <summary>
	/// Строка таблицы SmartRemoveFiles.
	/// </summary>
	internal sealed class SmartRemoveFilesInfo
	{
		public string Component { get; private set; }
		public string DirProperty { get; private set; }
		public string FileName { get; private set; }
		public string Exclude { get; private set; }
		/// <summary>
		/// RemoveFileModes is a flag set: 1 removes on install, 2 removes on removal, and 3 does
		/// both.
		/// </summary>
		public RemoveFileModes InstallMode { get; private set; }

		public static SmartRemoveFilesInfo CreateFromRecord(Record record)
		{
			// The setters are private, so this initializer is the only place the values are
			// filled; after it the object is read-only.
			return new SmartRemoveFilesInfo
			{
				Component   = record.GetString("Component"),
				DirProperty = record.GetString("DirProperty"),
				FileName    = record.GetString("FileName").Trim(),
				Exclude     = record.GetString("Exclude").Trim(),
				InstallMode = (RemoveFileModes)record.GetInteger("InstallMode")
			};
		}
	}

	/// <summary>
	/// Строка таблицы SmartMoveFiles; столбцы идут в порядке Component, SourceDirProperty, FileName,
	/// Exclude, DestDirProperty, InstallMode, Condition.
	/// </summary>
	internal sealed class SmartMoveFilesInfo
	{
		public string Component { get; private set; }
		public string SourceDirProperty { get; private set; }
		public string FileName { get; private set; }
		public string Exclude { get; private set; }
		public string DestDirProperty { get; private set; }
		/// <summary>
		/// MoveFileModes: 0 copies the file and 1 moves it.
		/// </summary>
		public MoveFileModes InstallMode { get; private set; }
		public string Condition { get; private set; }

		/// <summary>
		/// The integer InstallMode is cast without a range check, so a value outside the enum is
		/// kept as a plain number. Condition, unlike FileName and Exclude, is taken untrimmed.
		/// </summary>
		public static SmartMoveFilesInfo CreateFromRecord(Record record)
		{
			return new SmartMoveFilesInfo
			{
				Component         = record.GetString("Component"),
				SourceDirProperty = record.GetString("SourceDirProperty"),
				FileName          = record.GetString("FileName").Trim(),
				Exclude           = record.GetString("Exclude").Trim(),
				DestDirProperty   = record.GetString("DestDirProperty"),
				InstallMode       = (MoveFileModes)record.GetInteger("InstallMode"),
				Condition         = record.GetString("Condition")
			};
		}
	}
}
