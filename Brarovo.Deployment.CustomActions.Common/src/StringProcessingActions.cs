/*
 * Three custom actions that rewrite session properties as text. StringReplaceAction reads
 * key/value pairs from StringReplaceParams and replaces substrings in the named properties.
 * RegExReplaceAction and MergeListsAction read their settings from a property into the
 * XmlSerializer-attributed config classes at the bottom. MergeListsAction parses three lists with
 * a regex, merges them through InternalMergeOptions and writes the result back via
 * InternalParsedOptionListToString, with FunctionalEqualityComparer letting that merge compare
 * regex matches by value or by an id group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions.Common
{
    public class StringProcessingActions
    {
        [CustomAction]
        public static ActionResult StringReplaceAction(Session session)
        {
            using (session.AttachCustomActionTracing(nameof(StringReplaceAction)))
            {
                // Each pair's key names the property to change, and its value holds the search
                // text and the replacement, split at the first '|'.
                foreach (var pair in new CustomActionData(session["StringReplaceParams"]))
                {
                    var propertyName = pair.Key;
                    var replaceParams = pair.Value.Split(new[] { '|' }, 2, StringSplitOptions.RemoveEmptyEntries); // значение от данного CA может содержать спецсимвол '|'
                    // The search text goes through session.Format, so property references resolve
                    // first; if it formats to an empty string, String.Replace throws.
                    var from = session.Format(replaceParams[0]);
                    // Если нет второго параметра, вместо него используется пустая строка.
                    var to = replaceParams.Length > 1 ? session.Format(replaceParams[1]) : string.Empty;

                    // The target's own value is also formatted before replacing. For example, with
                    // A = "ab" and a pair value "[A]|x", a property holding "cabd" becomes "cxd".
                    session[propertyName] = session.Format(session[propertyName]).Replace(from, to);
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RegExReplaceAction(Session session)
        {
            using (session.AttachCustomActionTracing(nameof(RegExReplaceAction)))
            {
                var actionConfig = session.GetObjectFromProperty<RegexReplaceConfig>("RegExReplaceParams");

                foreach (RegexReplaceConfig.ReplaceParameters item in actionConfig.Replace)
                {
                    // Items without a Source property name are skipped.
                    if (string.IsNullOrEmpty(item.Source))
                        continue;
                    
                    item.Results.ForEach(result =>
                    {
                        result.Properties.ForEach(property =>
                        {
                            Trace.TraceInformation("Processing: PropertyName = {0}, Source= {1}, Regex = {2}, Template = {3}", 
                                property.Name, session[item.Source].EscapeBrackets(),
                                result.Regex.EscapeBrackets(), property.Template.EscapeBrackets());
                            // The source is read anew for every target, so a target that is also
                            // the source changes what later targets see. A null template counts as
                            // empty, which deletes the matched text.
                            session[property.Name] = Regex.Replace(session[item.Source], result.Regex, property.Template ?? string.Empty);
                            Trace.TraceInformation("Result is: {0}", session[property.Name].EscapeBrackets());
                        });
                    });
                }
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult MergeListsAction(Session session)
        {
            using (session.AttachCustomActionTracing(nameof(MergeListsAction)))
            {
                var actionConfig = session.GetObjectFromProperty<MergeActionConfig>("MergeListsActionParams");

                foreach (var mergeParams in actionConfig.MergeItems)
                {
                    foreach (var result in mergeParams.Results)
                    {
                        // Multiline lets ^ and $ match at every line of a list, not just at the
                        // ends of the whole text.
                        var parsingRegex = new Regex(result.ParsingExpression, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Multiline);
                        var itemTemplate = result.ListItemTemplate;

                        var mergedItems = InternalMergeOptions(parsingRegex, result.ItemMatchIdName,
                            mergeParams.Source.BaseList, mergeParams.Source.UserList, mergeParams.Source.DesiredList);

                        // The merged, rendered list overwrites the result property, one property
                        // per Result element.
                        session[result.Property] = InternalParsedOptionListToString(mergedItems, result.ListItemDelimiter, itemTemplate);
                    }
                }
            }
            return ActionResult.Success;
        }

        #region Helpers

        /// <summary>
        /// Performs a three-way merge of option lists. Example, with groups id and val and an
        /// item-id of "id": base "a=1 b=2", user "a=1 b=3" and desired "a=5 b=2 c=9" give
        /// user-edited {b=3} and user-deleted {b=2}. Desired minus the deleted ids leaves a=5 and
        /// c=9, so the union by id yields a=5, b=3 and c=9. An item the user removed from base
        /// stays out even if desired still lists it.
        /// </summary>
        internal static IEnumerable<Match> InternalMergeOptions(Regex parsingExpr, string parsingOptionId, string baseOptions, string userOptions, string newOptions)
        {
            if (parsingExpr == null)
                throw new ArgumentNullException(nameof(parsingExpr));

            if (parsingOptionId == null)
                throw new ArgumentNullException(nameof(parsingOptionId));

            // Null lists count as empty, and parsing happens eagerly here, while the set
            // operations below are deferred.
            var userOptionsParsed = parsingExpr.Matches(userOptions ?? "").Cast<Match>().ToList();
            var newOptionsParsed = parsingExpr.Matches(newOptions ?? "").Cast<Match>().ToList();
            var baseOptionsParsed = parsingExpr.Matches(baseOptions ?? "").Cast<Match>().ToList();


            // Two matches are equal as values when all their capture groups, not counting the
            // whole match, agree without regard to case; the hash ignores case too.
            var valueComparer = new FunctionalEqualityComparer<Match>(
                (arg1, arg2) => arg1.Groups.Cast<Group>().Skip(1).Select(g => g.Value).SequenceEqual(arg2.Groups.Cast<Group>().Skip(1).Select(g => g.Value), StringComparer.InvariantCultureIgnoreCase),
                match => StringComparer.InvariantCultureIgnoreCase.GetHashCode(string.Join("|", match.Groups.Cast<Group>().Skip(1).Select(g => g.Value))));

            // The id comparer looks only at the named id group, ignoring case.
            var idComparer = new FunctionalEqualityComparer<Match>(
                (arg1, arg2) => string.Equals(arg1.Groups[parsingOptionId].Value, arg2.Groups[parsingOptionId].Value, StringComparison.InvariantCultureIgnoreCase),
                match => StringComparer.InvariantCultureIgnoreCase.GetHashCode(match.Groups[parsingOptionId].Value));

            // These are items the user added or changed relative to the base list.
            var userEditedOptions = userOptionsParsed.Except(baseOptionsParsed, valueComparer);
            // These are base items the user removed or changed.
            var userDeletedOptions = baseOptionsParsed.Except(userOptionsParsed, valueComparer);

            // Desired items whose id the user removed or changed are dropped. Union yields the
            // user's items first, so a user edit wins over a desired item with the same id, and
            // duplicate ids collapse. The result is a deferred query sorted by the id text.
            var mergedItems = userEditedOptions.Union(newOptionsParsed.Except(userDeletedOptions, idComparer), idComparer)
                .OrderBy(match => match.Groups[parsingOptionId].Value);
            return mergedItems;
        }

        internal static string InternalParsedOptionListToString(IEnumerable<Match> optionList, string optionsDelimiter, string optionTemplate)
        {
            // Each match is rendered through Match.Result, so the template may use $1 or ${name}.
            // For example, the template "${id}=${val}" with delimiter ";" gives "a=5;b=3;c=9".
            return string.Join(optionsDelimiter, optionList.Select(match => match.Result(optionTemplate)));
        }

        /// <summary>
        /// This adapts two delegates to EqualityComparer so LINQ set operations can use them; both
        /// delegates must be non-null, and they must agree so that equal items hash alike.
        /// </summary>
        private sealed class FunctionalEqualityComparer<T> : EqualityComparer<T>
        {
            private readonly Func<T, T, bool> equalsCalback;
            private readonly Func<T, int> getHashcodeCallback;

            public FunctionalEqualityComparer(Func<T, T, bool> equalsCalback, Func<T, int> getHashcodeCallback)
            {
                this.equalsCalback = equalsCalback ?? throw new ArgumentNullException(nameof(equalsCalback));
                this.getHashcodeCallback = getHashcodeCallback ?? throw new ArgumentNullException(nameof(getHashcodeCallback));
            }

            public override bool Equals(T x, T y) => equalsCalback.Invoke(x, y);

            public override int GetHashCode(T obj) => getHashcodeCallback.Invoke(obj);
        }

        /// <summary>
        /// The root element ReplaceConfig holds repeated Replace elements directly. Each one has a
        /// Source element naming a property, plus Result elements that contain a Regex and Property
        /// elements, where the name attribute is the target property and the element's text is the
        /// replacement template.
        /// </summary>
        [XmlRoot("ReplaceConfig")]
        public sealed class RegexReplaceConfig
        {
            // Внезапно. "Обратите внимание: в свойстве атрибута XmlElement параметр IsNullable по умолчанию имеет значение false.
            // Это значит, что для изображения пустой ссылки элемент не создается и атрибут xsi:nil не включается."
            [XmlElement(IsNullable = false)]
            public List<ReplaceParameters> Replace { get; set; }

            public sealed class ReplaceParameters
            {
                [XmlElement(IsNullable = false)]
                [DefaultValue("")]
                public string Source { get; set; }

                [XmlElement("Result", IsNullable = false)]
                public List<ReplaceResult> Results { get; set; }
            }

            public sealed class ReplaceResult
            {
                [XmlElement("Regex", IsNullable = false)]
                [DefaultValue("")]
                public string Regex { get; set; }

                [XmlElement("Property", IsNullable = false)]
                public List<PropertyResult> Properties { get; set; }
            }

            public sealed class PropertyResult
            {
                [XmlAttribute("name")]
                public string Name { get; set; }

                [XmlText]
                [DefaultValue("")]
                public string Template { get; set; }
            }
        }

        /// <summary>
        /// The root element MergeConfig holds repeated Merge elements. Each one has a Source
        /// element with Base, User and Desired lists, plus Result elements whose attributes give
        /// the target property, item template, delimiter, parsing regex and id group name.
        /// </summary>
        [XmlRoot("MergeConfig")]
        public sealed class MergeActionConfig
        {
            [XmlElement("Merge", IsNullable = false)]
            public List<MergeParameters> MergeItems { get; set; }

            public sealed class MergeParameters
            {
                [XmlElement]
                public MergeSource Source { get; set; }

                [XmlElement("Result", IsNullable = false)]
                public List<MergeResult> Results { get; set; }
            }

            public sealed class MergeSource
            {
                [XmlElement("Base")]
                public string BaseList { get; set; }

                [XmlElement("User")]
                public string UserList { get; set; }

                [XmlElement("Desired")]
                public string DesiredList { get; set; }
            }

            public sealed class MergeResult
            {
                [XmlAttribute("property")]
                public string Property { get; set; }

                [XmlAttribute("template")]
                public string ListItemTemplate { get; set; }

                [XmlAttribute("delimiter")]
                public string ListItemDelimiter { get; set; }

                [XmlAttribute("regex")]
                public string ParsingExpression { get; set; }

                [XmlAttribute("item-id")]
                public string ItemMatchIdName { get; set; }
            }
        }

        #endregion
    }
}
