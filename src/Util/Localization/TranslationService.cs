/*
 * Loads gettext .mo catalogs, one per locale named in each catalog's Language header, and writes
 * translated strings into node properties of instanced scenes. Only the default locale's keys,
 * shaped scene::node:property, decide which properties get written; the other catalogs are checked
 * against it and only supply strings. Translate fills each property from the first catalog in the
 * active locale's parent chain that holds the key, then tracks the node by weak reference. Setting
 * Locale updates the thread cultures and Godot's TranslationServer, re-translates tracked nodes
 * that are still alive and drops freed ones. LoadAllCatalogs must find the default catalog before
 * any of this works.
 */
using EnsureThat;
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ColorMatch.Util.IO;
using ColorMatch.Util.Localization.Util;
using Thread = System.Threading.Thread;

namespace ColorMatch.Util.Localization
{
    public class TranslationService : IPackedSceneInitService
    {
        // A collection of node paths -> KeyCollections
        private class SceneNodeKeyCollection : Dictionary<string, NodeCatalogKeyCollection> { }
        /// <summary>
        /// Entry of trackedNodes: RefreshTrackedNodes reads NodeRef to tell whether the node still
        /// exists and KeyCollection to re-translate it.
        /// </summary>
        private class NodeWeakReference
        {
            public WeakReference NodeRef { get; }
            public NodeCatalogKeyCollection KeyCollection { get; }
            public NodeWeakReference(Node node, NodeCatalogKeyCollection keys)
            {
                NodeRef = new WeakReference(node);
                this.KeyCollection = keys;
            }
        }

        /// <summary>
        /// The static initializer runs before any instance can call SwitchLocale, so this keeps the
        /// UI culture the process started with even after switches replace CurrentUICulture.
        /// GetSpecificCultureForLocale and SuggestLoadedLocale compare against it.
        /// </summary>
        private static readonly CultureInfo StartupUICulture = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Case-insensitive, so a CultureInfo.Name lookup such as 'en-GB' finds a catalog whose
        /// header said 'en-gb', and two files differing only in case count as duplicates.
        /// </summary>
        private Dictionary<string, GetText.Catalog> catalogLanguageMap;
        /// <summary>
        /// Maps scene resource path to node path to property keys. ProcessTranslationKeys fills it
        /// once from the default catalog, and nothing adds to it afterwards.
        /// </summary>
        private Dictionary<string, SceneNodeKeyCollection> nodesScenePathMap;
        /// <summary>
        /// A linked list lets RefreshTrackedNodes unlink freed nodes in place while walking it.
        /// </summary>
        private LinkedList<NodeWeakReference> trackedNodes;
        /// <summary>
        /// Stays null when no catalog matches the default locale. In that case nodesScenePathMap
        /// stays empty and Translate finds nothing to do.
        /// </summary>
        private string defaultLocale;

        /// <summary>
        /// Null until Locale is first set; TranslateNode reads it on every call.
        /// </summary>
        private string activeLocale;
        /// <summary>
        /// Guards catalog loading. LoadCatalog takes this lock again while LoadAllCatalogs already
        /// holds it, which works because C# locks are re-entrant on the same thread.
        /// </summary>
        private object loadingLock = new object();


        public TranslationService()
        {
            catalogLanguageMap = new Dictionary<string, GetText.Catalog>(StringComparer.InvariantCultureIgnoreCase);
            nodesScenePathMap = new Dictionary<string, SceneNodeKeyCollection>();
            trackedNodes = new LinkedList<NodeWeakReference>();
        }

        /// <summary>
        /// A second call throws once any catalog is loaded. Parse failures are logged and skipped
        /// unless throwOnParseError is set. In that case the first failure propagates, and catalogs
        /// loaded before it stay in the map.
        /// </summary>
        public void LoadAllCatalogs(string folder, string defaultLocale, bool throwOnParseError = false)
        {
            lock (loadingLock)
            {
                if (catalogLanguageMap.Count > 0)
                {
                    throw new InvalidOperationException("Catalogs have already been loaded");
                }

                var dir = new Directory();
                dir.Open(folder)
                    .ThrowOnError($"Unable to open language folder at '{folder}'");

                // Look for mo files in this folder
                var moFiles = dir
                    .ListDir(false, false, true)
                    .Where(p => p.EndsWith(".mo", StringComparison.InvariantCultureIgnoreCase));
                foreach (string mo in moFiles)
                {
                    try
                    {
                        LoadCatalog(mo);
                    }
                    catch (Exception e)
                    {
                        GD.PushError(e.Message);
                        if (throwOnParseError)
                        {
                            throw;
                        }
                    }
                }

                // Use the default locale's catalog as the reference for translation keys
                if (catalogLanguageMap.TryGetValue(defaultLocale, out GetText.Catalog defaultCatalog))
                {
                    // Assigned before the next three calls, because ValidateCatalogsAgainstDefault
                    // indexes the map with it and SuggestLoadedLocale falls back to it.
                    this.defaultLocale = defaultLocale;
                    ProcessTranslationKeys(defaultCatalog);
                    ValidateCatalogsAgainstDefault();

                    // Setting Locale here picks a starting language from the OS and startup
                    // culture, limited to the catalogs that loaded.
                    Locale = SuggestLoadedLocale();
                }
                else
                {
                    // Without the default catalog no keys are mapped and Locale stays unset, so
                    // Translate leaves scenes untouched.
                    GD.PushError($"Found no translations for default locale '{defaultLocale}'. Translations disabled.");
                }
            }
        }

        /// <summary>
        /// Parses one .mo file and registers it under the locale from its header. Throws when the
        /// header yields no usable locale or when that locale is already registered.
        /// </summary>
        private void LoadCatalog(string path)
        {
            EnsureArg.IsNotNullOrEmpty(path);

            var file = new Godot.File();

            file.Open(path, Godot.File.ModeFlags.Read)
                .ThrowOnError($"Unable to open language file at '{path}'");
            GetText.Catalog catalog;
            try
            {
                catalog = new GetText.Catalog(new ColorMatch.Util.IO.FileStream(file));
            }
            finally
            {
                // Closes the Godot file whether or not the catalog constructor throws.
                file.Close();
            }

            string locale = GetLocaleForCatalog(catalog);
            if (locale == null)
            {
                throw new Exception($"Unable to determine locale for catalog at '{path}' (Was the Language header set?)");
            }

            lock (loadingLock)
            {
                if (!catalogLanguageMap.ContainsKey(locale))
                {
                    catalogLanguageMap.Add(locale, catalog);
                }
                else
                {
                    throw new Exception($"Duplicate localisations for '{locale}' found at '{path}' " +
                        $"(Translations have already been loaded for this locale).");
                }
            }
        }

        /// <summary>
        /// Reads the Language line from the catalog header, which gettext stores as the translation
        /// of the empty message id. Returns that locale only if .NET knows it, otherwise null.
        /// </summary>
        private string GetLocaleForCatalog(GetText.Catalog catalog)
        {
            string result = null;

            var headers = catalog.Translations[string.Empty];
            if (headers != null && headers.Any())
            {
                foreach (string headerLine in headers[0].Split("\n"))
                {
                    if (headerLine.StartsWith("Language:"))
                    {
                        // Accepts 2 or 3 lowercase letters with an optional hyphenated subtag,
                        // allowing trailing literal backslash-n text. 'Language: pt-BR' yields
                        // 'pt-BR', while 'Language: pt_BR' fails and only warns, so LoadCatalog
                        // then throws.
                        var languageHeader = new System.Text.RegularExpressions.Regex("^Language:\\s*([a-z]{2,3}(-[A-Za-z]+)?)(\\\\n)*$");
                        Match match = languageHeader.Match(headerLine);
                        if (match.Success)
                        {
                            string potentialLocale = match.Groups[1].Value;
                            if (LocaleString.IsDotNetCulture(potentialLocale))
                            {
                                result = potentialLocale;
                            }
                            else
                            {
                                GD.PushWarning($"Language header had unrecognised locale '{potentialLocale}'. Is this a valid .Net culture?");
                            }
                        }
                        else
                        {
                            GD.PushWarning($"Unrecognised language header '{headerLine}'");
                        }

                        // Only the first Language line is examined, whether or not it was usable.
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds nodesScenePathMap from the default catalog's keys. Keys for scenes that
        /// ResourceLoader cannot find, and keys not in scene::node:property form, are logged and
        /// left out.
        /// </summary>
        private void ProcessTranslationKeys(GetText.Catalog defaultCatalog)
        {
            var idEntry = new Regex("^(.+)::(.+):(.+)$");

            // The empty key holds the catalog header, so it is skipped.
            foreach (string key in defaultCatalog.Translations.Keys.Where(k => !string.IsNullOrEmpty(k)))
            {
                Match match = idEntry.Match(key);
                if (match.Success)
                {
                    string scenePath = match.Groups[1].Value;
                    string nodePath = match.Groups[2].Value;
                    string property = match.Groups[3].Value;
                    // Get or create the key collection for this scene
                    if (!nodesScenePathMap.TryGetValue(scenePath, out var keyCollection))
                    {
                        // Nothing is added for a missing scene, so it is re-checked and warned
                        // about again for every key that names it.
                        if (!ResourceLoader.Exists(scenePath))
                        {
                            GD.PushWarning($"Got translation for non-existent scene path '{scenePath}'. Ignoring.");
                            continue;
                        }

                        keyCollection = new SceneNodeKeyCollection();
                        nodesScenePathMap.Add(scenePath, keyCollection);
                    }

                    // Get or create the key collection for this node
                    if (!keyCollection.TryGetValue(nodePath, out var propertyCollection))
                    {
                        propertyCollection = new NodeCatalogKeyCollection(scenePath, nodePath);
                        keyCollection.Add(nodePath, propertyCollection);
                    }

                    // Add the key to the node key collection
                    if (!propertyCollection.Contains(property))
                    {
                        propertyCollection.Add(property);
                    }
                    else
                    {
                        GD.PushWarning($"Found duplicate '{defaultCatalog.CultureInfo.Name}' translations " +
                            $"with key '{key}'. Ignoring.");
                    }
                }
                else
                {
                    GD.PushError($"Invalid translation key '{key}'. Ignoring.");
                }
            }
        }

        /// <summary>
        /// Only reports differences and removes nothing. Extra keys are never used, because lookups
        /// follow only the keys mapped from the default catalog.
        /// </summary>
        private void ValidateCatalogsAgainstDefault()
        {
            var defaultCatalog = catalogLanguageMap[defaultLocale];

            // Compare the actual catalogs because ProcessTranslationkeys might have thrown some keys away
            // because of something like a missing scene path.
            foreach (string locale in catalogLanguageMap.Keys.Where(k => k != defaultLocale))
            {
                var catalog = catalogLanguageMap[locale];

                foreach (string missingKey in defaultCatalog.Translations.Keys.Except(catalog.Translations.Keys))
                {
                    GD.PushWarning($"Locale '{locale}' is missing translation for key '{missingKey}'.");
                }

                foreach (string extraKey in catalog.Translations.Keys.Except(defaultCatalog.Translations.Keys))
                {
                    GD.PushWarning($"Locale '{locale}' has extra key '{extraKey}'. Ignoring.");
                }
            }
        }

        /// <summary>
        /// Always tracks the translated nodes, so later locale switches update them.
        /// </summary>
        public void InitializeScene(Node sceneRoot, string scenePath)
        {
            Translate(sceneRoot, scenePath);
        }

        /// <summary>
        /// When the scene has mapped keys, Locale must already be set, since TranslateNode resolves
        /// catalogs from activeLocale. Scenes with no mapped keys are skipped without a message.
        /// </summary>
        public void Translate(Node sceneRoot, string scenePath, bool manageLanguageChanges = true)
        {
            const string resScheme = "res://";
            if (!scenePath.StartsWith(resScheme, StringComparison.OrdinalIgnoreCase))
            {
                GD.PushError($"{nameof(TranslationService)} was given a scene with a non {resScheme} path. Path = '{scenePath}'");
                return;
            }

            // Lookup the key collection for this scene
            if (nodesScenePathMap.TryGetValue(scenePath, out var keyCollection))
            {
                // Iterate all of the node paths known to be translated in this scene
                foreach (var nodePath in keyCollection.Keys)
                {
                    // Mapped node paths are prefixed with '.', so '/Panel/Title' is looked up as
                    // './Panel/Title' under the scene root. A missing node returns null and only
                    // warns.
                    var displayNode = sceneRoot.GetNodeOrNull(new NodePath($".{nodePath}"));

                    if (displayNode != null)
                    {
                        var nodeKeyCollection = keyCollection[nodePath];
                        // Writes values in the current locale right away; tracking only matters
                        // for later switches.
                        TranslateNode(displayNode, nodeKeyCollection);

                        // For dynamically loaded scenes we need to keep track of nodes to do subsequent localisation
                        // behaviour such as updating strings upon locale change. We also don't want to keep any
                        // references to these nodes that would prevent a scene being removed. So we are using
                        // weak references to the node, and any time we got to translate a node we will ensure that
                        // we still have a valid weak reference to the node, otherwise we will remove it from our list
                        // of tracked nodes.
                        if (manageLanguageChanges)
                        {
                            var dynamicNode = new NodeWeakReference(displayNode, nodeKeyCollection);
                            trackedNodes.AddLast(dynamicNode);
                        }
                    }
                    else
                    {
                        GD.PushWarning($"Unable to find translated node '{scenePath}::{nodePath}'");
                    }
                }
            }
        }

        /// <summary>
        /// Writes each mapped property of node from the active locale's catalog chain. A key found
        /// in no catalog sets its property to an empty string.
        /// </summary>
        private void TranslateNode(Node node, NodeCatalogKeyCollection keyCollection)
        {
            var localeCatalogs = GetCatalogsForLanguage(activeLocale);
            foreach ((string property, string key) in keyCollection.Attributes)
            {
                // For a DataLabel, text keys are handed over together with the whole catalog chain
                // instead of being resolved here.
                if (node is DataLabel label && key.EndsWith(":text"))
                {
                    // Special handling of a DataLabel being the object we're translating.
                    label.Catalog(localeCatalogs, key);
                }
                else
                {
                    // Iterate potentially multiple matching catalogs to cascade in the event of missing
                    // translations from more specific locales
                    var value = string.Empty;
                    foreach (var cat in localeCatalogs)
                    {
                        // A null result means this catalog lacks the key, so the next, more
                        // general catalog is tried.
                        if (cat.GetStringDefault(key, null) is string translation)
                        {
                            value = translation;
                            break;
                        }
                    }

                    // Godot's Object.Set assigns the property by name.
                    node.Set(property, value);
                }
            }
        }

        /// <summary>
        /// Example with catalogs 'en-GB', 'en' and default 'fr': 'en-GB' gives [en-GB, en, fr]. A
        /// neutral locale first becomes its specific culture, so 'en' walks 'en-US' (not loaded)
        /// and then 'en', giving [en, fr].
        /// </summary>
        private IList<GetText.Catalog> GetCatalogsForLanguage(string locale)
        {
            // For languages lacking a translation match we'll fall back to parent cultures, e.g. 'en-GB'
            // will fall back to 'en', until we reach the invariant culture.
            var results = new List<GetText.Catalog>();

            // Build list of cascading matches
            CultureInfo testCulture = CultureInfo.CreateSpecificCulture(locale);
            while (testCulture != CultureInfo.InvariantCulture)
            {
                if (catalogLanguageMap.TryGetValue(testCulture.Name, out var match))
                {
                    results.Add(match);
                }

                testCulture = testCulture.Parent;
            }

            // Last resort is the default locale
            var defaultCatalog = catalogLanguageMap[defaultLocale];
            // Appending the default only when it is not already last keeps it from being tried
            // twice when the chain ends on it.
            if (results.Last() != defaultCatalog)
            {
                results.Add(defaultCatalog);
            }

            return results;
        }

        /// <summary>
        /// Re-translates every tracked node in the active locale and unlinks entries whose node was
        /// collected or freed by Godot.
        /// </summary>
        private void RefreshTrackedNodes()
        {
            var nextNode = trackedNodes.First;
            while (nextNode != null)
            {
                var dynamicNode = nextNode.Value;
                var node = (Node)dynamicNode.NodeRef.Target;
                // Target is null once the wrapper is collected. IsInstanceValid is false once
                // Godot has freed the object, even if the wrapper still lives.
                if (node != null && Godot.Object.IsInstanceValid(node))
                {
                    TranslateNode(node, dynamicNode.KeyCollection);
                    // Keeps the strong reference alive until translation has finished.
                    GC.KeepAlive(node);

                    nextNode = nextNode.Next;
                }
                else
                {
                    // Remove out-of-scope reference
                    var removeNode = nextNode;
                    // Next is read before Remove because a removed LinkedListNode no longer links
                    // to the rest of the list.
                    nextNode = nextNode.Next;
                    trackedNodes.Remove(removeNode);
                }
            }
        }

        /// <summary>
        /// Throws for locales without a loaded catalog. Switching to the active locale does
        /// nothing, not even a refresh.
        /// </summary>
        private void SwitchLocale(string locale)
        {
            EnsureArg.IsTrue(catalogLanguageMap.ContainsKey(locale), nameof(locale),
                opts => opts.WithMessage($"Attempted to swap to locale '{locale}' which has not been loaded."));

            if (activeLocale != locale)
            {
                CultureInfo cultureInfo = CultureInfo.GetCultureInfo(locale);

                CultureInfo specificCulture = GetSpecificCultureForLocale(cultureInfo);

                // The formatting culture gets a specific culture. The Default setters cover
                // threads created later, and the Thread setters cover the current one.
                CultureInfo.DefaultThreadCurrentCulture = specificCulture;
                Thread.CurrentThread.CurrentCulture = specificCulture;

                // The UI culture gets the exact loaded culture, which may be neutral.
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;

                // Keeps Godot's own translation locale in step, in underscore form such as
                // 'en_GB'.
                TranslationServer.SetLocale(LocaleString.FromCultureInfo(cultureInfo));

                // Set before refreshing, because TranslateNode builds its catalog chain from
                // activeLocale.
                activeLocale = locale;

                RefreshTrackedNodes();
            }
        }

        /// <summary>
        /// Returns specific cultures unchanged. For a neutral one it prefers a specific OS locale
        /// under it, then a specific startup UI culture under it, then .NET's default specific
        /// culture. Switching to 'en' with OS 'en_NZ' gives en-NZ; with OS 'fr_FR' and startup
        /// 'en-AU' it gives en-AU; otherwise en-US.
        /// </summary>
        private CultureInfo GetSpecificCultureForLocale(CultureInfo switchCulture)
        {
            CultureInfo result = null;

            if (switchCulture.IsNeutralCulture)
            {
                // Look to see if OS locale matches - We're interested in a neutral culture so even if
                // going to en_NZ is what the OS wants we only want the parent 'en' anyway.
                var osCulture = LocaleString.ToCultureInfo(OS.GetLocale());
                if (osCulture != null && !osCulture.IsNeutralCulture && switchCulture.IsParentOf(osCulture))
                {
                    result = osCulture;
                }

                if (result == null)
                {
                    // Look to see if startup (Environment) locale matches, and is a SpecificCulture
                    // If so, prefer this over creating our own SpecificCulture
                    if (switchCulture.IsParentOf(StartupUICulture) && !StartupUICulture.IsNeutralCulture)
                    {
                        result = StartupUICulture;
                    }
                    else
                    {
                        // Last-resort fallback to the neutral language's specific culture e.g:
                        // en => en-US
                        result = CultureInfo.CreateSpecificCulture(switchCulture.Name);
                    }
                }
            }
            else
            {
                result = switchCulture;
            }

            return result;
        }

        public string Locale
        {
            // Null until first set. Setting goes through SwitchLocale's checks and node refresh.
            get => activeLocale;
            set => SwitchLocale(value);
        }

        /// <summary>
        /// Names are kept as written in each catalog's Language header.
        /// </summary>
        public IEnumerable<string> LoadedLocales => catalogLanguageMap.Keys;

        /// <summary>
        /// Maps the OS locale to a loaded locale through BestLoadedMatchForLocale.
        /// </summary>
        public string SuggestLoadedLocale()
        {
            // Check whether there is a loaded locale that matches the OS' locale.
            string osLocaleName = LocaleString.ToCultureName(OS.GetLocale());

            // If the OS asks for plain English but the startup culture is a non-English one, prefer
            // the startup culture.
            if (osLocaleName == "en" && !CultureInfo.GetCultureInfo("en").IsParentOf(StartupUICulture) &&
                StartupUICulture != CultureInfo.InvariantCulture)
            {
                osLocaleName = StartupUICulture.Name;
            }

            return BestLoadedMatchForLocale(osLocaleName);
        }

        /// <summary>
        /// Walks the culture's parent chain without expanding neutral names. 'fr-CA' returns 'fr'
        /// when only 'fr' is loaded, and 'ja-JP' with neither 'ja-JP' nor 'ja' loaded returns
        /// defaultLocale. Throws ArgumentException for names .NET does not know.
        /// </summary>
        public string BestLoadedMatchForLocale(string locale)
        {
            EnsureArg.IsTrue(LocaleString.IsDotNetCulture(locale), nameof(locale),
                opts => opts.WithMessage($"Given locale {locale} was not a known .Net locale (Culture)"));

            if (catalogLanguageMap.Count == 0)
            {
                throw new InvalidOperationException($"No catalogs have been loaded.");
            }

            // Look through cascading matches for a loaded locale
            CultureInfo cultureMatch = CultureInfo.GetCultureInfo(locale);
            while (cultureMatch != CultureInfo.InvariantCulture)
            {
                if (catalogLanguageMap.ContainsKey(cultureMatch.Name))
                {
                    // Returns the culture's own name, which matches a map key ignoring case.
                    return cultureMatch.Name;
                }

                cultureMatch = cultureMatch.Parent;
            }

            return defaultLocale;
        }
    }
}
