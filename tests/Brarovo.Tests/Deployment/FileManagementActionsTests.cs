/*
 * Exercises the installer file actions SmartRemoveFiles, SmartMoveFiles and
 * SmartMigrateProfileData, and the include/exclude mask filter, against a package built from SQL
 * text. Each test seeds source tables and property values, runs one action on the session and
 * checks the rows it added to RemoveFile, MoveFile, Directory or SmartMoveFiles. Rows come back
 * from session.Rows as text with fields joined by " | " and a null shown as NULL. Folder columns
 * hold property or directory names, which the tests turn into paths through the session indexer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Deployment.CustomActions.Common.FileManagement;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Brarovo.Tests.Deployment
{
    public class FileManagementActionsTests
    {
        /// <summary>
        /// Shared by the move and migrate tests: SmartMoveFiles is the move action's input and the
        /// migrate action's output, while MoveFile and Directory take the moves it schedules.
        /// </summary>
        private const string MoveTables =
            "CREATE TABLE `Directory` (`Directory` TEXT, `Directory_Parent` TEXT, `DefaultDir` TEXT);\n" +
            "CREATE TABLE `SmartMoveFiles` (`Component` TEXT, `SourceDirProperty` TEXT, `FileName` TEXT, `Exclude` TEXT, `DestDirProperty` TEXT, `InstallMode` INTEGER, `Condition` TEXT);\n" +
            "CREATE TABLE `MoveFile` (`FileKey` TEXT, `Component_` TEXT, `SourceName` TEXT, `DestName` TEXT, `SourceFolder` TEXT, `DestFolder` TEXT, `Options` INTEGER);\n";

        [Fact]
        public void SmartRemoveFiles_SchedulesMatchingFilesAndEveryFolder()
        {
            var folder = InstallerPackage.NewFolder("a.log", "keep.log", "b.txt", "sub/c.log");
            // UNSET has no property value and GONE names a folder that does not exist, so only the
            // DATADIR row yields rows: a.log and sub/c.log match *.log, keep.log is excluded by
            // *keep.log, b.txt matches nothing, and each folder, the root and sub, gets a row with
            // a null name.
            var session = InstallerPackage.Open(
                "CREATE TABLE `SmartRemoveFiles` (`Component` TEXT, `DirProperty` TEXT, `FileName` TEXT, `Exclude` TEXT, `InstallMode` INTEGER);\n" +
                "CREATE TABLE `RemoveFile` (`FileKey` TEXT, `Component_` TEXT, `FileName` TEXT, `DirProperty` TEXT, `InstallMode` INTEGER);\n" +
                "INSERT INTO `SmartRemoveFiles` VALUES ('C', 'UNSET', '*', '', 2);\n" +
                "INSERT INTO `SmartRemoveFiles` VALUES ('C', 'GONE', '*', '', 2);\n" +
                "INSERT INTO `SmartRemoveFiles` VALUES ('C', 'DATADIR', '*.log', '*keep.log', 2);\n",
                new Dictionary<string, string> { ["DATADIR"] = folder, ["GONE"] = Path.Combine(folder, "gone") });

            Assert.Equal(ActionResult.Success, FileManagementActions.SmartRemoveFiles(session));

            // Columns 2 and 3 of RemoveFile are FileName and DirProperty. The expected order is
            // ordinal: '/' sorts before '|', so the sub folder's entries come first, and a
            // folder's own row, with its empty name, comes before its files.
            var rows = Scheduled(session, "RemoveFile", 2, 3);
            Assert.Equal(new[] { $"{folder}/sub|", $"{folder}/sub|c.log", $"{folder}|", $"{folder}|a.log" }, rows);
        }

        [Fact]
        public void SmartMoveFiles_MapsRootedAndRelativeDestinations()
        {
            var source = InstallerPackage.NewFolder("x.xml", "y.bak.xml", "t.txt", "nested/z.xml");
            var target = Path.Combine(source, "..", "target");
            // The '*' row is off because SKIP is unset, while NOT SKIP and COPY_TEXT = "1" both
            // hold; y.bak.xml is excluded by *.bak.xml, so t.txt, x.xml and nested/z.xml are the
            // files expected to move.
            var session = InstallerPackage.Open(MoveTables +
                "INSERT INTO `Directory` VALUES ('INSTALLDIR', NULL, 'App');\n" +
                "INSERT INTO `SmartMoveFiles` VALUES ('C', 'OLD', '*.xml', '*.bak.xml', 'INSTALLDIR/data', 1, 'NOT SKIP');\n" +
                "INSERT INTO `SmartMoveFiles` VALUES ('C', 'OLD', '*.txt', '', 'NEW', 0, 'COPY_TEXT = \"1\"');\n" +
                "INSERT INTO `SmartMoveFiles` VALUES ('C', 'OLD', '*', '', 'NEW', 0, 'SKIP');\n",
                new Dictionary<string, string> { ["OLD"] = source, ["NEW"] = target, ["COPY_TEXT"] = "1" });

            Assert.Equal(ActionResult.Success, FileManagementActions.SmartMoveFiles(session));

            // Fields 2, 4, 5 and 6 of MoveFile are SourceName, SourceFolder, DestFolder and
            // Options; keying on SourceName makes a file scheduled twice fail the test, since
            // ToDictionary throws on a repeated key.
            var moves = session.Rows("MoveFile").Select(r => r.Split(new[] { " | " }, System.StringSplitOptions.None))
                .ToDictionary(f => f[2], f => new { Source = session[f[4]], Dest = f[5], Mode = f[6] });
            Assert.Equal(new[] { "t.txt", "x.xml", "z.xml" }, moves.Keys.OrderBy(k => k));
            // t.txt's destination resolves to the NEW value exactly as written, its ".." segment
            // kept, and its Options carry the InstallMode 0 of its row.
            Assert.Equal(target, session[moves["t.txt"].Dest]);
            Assert.Equal("0", moves["t.txt"].Mode);
            // z.xml lies in nested, so its source folder resolves to the OLD folder plus
            // "/nested", joined with a forward slash.
            Assert.Equal(source + "/nested", moves["z.xml"].Source);
            var directories = session.Rows("Directory").Select(r => r.Split(new[] { " | " }, System.StringSplitOptions.None)).ToDictionary(f => f[0]);
            // INSTALLDIR/data starts with a Directory key, so x.xml's destination is a Directory
            // row under INSTALLDIR named data, and z.xml's is a further row under that one named
            // nested, mirroring the source layout; fields 1 and 2 are Directory_Parent and
            // DefaultDir.
            Assert.Equal(new[] { "INSTALLDIR", "data" }, new[] { directories[moves["x.xml"].Dest][1], directories[moves["x.xml"].Dest][2] });
            Assert.Equal(new[] { moves["x.xml"].Dest, "nested" }, new[] { directories[moves["z.xml"].Dest][1], directories[moves["z.xml"].Dest][2] });
        }

        [Fact]
        public void SmartMigrateProfileData_AddsTheFirstMatchingProfileFolder()
        {
            var profile = InstallerPackage.NewFolder("AppData/Roaming/OldApp/settings.xml", "AppData/Roaming/OldBackup/data.bin",
                "AppData/Roaming/Done/settings.xml", "AppData/Roaming/Brarovo2/settings.xml");
            // The action is expected to find the test folder as a user profile through this
            // ProfileList key's ProfileImagePath.
            var profileKey = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-21-" + Path.GetFileName(profile);
            using (var key = Registry.LocalMachine.CreateSubKey(profileKey))
                key.SetValue("ProfileImagePath", profile);
            // P: of OldApp and OldBackup only OldApp holds settings.xml, so it alone gives a row.
            // Q: Done holds the marker too, yet no row is expected; its target Brarovo2 already
            // holds settings.xml. R: NEVER is unset, so its condition fails.
            var session = InstallerPackage.Open(MoveTables +
                "CREATE TABLE `SmartMigrateProfileData` (`Component` TEXT, `SourceDirPattern` TEXT, `MarkerFilePattern` TEXT, `TargetSubDir` TEXT, `FileName` TEXT, `Exclude` TEXT, `Mode` INTEGER, `Condition` TEXT);\n" +
                "INSERT INTO `SmartMigrateProfileData` VALUES ('P', 'Roaming/Old*', 'settings.xml', 'Roaming/Brarovo', '*', '*.lock', 1, '');\n" +
                "INSERT INTO `SmartMigrateProfileData` VALUES ('Q', 'Roaming/Done', 'settings.xml', 'Roaming/Brarovo2', '*', '', 1, '');\n" +
                "INSERT INTO `SmartMigrateProfileData` VALUES ('R', 'Roaming/*', '*', 'Roaming/Other', '*', '', 1, 'NEVER');\n");

            Assert.Equal(ActionResult.Success, FileManagementActions.SmartMigrateProfileData(session));
            // Deleted before the assertions, so a failing assertion below does not leave the key
            // in the registry.
            Registry.LocalMachine.DeleteSubKeyTree(profileKey);

            var roaming = Path.Combine(profile, "AppData", "Roaming");
            // Only rows holding the profile path are compared. The new row keeps P's component,
            // masks and mode, takes full paths joined with '/' for source and target, and has an
            // empty condition.
            Assert.Equal(new[] { $"P | {roaming}/OldApp | * | *.lock | {roaming}/Brarovo | 1 | " }, session.Rows("SmartMoveFiles").Where(r => r.Contains(profile)));
        }

        /// <summary>
        /// The cases show ';' separating masks, '?' standing for exactly one character, and a mask
        /// with no separator matching the whole file name, b.txt but not ab.txt. An exclude of "*"
        /// alone leaves b.txt included, while "*;*.tmp" excludes it.
        /// </summary>
        [Theory]
        [InlineData("*", "", "/a/b.txt", true)]
        [InlineData("*.log;*.txt", "", "/a/b.txt", true)]
        [InlineData("*.log", "", "/a/b.txt", false)]
        [InlineData("*.t?t", "", "/a/b.txt", true)]
        [InlineData("*.t?t", "", "/a/b.tt", false)]
        [InlineData("**.txt", "", @"C:\a\deep\b.txt", true)]
        [InlineData(@"*a\*.txt", "", @"C:\a\deep\b.txt", false)]
        [InlineData("*", "*.txt", "/a/b.txt", false)]
        [InlineData("*.txt", "*", "/a/b.txt", true)]
        [InlineData("*.txt", "*;*.tmp", "/a/b.txt", false)]
        [InlineData("b.txt", "", @"C:\a\b.txt", true)]
        [InlineData("b.txt", "", @"C:\a\ab.txt", false)]
        public void FileMatcher_AppliesIncludeAndExcludeMasks(string include, string exclude, string path, bool expected)
        {
            var filter = FileManagementActions.FileMatcher.GetFileFilter(include, exclude);

            // GetFileFilter may return null, which the test reads as matching every file.
            Assert.Equal(expected, filter == null || filter(path));
        }

        /// <summary>
        /// Turns each row into the resolved folder path, '|' and the file name, with a NULL name
        /// (the folder's own row) left empty, sorted ordinally so the order in which the action
        /// added rows does not matter.
        /// </summary>
        private static List<string> Scheduled(Session session, string table, int nameColumn, int dirColumn)
        {
            return session.Rows(table).Select(r => r.Split(new[] { " | " }, System.StringSplitOptions.None))
                .Select(f => session[f[dirColumn]] + "|" + (f[nameColumn] == "NULL" ? "" : f[nameColumn]))
                .OrderBy(s => s, System.StringComparer.Ordinal).ToList();
        }
    }
}
