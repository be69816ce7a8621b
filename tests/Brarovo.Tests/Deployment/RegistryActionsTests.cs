/*
 * Tests two registry custom actions against in-memory packages. One rewrites multi-value entries
 * in the Registry table. The other reads the registry values named by ExRegLocator rows into
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brarovo.Deployment.CustomActions.Common;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Brarovo.Tests.Deployment
{
    public class RegistryActionsTests
    {
        /// <summary>
        /// Ends with ";\n" so that the inserts appended to it split into separate statements in
        /// InstallerPackage.Open.
        /// </summary>
        private const string RegistryTable = "CREATE TABLE `Registry` (`Registry` TEXT, `Root` INTEGER, `Key` TEXT, `Name` TEXT, `Value` TEXT, `Component_` TEXT);\n";

        [Fact]
        public void RegExpandMiltiValueEntries_ExpandsPlaceholdersAndCleansSeparators()
        {
            // A fills {~A} and C fills {~C}, but B has no value. Once the empty and blank entries
            // are dropped, '{~A}[~]{~B}[~][~]{~C}[~]  [~]' is expected to become 'alpha[~]gamma'.
            // The Plain row has no placeholder, and the test expects it unchanged, trailing
            // separators included.
            var session = InstallerPackage.Open(RegistryTable +
                "INSERT INTO `Registry` VALUES ('Multi', 2, 'Software', 'Servers', '{~A}[~]{~B}[~][~]{~C}[~]  [~]', 'C');\n" +
                "INSERT INTO `Registry` VALUES ('Plain', 2, 'Software', 'Plain', 'as is [~][~]', 'C');\n",
                new Dictionary<string, string> { ["A"] = "alpha", ["C"] = "gamma" });

            Assert.Equal(ActionResult.Success, RegistryActions.RegExpandMiltiValueEntries(session));

            Assert.Equal(new[] { "Multi | 2 | Software | Servers | alpha[~]gamma | C", "Plain | 2 | Software | Plain | as is [~][~] | C" },
                session.Rows("Registry"));
        }

        [Fact]
        public void ExRegLocator_WithoutTheTableIsNotExecuted()
        {
            // An empty script leaves the package without an ExRegLocator table.
            Assert.Equal(ActionResult.NotExecuted, RegistryActions.ExRegLocator(InstallerPackage.Open("")));
        }

        /// <summary>
        /// Type 0 rows are expected to yield the directory with a trailing "/", and type 1 rows the
        /// file path. Type 2 rows yield the raw value: "#%" goes before expandable strings, "#"
        /// before numbers, and "[~]" joins multi-string parts.
        /// </summary>
        [Theory]
        [InlineData("String", 2, "text")]
        [InlineData("Expand", 2, "#%x/y")]
        [InlineData("DWord", 2, "#5")]
        [InlineData("QWord", 2, "#6000000000")]
        [InlineData("Multi", 2, "a[~]b")]
        [InlineData("Dir", 0, "{dir}/")]
        [InlineData("File", 1, "{dir}/file.txt")]
        [InlineData("ExpandDir", 0, "{dir}/")]
        [InlineData("Missing", 2, "kept")]
        [InlineData("MissingDir", 0, "kept")]
        [InlineData("MissingFile", 1, "kept")]
        public void ExRegLocator_ReadsEachValueKindAndLocatorType(string name, int type, string expected)
        {
            // The folder holds file.txt, so File resolves, while MissingDir and MissingFile name
            // paths that are never created.
            var folder = InstallerPackage.NewFolder("file.txt");
            // A fresh GUID subkey for each case keeps cases from seeing each other's values.
            var keyName = @"Software\BrarovoTests\" + Guid.NewGuid().ToString("N");
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("String", "text");
                key.SetValue("Expand", "x/y", RegistryValueKind.ExpandString);
                key.SetValue("DWord", 5, RegistryValueKind.DWord);
                key.SetValue("QWord", 6000000000L, RegistryValueKind.QWord);
                key.SetValue("Multi", new[] { "a", "b" }, RegistryValueKind.MultiString);
                key.SetValue("Dir", folder);
                key.SetValue("ExpandDir", folder, RegistryValueKind.ExpandString);
                key.SetValue("File", Path.Combine(folder, "file.txt"));
                key.SetValue("MissingDir", Path.Combine(folder, "nothing"));
                key.SetValue("MissingFile", Path.Combine(folder, "nothing.txt"));
            }
            // RESULT starts as "kept", so a case where nothing is found leaves that value in
            // place, as the three Missing rows expect.
            var session = InstallerPackage.Open(
                "CREATE TABLE `ExRegLocator` (`Property` TEXT, `Root` INTEGER, `Key` TEXT, `Name` TEXT, `Type` INTEGER);\n" +
                $"INSERT INTO `ExRegLocator` VALUES ('RESULT', -1, '{keyName}', '{name}', {type});\n",
                new Dictionary<string, string> { ["RESULT"] = "kept" });

            Assert.Equal(ActionResult.Success, RegistryActions.ExRegLocator(session));

            Assert.Equal(expected.Replace("{dir}", folder), session["RESULT"]);
        }
    }
}
