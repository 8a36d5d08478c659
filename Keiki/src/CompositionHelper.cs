using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UsageContract;

namespace Keiki
{
    /// <summary>
    /// Finds the usage plug-ins in the Plugins folder beside Keiki.exe with MEF and fills
    /// App.UsageRetrievers with the valid ones. No plug-in is created here: each export stays an
    /// uncreated Lazy until UsageRetriever.Retriever is read, after IsTrusted.
    /// </summary>
    public class CompositionHelper
    {
        /// <summary>
        /// The metadata every plug-in exports, each a string array in the order UsageRetriever takes.
        /// </summary>
        private static readonly string[] MetadataKeys = { "Languages", "Name", "Description", "Author", "AuthorURL" };

        private readonly List<KeyValuePair<Assembly, Lazy<IUsageRetriever, IDictionary<string, object>>>> exports =
            new List<KeyValuePair<Assembly, Lazy<IUsageRetriever, IDictionary<string, object>>>>();

        public void AssembleUsageRetrieverComponents()
        {
            var plugindirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins");

            foreach (var file in Directory.GetFiles(plugindirectory, "*.dll"))
            {
                try
                {
                    // One catalog a file, so each export is known together with its assembly.
                    var catalog = new AssemblyCatalog(file);
                    foreach (var export in new CompositionContainer(catalog).GetExports<IUsageRetriever, IDictionary<string, object>>())
                    {
                        exports.Add(new KeyValuePair<Assembly, Lazy<IUsageRetriever, IDictionary<string, object>>>(catalog.Assembly, export));
                    }
                }
                catch (Exception)
                {
                    // A file that is not a loadable plug-in assembly is skipped.
                }
            }
        }

        public void ValidatePlugins()
        {
            App.UsageRetrievers = new Dictionary<Guid, UsageRetriever>();

            foreach (var export in exports)
            {
                var metadata = export.Value.Metadata;
                var texts = new string[5][];
                var valid = export.Key.GetCustomAttributes(typeof(GuidAttribute), false).Length > 0;

                // Every text array needs an entry for each language the plug-in lists.
                for (int i = 0; i < MetadataKeys.Length && valid; i++)
                {
                    object value;
                    texts[i] = metadata.TryGetValue(MetadataKeys[i], out value) ? value as string[] : null;
                    valid = texts[i] != null && texts[i].Length >= texts[0].Length && texts[0].Length > 0 && Array.IndexOf(texts[0], null) < 0;
                }

                if (!valid) continue;

                var retriever = new UsageRetriever(texts[0], texts[1], texts[2], texts[3], texts[4], export.Value, export.Key);

                if (!App.UsageRetrievers.ContainsKey(retriever.GUID))
                {
                    App.UsageRetrievers.Add(retriever.GUID, retriever);
                }
            }
        }
    }
}
