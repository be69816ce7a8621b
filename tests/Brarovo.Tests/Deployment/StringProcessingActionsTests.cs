/*
 * Tests the string custom actions and the internal merge helpers they use. These are a plain text
 * replace in a formatted property, a regex replace that fills several properties from one source,
 * and a three-way list merge.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Brarovo.Deployment.CustomActions.Common;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace Brarovo.Tests.Deployment
{
    public class StringProcessingActionsTests
    {
        [Fact]
        public void StringReplaceAction_ReplacesInTheFormattedProperty()
        {
            // TARGET is formatted first, so [DIR] becomes "/opt/app/" before the replace. Only the
            // first "|" in the parameters separates the search text from the replacement, so
            // "/opt/app/" becomes "/srv/app/|x", while the "|" in "Mode=a|b" stays.
            var session = InstallerPackage.Open("", new Dictionary<string, string>
            {
                ["DIR"] = "/opt/app/",
                ["TARGET"] = "Data=[DIR]data;Mode=a|b",
                ["StringReplaceParams"] = "TARGET=/opt/app/|/srv/app/|x"
            });

            Assert.Equal(ActionResult.Success, StringProcessingActions.StringReplaceAction(session));
            Assert.Equal("Data=/srv/app/|xdata;Mode=a|b", session["TARGET"]);
        }

        [Fact]
        public void StringReplaceAction_WithoutReplacementRemovesTheText()
        {
            // With no "|", the parameters give only search text, so every "-" is removed and
            // "a-b-c" becomes "abc".
            var session = InstallerPackage.Open("", new Dictionary<string, string>
            {
                ["TARGET"] = "a-b-c",
                ["StringReplaceParams"] = "TARGET=-"
            });

            StringProcessingActions.StringReplaceAction(session);

            Assert.Equal("abc", session["TARGET"]);
        }

        [Fact]
        public void RegExReplaceAction_FillsEachPropertyFromItsTemplate()
        {
            // Each Result's Regex is applied to URL, and each property gets its template as the
            // replacement. The first regex matches the whole string, so HOST and PORT get just the
            // groups. REST has an empty template, and the second regex removes only scheme and
            // host, leaving "/api". Named groups use &lt; and &gt; because the config is XML.
            var session = InstallerPackage.Open("", new Dictionary<string, string>
            {
                ["URL"] = "https://host.example:8443/api",
                ["RegExReplaceParams"] = "<ReplaceConfig><Replace><Source>URL</Source><Result>" +
                    "<Regex>^\\w+://(?&lt;host&gt;[^:/]+):(?&lt;port&gt;\\d+).*$</Regex>" +
                    "<Property name=\"HOST\">${host}</Property><Property name=\"PORT\">${port}</Property></Result>" +
                    "<Result><Regex>^\\w+://[^/]+</Regex><Property name=\"REST\" /></Result></Replace></ReplaceConfig>"
            });

            StringProcessingActions.RegExReplaceAction(session);

            Assert.Equal("host.example", session["HOST"]);
            Assert.Equal("8443", session["PORT"]);
            Assert.Equal("/api", session["REST"]);
        }

        [Fact]
        public void MergeListsAction_KeepsUserEditsAndTakesDesiredChanges()
        {
            var session = InstallerPackage.Open("", new Dictionary<string, string>
            {
                ["MergeListsActionParams"] = "<MergeConfig><Merge><Source>" +
                    "<Base>a=1,b=2,c=3</Base><User>a=1,b=20,d=4</User><Desired>a=10,b=2,c=3,e=5</Desired></Source>" +
                    "<Result property=\"MERGED\" template=\"${id}=${value}\" delimiter=\";\" regex=\"(?&lt;id&gt;\\w+)=(?&lt;value&gt;\\w+)\" item-id=\"id\" />" +
                    "</Merge></MergeConfig>"
            });

            StringProcessingActions.MergeListsAction(session);

            // a: desired change; b: user edit kept; c: deleted by the user; d: user's own; e: new
            Assert.Equal("a=10;b=20;d=4;e=5", session["MERGED"]);
        }

        [Fact]
        public void InternalMergeOptions_ComparesIdsAndValuesWithoutCase()
        {
            var regex = new Regex(@"(?<id>\w+)=(?<value>\w+)", RegexOptions.Multiline);

            // "A=x" and "a=X" differ only in case, so the user made no edit and the desired "a=y"
            // wins.
            var merged = StringProcessingActions.InternalMergeOptions(regex, "id", "A=x", "a=X", "a=y");

            Assert.Equal("a=y", StringProcessingActions.InternalParsedOptionListToString(merged, ",", "${id}=${value}"));
            // "A=2" has no base entry, so it counts as the user's own item and is kept over the
            // desired "a=3".
            var userEdit = StringProcessingActions.InternalMergeOptions(regex, "id", "b=1", "A=2", "a=3");
            Assert.Equal("A=2", StringProcessingActions.InternalParsedOptionListToString(userEdit, ",", "${id}=${value}"));
        }
    }
}
