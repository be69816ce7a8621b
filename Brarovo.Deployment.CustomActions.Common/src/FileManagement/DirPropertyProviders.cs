using System.IO;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions.Common.FileManagement
{
	/// <summary>
	/// Каждой папке сопоставляет новое свойство, значением которого является сама папка.
	/// </summary>
	internal sealed class SimpleDirPropertyProvider : DirPropertyProviderBase
	{
		public SimpleDirPropertyProvider(Session session) : base(session)
		{
		}

		protected override string GetNewDirectoryPropertyName(string directory)
		{
			var propertyName = GetNewPropertyName();
			Session[propertyName] = directory;
			return propertyName;
		}
	}

	/// <summary>
	/// Относительный путь вида "INSTALLDIR\data\sub": первый сегмент называет существующую папку
	/// таблицы Directory, каждый следующий становится временной строкой Directory под предыдущим.
	/// </summary>
	internal sealed class VirtualDirTreeProvider : DirPropertyProviderBase
	{
		public VirtualDirTreeProvider(Session session) : base(session)
		{
		}

		protected override string GetNewDirectoryPropertyName(string directory)
		{
			var lastSeparator = directory.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\' });
			if (lastSeparator < 0)
				return directory;

			var parent = DirProperty(directory.Substring(0, lastSeparator));
			var directoryId = GetNewPropertyName();
			SessionExtensions.InsertTemporary(Session, "Directory", directoryId, parent, directory.Substring(lastSeparator + 1));
			return directoryId;
		}
	}
}
