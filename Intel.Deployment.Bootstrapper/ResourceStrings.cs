/*
 * Resolves localized strings by id for the bootstrapper UI, trying sources in turn. First come the
 * registered resource managers and the assembly's own Resource manager, then text files beside the
 * executing assembly (culture subfolders first), then a bundle variable that may redirect to
 * another id. Strings from resource managers may embed {#id} references, which are expanded
 * recursively, with a stack to detect cycles. The same static manager list also feeds
 * GetAllStrings and the FindStrings search helpers. The manager list and the assembly folder are
 * created lazily on first use and then kept.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

namespace Intel.Deployment.Bootstrapper {
    public static class ResourceStrings
    {
        /// <summary>
        /// Read from BA.Current on every access, so the redirect step in GetString depends on
        /// BA.Current being set.
        /// </summary>
        private static BundleInfo Bundle
        {
            get { return BA.Current.Bundle; }
        }

        private static List<ResourceManager> _ResourceManagers;
        /// <summary>
        /// List order is lookup order: index 0 is searched first, and the built-in Resource manager
        /// is consulted only after all of these.
        /// </summary>
        private static List<ResourceManager> ResourceManagers
        {
            get { return _ResourceManagers ?? (_ResourceManagers = new List<ResourceManager>()); }
        }

        private static string _ManifestFolder;
        /// <summary>
        /// Folder of the executing assembly, computed once; if it has no parent, the empty string
        /// makes later paths relative to the current directory.
        /// </summary>
        private static string ManifestFolder
        {
            get
            {
                if (_ManifestFolder == null)
                {
                    _ManifestFolder = Directory.GetParent(Assembly.GetExecutingAssembly().Location)?.FullName ?? string.Empty;
                }
                return _ManifestFolder;
            }
        }

        #region Adding resources

        /// <summary>
        /// With givePriority the manager goes to the front, so later priority adds outrank earlier
        /// ones: adding A then B gives [B, A]. Without it, the manager goes to the end and is
        /// searched after all present ones.
        /// </summary>
        public static void AddResourceManager(ResourceManager resourceManager, bool givePriority = true)
        {
            if (givePriority)
            {
                ResourceManagers.Insert(0, resourceManager);
            }
            else
            {
                ResourceManagers.Add(resourceManager);
            }
        }

        #endregion

        #region Getting resources

        /// <summary>
        /// Searches, in order:
        ///     1: Resource managers
        ///     2: Potential file on disk
        ///     3: Redirect specified in the bundle variables
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public static string GetString(string identifier)
        {
            // A null identifier returns null at once; any exception from the lookups is logged and
            // also yields null.
            if (identifier != null)
            {
                try
                {
                    string retVal;

                    if ((retVal = GetStringFromResourceManagers(identifier)) != null) { return retVal; }
                    // The identifier is tried as a relative file name only after no resource
                    // manager knows it, e.g. "License.txt" under the assembly folder.
                    if ((retVal = GetStringFromPayloadFile(identifier)) != null) { return retVal; }

                    // The bundle variable is the id with the "ResourceString_" prefix, added when
                    // missing. For example, "Title" is looked up as "ResourceString_Title".
                    if (!identifier.StartsWith("ResourceString_"))
                    { identifier = "ResourceString_" + identifier; }

                    string manifestRedirect;
                    // The variable's value is first treated as another resource id; if no manager
                    // resolves it, the value itself is returned as literal text. Example:
                    // ResourceString_Title = "AppTitle" returns the resource AppTitle if defined,
                    // else "AppTitle".
                    if ((manifestRedirect = Bundle.GetStringOrNull(identifier)) != null)
                    {
                        if ((retVal = GetStringFromResourceManagers(manifestRedirect)) != null) { return retVal; }

                        return manifestRedirect;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Expands {#id} placeholders in a resolved string by resolving each id the same way:
        /// Greeting = "Welcome to {#Product}" and Product = "Tool" give "Welcome to Tool". The
        /// stack holds the ids being expanded; meeting one again, as with A = "{#B}" and B =
        /// "{#A}", throws instead of recursing forever. An id that resolves to nothing returns
        /// null, Regex.Replace inserts nothing for it, and the placeholder disappears.
        /// </summary>
        private static string GetStringFromResourceManagers(string resourceId, Stack<string> resourceIdStack = null)
        {
            string retVal = GetStringFromResourceManagers_Unformatted(resourceId);
            if (retVal != null)
            {
                if (Regex.IsMatch(retVal, "{#([0-9A-Za-z_\\-.]+)}"))
                {
                    if (resourceIdStack == null) { resourceIdStack = new Stack<string>(); }

                    if (resourceIdStack.Contains(resourceId))
                    {
                        throw new StackOverflowException($"Infinite loop encountered when retrieving resource strings. Ids: {String.Join(";", resourceIdStack.ToArray())}");
                    }
                    resourceIdStack.Push(resourceId);

                    retVal = Regex.Replace(retVal, "{#([0-9A-Za-z_\\-.]+)}", (match) =>
                    {
                        if (match.Groups.Count == 2)
                        {
                            return GetStringFromResourceManagers(match.Groups[1].Value, resourceIdStack);
                        }
                        return null;
                    });

                    // Popping after the replace keeps repeated sibling references, as in "{#X} and
                    // {#X}", from being taken for a cycle.
                    resourceIdStack.Pop();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first non-null value in list order, then falls back to the assembly's
        /// Resource manager; exceptions are logged and give null.
        /// </summary>
        private static string GetStringFromResourceManagers_Unformatted(string resourceId)
        {
            try
            {
                string retVal;
                foreach (ResourceManager resourceManager in ResourceManagers)
                {
                    if ((retVal = resourceManager.GetString(resourceId)) != null) { return retVal; }
                }
                return Resource.ResourceManager.GetString(resourceId);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
            return null;
        }

        /// <summary>
        /// Culture-specific copies win over the plain file in the assembly folder.
        /// </summary>
        private static string GetStringFromPayloadFile(string filename)
        {
            string text;

            if ((text = GetStringFromPayloadFile_Localized(filename)) != null) { return text; }

            var filePath = Path.Combine(ManifestFolder, filename);
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }

            return null;
        }

        /// <summary>
        /// Walks the UI culture's parents: for de-DE and "eula.txt" it checks
        /// &lt;folder&gt;\de-DE\eula.txt, then &lt;folder&gt;\de\eula.txt, and stops before the
        /// invariant culture. A name with subfolders, like "docs\eula.txt", puts the culture folder
        /// under docs. If the UI culture is itself invariant, the loop runs once with an empty
        /// culture name and checks the plain path.
        /// </summary>
        private static string GetStringFromPayloadFile_Localized(string filename)
        {
            var fullname = Path.Combine(ManifestFolder, filename);
            var folder = Directory.GetParent(fullname)?.FullName ?? string.Empty;
            filename = Path.GetFileName(filename);

            var cultureInfo = CultureInfo.CurrentUICulture;

            do
            {
                var filepath = Path.Combine(Path.Combine(folder, cultureInfo.Name), filename);

                if (File.Exists(filepath))
                {
                    return File.ReadAllText(filepath);
                }
                cultureInfo = cultureInfo.Parent;
            }
            while (cultureInfo != null && !CultureInfo.InvariantCulture.Equals(cultureInfo));
            return null;
        }

        /// <summary>
        /// These overloads pass null for the unused side, so only one condition applies.
        /// </summary>
        public static Dictionary<string, string> FindStringsByKey(string keyRegexPattern)
        {
            return FindStrings(keyRegexPattern, null);
        }
        public static Dictionary<string, string> FindStringsByValue(string valueRegexPattern)
        {
            return FindStrings(null, valueRegexPattern);
        }
        public static Dictionary<string, string> FindStringsByKey(Predicate<string> keyCondition)
        {
            return FindStrings(keyCondition, null);
        }

        public static Dictionary<string, string> FindStringsByValue(Predicate<string> valueCondition)
        {
            return FindStrings(null, valueCondition);
        }

        /// <summary>
        /// Patterns match anywhere in the string unless anchored; a null pattern leaves that
        /// condition out, and two nulls give an empty result.
        /// </summary>
        public static Dictionary<string, string> FindStrings(string keyRegexPattern, string valueRegexPattern)
        {
            Predicate<string> keyCondition = null;

            Predicate<string> valueCondition = null;

            if (keyRegexPattern != null)
            {
                keyCondition = delegate (String key)
                {
                    return Regex.Match(key, keyRegexPattern).Success;
                };
            }

            if (valueRegexPattern != null)
            {
                valueCondition = delegate (String value)
                {
                    return Regex.Match(value, valueRegexPattern).Success;
                };
            }

            return FindStrings(keyCondition, valueCondition);
        }

        /// <summary>
        /// Returns a dictionary of strings, where the key of the entry matches "keyCondition(key) == true",
        ///     or the value of the entry matches "valueCondition(value) == true",
        ///     or both
        /// </summary>
        /// <param name="keyCondition"></param>
        /// <param name="valueCondition"></param>
        /// <returns></returns>
        public static Dictionary<string, string> FindStrings(Predicate<string> keyCondition, Predicate<string> valueCondition)
        {
            // Key matches are added first; the value pass then adds only keys not yet present, so
            // the result is the union with no duplicate-key exception. Placeholders in returned
            // values are not expanded.
            var allStrings = GetAllStrings();
            var retVal = new Dictionary<string, string>();

            if (keyCondition != null)
            {
                foreach (var keyVal in allStrings)
                {
                    if (keyCondition(keyVal.Key))
                    {
                        retVal.Add(keyVal.Key, keyVal.Value);
                    }
                }
            }

            //Value condition is checked last, so keyCondition has preference
            if (valueCondition != null)
            {
                foreach (var keyVal in allStrings)
                {
                    if (!retVal.ContainsKey(keyVal.Key) && valueCondition(keyVal.Value))
                    {
                        retVal.Add(keyVal.Key, keyVal.Value);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// WARNING - This function isn't aware of duplicate resource string ids. Keys in the returned dictionary
        ///     are unique; for duplicate ids only the first value found is kept.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetAllStrings()
        {
            // Only registered managers are read, not the built-in Resource manager, and non-string
            // resources are skipped. Each set is loaded for CurrentUICulture, falling back to a
            // parent culture's set, and earlier managers in list order win for duplicate ids.
            var retVal = new Dictionary<string, string>();

            foreach (var resourceManager in ResourceManagers)
            {
                var enumerator = resourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    if (enumerator.Value is String)
                    {
                        if (!retVal.ContainsKey(enumerator.Key as String))
                        {
                            retVal.Add(enumerator.Key as String, enumerator.Value as String);
                        }
                    }
                }
            }

            return retVal;
        }
        #endregion

    }
}
