/*
 * Keeps the query cache as an in-memory list that is loaded lazily from an XML file in the
 * application's startup folder. If the file is absent, the list starts empty. Each addition or
 * purge takes one lock and then rewrites the whole file from the list.
 */
using System.Collections.Generic;
using SBO.DataAccess.Hana.Model;
using System.Xml.Serialization;
using System.IO;

namespace SBO.DataAccess.Hana.Control
{
    internal static class SerializationController
    {
        /// <summary>
        /// The leading backslash is the separator between the startup path and the file name in
        /// GetxmlPath.
        /// </summary>
        const string QueryCacheXml = "\\QueryCache.xml";
        static List<QueryCache> _caches;

        internal static List<QueryCache> GetQueryCache()
        {
            if (_caches == null)
            {   // only load from file if it does not exist
                var path = GetxmlPath();
                if (File.Exists(path))
                {
                    var serializer = new XmlSerializer(typeof(List<QueryCache>));

                    using (TextReader reader = new StreamReader(path))
                    {
                        _caches = (List<QueryCache>)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    _caches = new List<QueryCache>();
                }
            }
            return _caches;
        }

        static string GetxmlPath()
        {
            return System.Windows.Forms.Application.StartupPath + QueryCacheXml;
        }

        static object _lockObject = new object();

        internal static void AddToQueryCache(QueryCache query)
        {
            lock (_lockObject)
            {
                // _caches must already be loaded here; QueryCacheController ensures this because
                // it reads and purges the cache before it adds to it.
                _caches.Add(query);

                SaveCaches();
            }
        }

        static void SaveCaches()
        {
            var serializer = new XmlSerializer(typeof(List<QueryCache>));

            using (TextWriter writer = new StreamWriter(GetxmlPath()))
            {
                serializer.Serialize(writer, _caches);
                writer.Close();
            }
        }

        internal static void ClearAllQueryCache(int currentVersion)
        {
            lock (_lockObject)
            {
                // Drops entries below the current version, so an entry of version 8 goes when the
                // current version is 9. The file is saved even when nothing was removed.
                GetQueryCache().RemoveAll(x => x.Version < currentVersion);

                SaveCaches();
            }
        }

    }
}
