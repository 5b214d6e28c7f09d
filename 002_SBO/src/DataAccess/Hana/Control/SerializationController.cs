/*
 * Keeps the query cache as one static list shared by the whole process, loaded lazily from
 * QueryCache.xml in the application's startup folder. Every addition or purge rewrites the whole
 * file from the list. A file that fails to deserialize is deleted and replaced by an empty list,
 * and failed writes are ignored, so the list in memory can hold entries that the file lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using SBO.DataAccess.Hana.Model;

namespace SBO.DataAccess.Hana.Control
{
	internal static class SerializationController
	{
		/// <summary>
		/// The leading backslash is there because this is appended directly to
		/// Application.StartupPath.
		/// </summary>
		private const string QueryCacheXml = @"\QueryCache.xml";

		private static List<QueryCache> _caches;

		private static readonly Object LockObject = new Object();

		internal static List<QueryCache> GetQueryCache()
		{
			if (_caches == null)
			{
				var path = GetXmlPath();
				if (System.IO.File.Exists(path))
				{
					try
					{
						var serializer = new XmlSerializer(typeof(List<QueryCache>));
						// ReSharper disable once AssignNullToNotNullAttribute
						using (TextReader reader = new StreamReader(path))
						{
							lock (LockObject)
							{
                                _caches = ((List<QueryCache>)(serializer.Deserialize(reader)));
							}
						}
					}
					catch
					{
						System.IO.File.Delete(path); //Delete corupt file
                        lock (LockObject)
                        { 
                            _caches = new List<QueryCache>();
                        }
					}
				}
				else
				{
                    lock (LockObject)
                    {
                        _caches = new List<QueryCache>();
                    }
				}
			}

            lock (LockObject)
            { 
                // Returns the shared list itself rather than a copy, so a caller that changes it
                // changes the cache.
                return _caches;
            }
		}

		private static string GetXmlPath()
		{
			return Application.StartupPath + QueryCacheXml;
		}

		/// <summary>
		/// Uses the field directly, so GetQueryCache must have loaded the list first. The whole
		/// list is written to disk on every call.
		/// </summary>
		internal static void AddToQueryCache(QueryCache query)
		{
		    lock (LockObject)
		    {
                _caches.Add(query);
                SaveCaches();
		    }
		}

		private static void SaveCaches()
		{
			try
			{
				var serializer = new XmlSerializer(typeof(List<QueryCache>));
				// ReSharper disable once AssignNullToNotNullAttribute
				using (TextWriter writer = new StreamWriter(GetXmlPath()))
				{
					serializer.Serialize(writer, _caches);
					writer.Close();
				}
			}
			// ReSharper disable once EmptyGeneralCatchClause
			catch
			{
				//We could have 2 clients trying to save...
			}
		}

		/// <summary>
		/// Removes entries whose Version is below currentVersion; entries at or above it stay.
		/// </summary>
		internal static void ClearAllQueryCache(int currentVersion)
		{
		    lock (LockObject)
		    {
                GetQueryCache().RemoveAll(x => x.Version < currentVersion);
                SaveCaches();
		    }
		}
	}
}
