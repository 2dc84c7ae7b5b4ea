/*
 * Runs tag suggestion and tag search requests against the "wwhsearchindex" search index and
 * returns the hits as RepositoryResponse objects. GetSuggestDocuments formats the query, builds
 * suggest parameters through SearchHelper, and may add an "All" summary row. GetSearchDocuments
 * first normalises the key field and answers tagname and name lookups directly. Otherwise it
 * analyses the key value, reads the index schema for field weights and runs a scrolling search.
 * Before either method reaches the service it calls LimitQueriesPerSecond, whose counters and lock
 * are static, so the rate limit covers every instance in the process.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using ElleLix.Search.Client;
using ElleLix.Search.Client.Models;
using Index = ElleLix.Search.Client.Models.Index;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// SearchServiceRepository class provides functionality to
    /// search and suggest Tag, SavedContent in List page header, tags.
    /// </summary>
    public partial class SearchServiceRepository : ISearchServiceRepository, IDisposable
    {
        #region Variables

        /// <summary>
        /// The default queries per second - Used if not defined in registry.
        /// </summary>
        private const short DefaultQueriesPerSecond = 15;

        /// <summary>
        /// The previous second counter - QPS details
        /// </summary>
        private static int previousCounter = 0;

        /// <summary>
        /// QPS counter
        /// </summary>
        private static int queriesPerSecond = 0;

        /// <summary>
        /// Object lock for query access
        /// </summary>
        private static object queryLock = new object();

        /// <summary>
        /// The default scroll time out
        /// </summary>
        private static string DefaultScrollTimeOut = "1m";

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the repository factory.
        /// </summary>
        /// <value>
        /// The repository factory.
        /// </value>
        internal RepositoryFactory RepositoryFactory { get; set; }

        #endregion

        #region Get Suggest Result

        /// <summary>
        /// Gets the suggest documents query result object asynchronous.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <returns>Task status to identify result</returns>
        public async Task<RepositoryResponse<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters queryParam)
        {
            var suggestResult = new List<TagSuggest>();
            if (string.IsNullOrWhiteSpace(queryParam.Query))
            {
                queryParam.Query = "*";
            }

            var searchtexts = SearchHelper.GetSearchTexts(queryParam.Query);
            string queryString = SearchHelper.GetFormattedQuery(queryParam.Query);

            int? originalQueryTop = null;
            // When a summary row is requested, this lowers Top by one so the inserted "All" row
            // fits within the requested total.
            SetQueryTop(queryParam, ref originalQueryTop);

            var searchService = new SearchIndexClient(SearchHelper.GetSearchBaseUri(), "wwhsearchindex");
            var searchParameters = SearchHelper.BuildSuggestParameters(queryParam, queryString);

            // With no searchable fields there is nothing to query. An empty response is returned
            // without touching the rate limit or the service.
            if (searchParameters == null || searchParameters.SearchFields.Count <= 0)
            {
                return new RepositoryResponse<TagSuggest>(suggestResult, suggestResult.Count, new NameValueCollection());
            }

            LimitQueriesPerSecond();

            // EscapeSearchQuery is applied to the formatted query here. The raw text was already
            // split into searchtexts above for matching facets and records.
            var searchResults = await searchService.Documents.SearchAsync(queryString.EscapeSearchQuery(), searchParameters, queryParam.SearchCancellationToken);
            SearchHelper.ProcessFacets(searchResults, suggestResult, searchtexts, searchParameters.Facets);
            var allCount = SearchHelper.ProcessSuggestRecords(searchResults, suggestResult, searchtexts, queryParam, originalQueryTop);

            // For a wildcard query, the total hit count from the service replaces the count that
            // ProcessSuggestRecords computed.
            if (queryParam.Query == "*")
            {
                allCount = searchResults == null ? 0 : Convert.ToInt64(searchResults.Count);
            }

            // Suggestions exist but the total is zero, so the result is returned unsorted and
            // without the "All" row.
            if (suggestResult.Count != 0 && allCount == 0)
            {
                return new RepositoryResponse<TagSuggest>(suggestResult, suggestResult.Count, new NameValueCollection());
            }

            if (queryParam.IncludeSearchSummary)
                suggestResult.Insert(0, new TagSuggest { FieldName = "All", Count = allCount, Value = queryParam.Query, DisplayText = SearchHelper.GetAllText(queryParam, allCount), SearchRanking = 5000d });

            return new RepositoryResponse<TagSuggest>(suggestResult.OrderByDescending(suggestDocument => suggestDocument.SearchRanking), suggestResult.Count, new NameValueCollection());
        }

        #endregion

        #region Get Search Result

        /// <summary>
        /// Gets the search documents query result object asynchronous.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <returns>Task status to identify result</returns>
        public async Task<RepositoryResponse<TagSearch>> GetSearchDocuments(TagSearchQueryParameters queryParam)
        {
            var searchResult = new List<TagSearch>();
            // Starts as the wildcard and is replaced by the analysed query from GetQueryString
            // whenever the index is searched.
            string queryString = "*";

            if (string.IsNullOrWhiteSpace(queryParam.Query))
            {
                queryParam.Query = "*";
            }

            if (string.IsNullOrWhiteSpace(queryParam.KeyFieldName))
            {
                // With no key field, the search covers every weighted field. In
                // BuildSearchParameter, "ALL" matches "All" without regard to case.
                queryParam.KeyFieldName = "ALL";
            }
            else if (queryParam.KeyFieldName.ToLowerInvariant().Equals("fqn"))
            {
                queryParam.KeyFieldName = "tagname";
            }

            var parameters = new NameValueCollection();

            // The limiter runs before the direct-answer shortcuts below, so those lookups also
            // count toward the per-second budget.
            LimitQueriesPerSecond();

            // url2 encoding
            string keyValue = HttpUtility.UrlDecode(HttpUtility.UrlDecode(queryParam.KeyValue));

            // A tagname lookup does not query the index. It returns one synthetic result whose
            // name fields all equal the decoded key value.
            if (queryParam.KeyFieldName.ToUpperInvariant() == "tagname".ToUpperInvariant())
            {
                searchResult.Add(new TagSearch {
                    TagName = keyValue,
                    Name = keyValue,
                    FQN = keyValue,
                    Source = string.Empty,
                    DisplayText = keyValue,
                    SearchRanking = 5000d
                });

                return new RepositoryResponse<TagSearch>(searchResult, searchResult.Count, parameters);
            }

            if (queryParam.KeyFieldName.ToUpperInvariant() == "name".ToUpperInvariant())
            {
                searchResult.Add(new TagSearch {
                    TagName = keyValue,
                    Name = keyValue,
                    FQN = keyValue,
                    Source = string.Empty,
                    DisplayText = keyValue,
                    SearchRanking = 5000d
                });

                return new RepositoryResponse<TagSearch>(searchResult, searchResult.Count, parameters);
            }
         
            var searchService = new SearchIndexClient(SearchHelper.GetSearchBaseUri(), "wwhsearchindex");

            var formedQuery = await GetQueryString(queryParam, queryString, keyValue, searchService);

            queryString = formedQuery.Item1;
            
            // The schema is read with a default, non-cancellable token, so the caller's
            // cancellation token does not cover this step.
            var indexSchema = SearchHelper.ReadIndex(new TagSuggestQueryParameters
            {
                SearchCancellationToken = default(CancellationToken)
            });

            Dictionary<string, double> fieldWeights = SearchHelper.GetFieldWeights(indexSchema);

            var searchParameters = BuildSearchParameter(queryParam, indexSchema, fieldWeights, formedQuery.Item2);


            var searchResults = await searchService.Documents.SearchAsync(queryString.EscapeSearchQuery(), searchParameters, queryParam.SearchCancellationToken); // NOSONAR

            SearchHelper.ProcessSearchRecords(searchResults, searchResult, queryParam.KeyFieldName, queryParam.KeyValue);

            // A non-empty ScrollId is returned as the "SkipToken" header. BuildSearchParameter
            // sends queryParam.SkipToken as the ScrollId of the next search.
            if (!string.IsNullOrWhiteSpace(searchResults.ScrollId)) // NOSONAR
            {
                parameters.Add("SkipToken", searchResults.ScrollId); // NOSONAR
            }

            return new RepositoryResponse<TagSearch>(searchResult, searchResult.Count, parameters);
        }
        #endregion Get Search Result

        #region Private Method    


        /// <summary>
        /// Gets the filter.
        /// </summary>
        /// <returns></returns>
        private static string GetFilter()
        {
            // Limits the search to documents whose type field equals "Tag", the value of
            // nameof(Tag).
            return "type eq " + nameof(Tag);
        }


        /// <summary>
        /// Sets the maximum results to be displayed
        /// </summary>
        /// <param name="queryParam">Query parameters</param>
        /// <param name="originalQueryTop">Initial max display count</param>
        private static void SetQueryTop(TagSuggestQueryParameters queryParam, ref int? originalQueryTop)
        {
            if (queryParam.IncludeSearchSummary)
            {
                // For example, Top 10 becomes 9, and 9 is kept as originalQueryTop for
                // ProcessSuggestRecords.
                originalQueryTop = queryParam.Top - 1; // NOSONAR
                queryParam.Top -= 1;
            }
        }

        #region QPS Logic

        /// <summary>
        /// Limits the queries per second.
        /// Based on the count in registry, this method
        /// pulls the Thread sleep time using current second count.
        /// </summary>
        private static void LimitQueriesPerSecond()
        {
            lock (queryLock)
            {
                // Blocks while the budget for the current second is spent, sleeping until the next
                // second boundary. For example, with a limit of 15, the 16th call at 12:00:07.400
                // sleeps 600 ms. The lock stays held during the sleep, so other callers queue
                // behind it. The limit is read again from the registry on every check.
                while (queriesPerSecond >= GetQueriesPerSecond() && previousCounter == DateTime.Now.Second)
                {
                    Thread.Sleep(1000 - DateTime.Now.Millisecond);
                }

                // When the second has changed since the last admitted query, a new window starts
                // and the counter resets before this query is counted.
                if (previousCounter != DateTime.Now.Second)
                {
                    queriesPerSecond = 0;
                }

                previousCounter = DateTime.Now.Second;
                Interlocked.Increment(ref queriesPerSecond);
            }
        }

        #endregion QPS Logic

        #region Indexing Logic

        /// <summary>
        /// Gets the count of accepted queries
        /// per second from registry
        /// </summary>
        /// <returns>Query count</returns>
        public static int GetQueriesPerSecond()
        {
            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey("Software\\ElleLix\\Historian\\Programs\\aahOWINHOST", false))
                {
                    if (registryKey != null)
                    {
                        // A missing QueryPerSecond value falls back to the default through
                        // GetValue. Any exception, such as a non-numeric value or denied access,
                        // is swallowed and also yields the default.
                        return Convert.ToInt32(registryKey.GetValue("QueriesPerSecond", DefaultQueriesPerSecond));
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return DefaultQueriesPerSecond;
        }

        #endregion Indexing Logic

        /// <summary>
        /// Gets the query string.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <param name="queryString">The query string.</param>
        /// <param name="keyValue">The key value.</param>
        /// <param name="searchService">Search service</param>
        /// <returns>Formed query string value</returns>
        private static async Task< Tuple<string, bool>> GetQueryString(TagSearchQueryParameters queryParam, string queryString, string keyValue, SearchIndexClient searchService)
        { // NOSONAR
            var isKeyword = false;
            // The key value takes priority. Query is used only when no key value was given.
            if (!string.IsNullOrWhiteSpace(keyValue))
            {
                var searchTexts = SearchHelper.GetSearchTexts(keyValue);

                if (keyValue == "*")
                    queryString = "*";
                else
                if (keyValue.HasSpecialCharacters(SearchHelper.specialCharacters) && searchTexts.Length == 1 && keyValue.IndexOfAny(SearchHelper.specialCharactersArray) >= 0)
                {
                        var keywordAnalyzer = await searchService.Documents.AnalyzeAsync(keyValue, "keyword");
                        queryString = keywordAnalyzer.FirstOrDefault();
                        isKeyword = true;
                }
               else
                {
                    // Other key values are split into tokens by the "standard" analyzer, and
                    // FormQuery combines those tokens into the query string.
                    var analyzeResult = await searchService.Documents.AnalyzeAsync(keyValue, "standard");
                    queryString = SearchHelper.FormQuery(null, analyzeResult.ToArray(), false);
                }
            }
            else
            {
                queryString = SearchHelper.GetFormattedQuery(queryParam.Query);
            }

            return Tuple.Create(queryString, isKeyword);
        }

        /// <summary>
        /// Updates the name of the key field.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateKeyFieldName(TagSearchQueryParameters queryParam)
        {
            // Maps the generic "name" field to the field for the requested type. Any other type
            // leaves "name" as it is.
            if (queryParam.KeyFieldName.Equals("name", StringComparison.InvariantCultureIgnoreCase))
            {
                if (queryParam.Type.Equals(nameof(Tag), StringComparison.InvariantCultureIgnoreCase))
                {
                    queryParam.KeyFieldName = "tagname";
                }
                else if (queryParam.Type.Equals(nameof(SavedContent), StringComparison.InvariantCultureIgnoreCase))
                {
                    queryParam.KeyFieldName = "contentname";
                }
            }
        }

        /// <summary>
        /// Builds the search parameter.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <param name="index">The index.</param>
        /// <param name="fieldWeights">The field weights.</param>
        /// <param name="isKeyword">if set to <c>true</c> the query is a keyword query.</param>
        /// <returns>Request search parameters</returns>
        private static SearchParameters BuildSearchParameter(TagSearchQueryParameters queryParam, Index index, Dictionary<string, double> fieldWeights, bool isKeyword)
        {
            var searchParameters = new SearchParameters
            {
                Top = queryParam.Top,
                Filter = GetFilter(),
                ScrollId = queryParam.SkipToken,
                ScrollTime = DefaultScrollTimeOut
            };

            // A specific key field restricts the search to that field, weighted alone. "All" keeps
            // every field and uses the full weight map from the index.
            if (!queryParam.KeyFieldName.Equals("All", StringComparison.InvariantCultureIgnoreCase))
            {
                UpdateKeyFieldName(queryParam);
                searchParameters.SearchFields.Add(queryParam.KeyFieldName);

                if (isKeyword)
                {
                    // The ".raw" variant is added only when the schema marks the field filterable.
                    // A field missing from the schema gets no ".raw" search.
                    var field = index.Fields.Where(f => f.Name == queryParam.KeyFieldName).FirstOrDefault();
                    if (field != null && field.IsFilterable)
                    {
                    searchParameters.SearchFields.Add(queryParam.KeyFieldName + ".raw");
                }
                }

                if (searchParameters.FieldWeights == null)
                {
                    searchParameters.FieldWeights = new Dictionary<string, double>();
                }

                // The indexer throws KeyNotFoundException if the key field has no entry in the
                // weight map taken from the index schema.
                searchParameters.FieldWeights[queryParam.KeyFieldName] = fieldWeights[queryParam.KeyFieldName];
            }
            else
            {
                searchParameters.FieldWeights = fieldWeights;
            }

            return searchParameters;
        }

        #endregion Private Method
    }
}
