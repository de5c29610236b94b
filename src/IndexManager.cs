/*
 * Searches a Lucene.Net index kept in an Index folder under the settings path and returns the
 * GUIDs stored in each hit's ID field. Search cleans the user text, builds a query on the Name
 * field, the Contents field or both, and runs it for at most 1000 hits. It returns the IDs from
 * best score down. The directory and analyzer getters make a new instance on each read, so each
 * caller disposes what it gets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Util;
using Lucene.Net.Search;

namespace EvvoMex.Shared
{
    public class IndexManager
    {
        private static LuceneVersion AppLuceneVersion = LuceneVersion.LUCENE_48;
        public static string IndexPath {
            get
            {
                // Relies on LocalStorage.SetDocumentFolderPath having set the settings path first.
                return Path.Combine(LocalStorage.SettingsPath, "Index");
            }
        }

        public enum SearchOptions
        {
            BY_NAME = 1,
            BY_CONTENT = 2,
            /// <summary>
            /// Equals 3, and Search compares options by equality, so only these three values select
            /// fields.
            /// </summary>
            BY_BOTH = BY_NAME | BY_CONTENT,
        };

        static FSDirectory GetDirectory
        {
            get
            {
                return FSDirectory.Open(IndexPath);
            }
        }

        static StandardAnalyzer GetAnalyzer
        {
            get
            {
                return new StandardAnalyzer(AppLuceneVersion);
            }
        }

        public static List<Guid> Search(string text, SearchOptions options)
        {
            List<Guid> retDocs = new List<Guid>();

            if (!System.IO.Directory.Exists(IndexPath))
                return null;

            try
            {
                using (FSDirectory directory = GetDirectory)
                using (IndexReader reader = DirectoryReader.Open(directory))
                {
                    IndexSearcher searcher = new IndexSearcher(reader);
                    using (StandardAnalyzer analyzer = GetAnalyzer)
                    {
                        List<string> queries = new List<string>();

                        // Typographic quotes become plain ones so phrase syntax works, and
                        // backslashes are removed so the text carries no escape sequences.
                        text = text.Replace("“", "\"");
                        text = text.Replace("”", "\"");
                        text = text.Replace("\\", "");

                        // An odd quote count leaves an unclosed phrase, which the parser rejects,
                        // so the last quote is dropped before the text goes into each field's
                        // part of the query.
                        if (text.Where(o => o == '"').Count() % 2 != 0)
                        {
                            // For example, say "hello becomes say hello.
                            int lastIndexOf = text.LastIndexOf('"');

                            text = text.Remove(lastIndexOf, 1);
                        }

                        QueryParser parser = new QueryParser(AppLuceneVersion, "Name", analyzer);
                        if (options == SearchOptions.BY_NAME || options == SearchOptions.BY_BOTH)
                        {
                            queries.Add("Name:" + text);
                        }

                        if (options == SearchOptions.BY_CONTENT || options == SearchOptions.BY_BOTH)
                        {
                            queries.Add("Contents:" + text);
                        }

                        // With both options the query reads Name:text OR Contents:text.
                        string luceneQuery = string.Join(" OR ", queries);

                        Query query = parser.Parse(luceneQuery);

                        var docs = searcher.Search(query, 1000);
                        foreach (ScoreDoc doc in docs.ScoreDocs.OrderByDescending(h => h.Score))
                        {
                            string guidStr = searcher.Doc(doc.Doc).GetField("ID").GetStringValue();
                            retDocs.Add(new Guid(guidStr));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, from parsing to a stored ID that is not a GUID, reaches the caller
                // only as this message.
                throw new Exception("Invalid search terms.");
            }

            return retDocs;
        }
    }
}
