/*
 * Builds search-service parameters for tag suggestions and turns search responses into TagSuggest
 * and TagSearch lists. BuildSuggestParameters reads the index definition and picks search fields,
 * facets with per-facet counts, filters and field weights. GetFormattedQuery and FormQuery turn
 * user text into prefix-wildcard queries. After the search, ProcessFacets adds facet values to the
 * caller's suggestion list, then ProcessSuggestRecords adds per-document matches using highlights
 * computed locally by GetHitHighlights. Keyword entries and document matches go through
 * UpdateSuggestRecords, which merges repeats by raising counts. When ProcessFacets runs first,
 * ProcessSuggestRecords skips documents already shown by facet entries and continues the keyword
 * ranking below the existing ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ElleLix.Historian.Models;
using ElleLix.Search.Client;
using ElleLix.Search.Client.Models;
using Field = ElleLix.Search.Client.Models.Field;

namespace ElleLix.Historian.OData
{
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Holds no instance state; every member is static, and the only shared data are the read-only
    /// regex and special-character strings at the end.
    /// </summary>
    internal class SearchHelper
    {
        #region Internal Methods

        /// <summary>
        /// A fully quoted string stays one untrimmed term; anything else is trimmed and split on
        /// single spaces. So 'pump  01' with two spaces yields 'pump', an empty term and '01', and
        /// an empty input yields one empty term, which CanAdd treats as matching everything.
        /// </summary>
        internal static string[] GetSearchTexts(string queryValue)
        {
            if (queryValue.StartsWith("\"") && queryValue.EndsWith("\""))
            {
                return new string[] { queryValue };
            }

            return queryValue.Trim().Split(' ');
        }

        /// <summary>
        /// Gives the document type stored in a suggestion's 'Type' property: 'contentname' gives
        /// 'SavedContent', 'keywords' gives an empty type and every other key gives 'Tag',
        /// comparing without case.
        /// </summary>
        internal static string GetDocumentType(string facetKey)
        {
            var documentType = "Tag";

            if (facetKey.Equals("contentname", StringComparison.InvariantCultureIgnoreCase))
            {
                documentType = "SavedContent";
            }
            else if (facetKey.Equals("keywords", StringComparison.InvariantCultureIgnoreCase))
            {
                documentType = string.Empty;
            }

            return documentType;
        }

        /// <summary>
        /// Collapses 'tagname' and 'contentname' (any case) into the shared field name 'name', so
        /// entries from either source merge under one field in UpdateSuggestRecords; other keys are
        /// returned unchanged.
        /// </summary>
        internal static string GetFieldName(string matchingFieldOrFacetKey)
        {
            var matchingFieldName = matchingFieldOrFacetKey;

            if (matchingFieldOrFacetKey.Equals("tagname", StringComparison.InvariantCultureIgnoreCase) ||
                matchingFieldOrFacetKey.Equals("contentname", StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFieldName = "name";
            }

            return matchingFieldName;
        }

        /// <summary>
        /// Non-keyword facet values get descending rankings from 3000 (3000, 2999, ...) in the
        /// order the requested facets and their buckets are visited. Keyword values start at 4000
        /// and lose a point only when UpdateSuggestRecords creates a new entry.
        /// </summary>
        internal static void ProcessFacets(DocumentSearchResponse searchResult, List<TagSuggest> tagSuggestResult, string[] searchTexts, IEnumerable<string> inputFacets)
        {
            double searchRankingValue = 3000;
            double searchRankingSpecialValue = 4000;

            // Nothing is added without requested facets or when the response returned no facet
            // buckets; Facets itself must be non-null here.
            if (inputFacets != null && inputFacets.Count() > 0 && searchResult.Facets.Count > 0)
            {
                foreach (var facetString in inputFacets)
                {
                    // Requested facets use the 'name,count:N' form built by
                    // IncludeAllSearchableFields, so the text before the first comma is the
                    // response key.
                    var facetKey = facetString.Split(',')[0];
                    if (searchResult.Facets.ContainsKey(facetKey))
                    {
                        // Keyword facet values are used only for the match-all query, meaning
                        // exactly one search term equal to '*'.
                        if (facetKey.Equals("keywords", StringComparison.InvariantCultureIgnoreCase) && !(searchTexts.Count() == 1 && searchTexts[0].Equals("*") ))
                        { 
                            /*Keywords are left out of suggestions here.
                             All the matching keywords will be populated from highlights.*/
                            continue; 
                        }

                        var documentType = GetDocumentType(facetKey);

                        foreach (var facetResult in searchResult.Facets[facetKey])
                        {
                            // Only string-valued buckets become suggestions; facet values of other
                            // types are ignored.
                            if (facetResult.Value.GetType() == typeof(string))
                            {
                                // Values are filtered against the first search term only (see
                                // CanAdd), so with '*' or a blank term every value passes.
                                if (SearchHelper.CanAdd(searchTexts, facetResult.Value.ToString()))
                                {
                                    double currentRecordSearchRankingValue = 0;
                                    if (facetKey.Equals("keywords", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // UpdateSuggestRecords adds or merges the keyword and
                                        // returns the ranking for the next one; a repeated value
                                        // only bumps its count and leaves the counter unchanged.
                                        currentRecordSearchRankingValue = searchRankingSpecialValue =
                                            UpdateSuggestRecords(tagSuggestResult, "keywords",
                                                facetResult.Value.ToString(), searchRankingSpecialValue, true);
                                    }
                                    else
                                    {
                                        // Post-decrement: this entry takes the current value and
                                        // the next facet value gets one less. Unlike keywords,
                                        // these entries are appended without looking for an
                                        // existing one with the same value.
                                        currentRecordSearchRankingValue = searchRankingValue--;
                                        var fieldName = SearchHelper.GetFieldName(facetKey);
                                        TagSuggest ts = new TagSuggest
                                        {
                                            FieldName = fieldName,
                                            Value = facetResult.Value.ToString(),
                                            Count = facetResult.Count,
                                            DisplayText = GetDisplayText(facetKey, facetResult),
                                            SearchRanking = currentRecordSearchRankingValue
                                        };
                                        ts.ExtendedProperties.Add("Type", documentType);
                                        tagSuggestResult.Add(ts);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds suggestions for each returned document and returns the result count, reduced for
        /// documents that had nothing to match against. A positive limitedTop stops the loop once
        /// the list, including entries added before this call, holds that many suggestions.
        /// Non-keyword matches use the document's search score as ranking; keyword matches continue
        /// the descending keyword ranking.
        /// </summary>
        internal static long ProcessSuggestRecords(DocumentSearchResponse searchResult, List<TagSuggest> tagSuggestResult, string[] searchTexts, TagSuggestQueryParameters queryParam, int? limitedTop = null)
        {
            // The index definition is read again with a fresh token that never cancels, so
            // GetHitHighlights can check which fields are searchable; each call makes blocking
            // service requests.
            ElleLix.Search.Client.Models.Index index = ReadIndex(new TagSuggestQueryParameters { SearchCancellationToken = new CancellationToken() });
            // Starts from the number of returned documents, or 0 when Results is null.
            long totalResultCount = searchResult.Results == null ? 0 : Convert.ToInt64(searchResult.Results.ToArray().Length);
            // This snapshot of the entries present before this pass lets MatchingItemFound compare
            // against those, not against entries added for earlier documents in this loop.
            List<TagSuggest> tagSuggestResultBefore = tagSuggestResult.ToList();
            double searchRankingValue = 4000;
            // Keyword rankings continue from the lowest ranking among existing 'keywords' entries,
            // or from 4000 when there are none. The next new keyword is assigned this value itself
            // before the counter drops by one.
            TagSuggest existingTagSuggest = tagSuggestResult.Where(suggestresult => suggestresult.FieldName.Equals("keywords")).OrderBy(suggest => suggest.SearchRanking).FirstOrDefault();
            if (existingTagSuggest != null)
            {
                searchRankingValue = existingTagSuggest.SearchRanking;
            }
            
            foreach (var result in searchResult.ToArray())
            {
                // The cap counts every entry in the list, so facet entries added earlier reduce
                // how many documents are processed.
                if (limitedTop.HasValue && limitedTop > 0 && tagSuggestResult.Count >= limitedTop)
                {
                    break;
                }

                var type = result.Document["type"] as string;
                // The service's highlights are replaced by ones computed from the document values,
                // limited to searchable fields and to the requested search fields when given.
                result.Highlights = GetHitHighlights(result, searchTexts.ToList(), index, queryParam.SearchFields);
                var highlightKeywords = new HashSet<string>();
                // Without a highlight, explicit search fields are matched directly: every item of
                // an array value is added as-is, while a scalar value is added only when it starts
                // with a search term, ignoring case.
                if (result.Highlights == null || result.Highlights.Count == 0)
                {
                    if (queryParam.SearchFields != null && queryParam.SearchFields.Count() > 0)
                    {
                        foreach (var searchField in queryParam.SearchFields)
                        {
                            if (result.Document[searchField] is string[])
                            {
                                foreach (var item in result.Document[searchField] as string[])
                                {
                                    UpdateSuggestRecords(tagSuggestResult, searchField, item, result.Score, false, type);
                                }
                            }
                            else
                            {
                                var matchingValue = result.Document[searchField];
                                if (matchingValue != null && searchTexts.Any(searchText => matchingValue.ToString().ToLower().StartsWith(searchText.ToLower())))
                                {
                                    UpdateSuggestRecords(tagSuggestResult, searchField, matchingValue.ToString(), result.Score, false, type);
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no highlight and no explicit search fields the document contributes
                        // nothing, so it is not counted.
                        totalResultCount--;
                    }
                }
                else
                {
                    foreach (var highlight in result.Highlights)
                    {
                        // Keyword highlights from both keyword fields are gathered and handled
                        // together after this loop.
                        if (highlight.Key.Equals("keywords") || highlight.Key.Equals("custom_keywords"))
                        {
                            highlightKeywords.UnionWith(highlight.Value);
                        }
                        else
                        {

                            var fieldName = highlight.Key;
                            bool found = false;
                            // A highlight on 'custom_X' is reported under 'X'. When 'X' is
                            // highlighted too, the custom entry is skipped so the value is not
                            // added twice; for example, 'custom_tagname' plus 'tagname' adds only
                            // one entry.
                            if (fieldName.StartsWith("custom_"))
                            {
                                fieldName = highlight.Key.Substring(7);
                                if (result.Highlights.ContainsKey(fieldName))
                                {
                                    continue;
                                }
                            }

                            // For faceted fields, the document is skipped when any of its facet
                            // values already appears in the snapshot taken before the loop.
                            if (searchResult.Facets.ContainsKey(fieldName))
                            {
                                found = MatchingItemFound(searchResult, tagSuggestResultBefore, result);
                            }

                            if (!found)
                            {
                                // if fqn is highlighted and tagname/custom_tagname is also highlighted
                                // do not add fqn to result, only tagname/custom_tagname be in the result
                                if (fieldName == "fqn" &&
                                    (result.Highlights.ContainsKey("tagname") ||
                                     result.Highlights.ContainsKey("custom_tagname") ||
                                     result.Highlights.ContainsKey("source") ||
                                     result.Highlights.ContainsKey("custom_source")))
                                {
                                    continue;
                                }

                                // For a custom field this reads the value of the plain field, such
                                // as 'tagname' for 'custom_tagname'. UpdateSuggestRecords then
                                // maps 'tagname' to 'name'.
                                var fieldValue = result.Document[fieldName].ToString();

                                UpdateSuggestRecords(tagSuggestResult, fieldName, fieldValue, result.Score, false, type);
                            }
                        }
                    }

                    if (highlightKeywords.Count != 0)
                    {
                        // extract matching keywords because highlighter only has partial match
                        var keywords = ((System.Collections.IEnumerable)result.Document["keywords"]).Cast<object>().Select(x => x.ToString()).ToArray();
                        // The sorted set drops duplicates and fixes the order, so the same set of
                        // keywords always yields the same joined text below.
                        SortedSet<string> matchingKeywords = new SortedSet<string>();
                        foreach (var highlightValue in highlightKeywords)
                        {
                            var matches =
                                keywords.Where(
                                    fieldValue =>
                                        fieldValue.Contains(highlightValue.Replace("<em>", string.Empty)
                                            .Replace("</em>", string.Empty))).Distinct();
                            matchingKeywords.UnionWith(matches);
                        }
                        
                        // With search terms, all matched keywords of one document become a single
                        // '+'-joined entry; for example, 'pump' and 'pressure' give
                        // 'pressure+pump'. Documents with the same set then merge into it and
                        // raise its count.
                        if (searchTexts.Length != 0)
                        {
                            //combine keywords for one document, this results keeping keywords with mult- words and keywords with single words
                            searchRankingValue = UpdateSuggestRecords(tagSuggestResult, "keywords", string.Join("+", matchingKeywords),searchRankingValue, true, type);
                        }
                        else
                        { //no keyword given, return all available keywords
                            // Each matched keyword becomes its own entry, and each new one takes
                            // the next lower ranking.
                            foreach (var matchingKeyword in matchingKeywords)
                                searchRankingValue = UpdateSuggestRecords(tagSuggestResult, "keywords", matchingKeyword, searchRankingValue, true, type);
                        }
                    }
                }
            }

            return totalResultCount;
        }

        /// <summary>
        /// Only documents whose 'type' is missing, null or 'Tag' (any case) are considered. A
        /// keyFieldName of 'ALL' (any case) accepts all of them. Otherwise, the document must hold
        /// the lowercased field name, and its value must equal keyValue, ignoring case. Each entry
        /// uses the 'tagname' value for FQN, TagName, Name and DisplayText, and the score as
        /// ranking.
        /// </summary>
        internal static void ProcessSearchRecords(DocumentSearchResponse searchResult, List<TagSearch> tagSearchResult, string keyFieldName, string keyValue)
        {
            foreach (var result in searchResult.ToList())
            {
                if (!(result.Document.ContainsKey("type")) || result.Document["type"] == null || result.Document["type"].ToString().Equals("Tag", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (keyFieldName.ToUpperInvariant() == "ALL")
                    {
                        var matchingValue = result.Document["tagname"].ToString();

                        tagSearchResult.Add(new TagSearch
                        {
                            FQN = matchingValue,
                            TagName = matchingValue,
                            Name = matchingValue,
                            Source = string.Empty,
                            DisplayText = GetDisplayText(keyFieldName, result),
                            SearchRanking = result.Score,
                        });
                    }
                    else if (result.Document.ContainsKey(keyFieldName.ToLower()))
                    {
                        var fieldValue = result.Document[keyFieldName.ToLower()].ToString();
                        var searchValue = keyValue;
                        // Both trims remove every leading or trailing quote character, not just
                        // one, and run only when the value starts and ends with a quote.
                        if (searchValue.StartsWith("\"") && searchValue.EndsWith("\""))
                        {
                            searchValue = searchValue.TrimStart('\"');
                            searchValue = searchValue.TrimEnd('\"');
                        }

                        // This is an exact comparison, not a prefix match: 'Pump01' matches
                        // 'pump01' but not 'pump'.
                        if (string.Compare(fieldValue, searchValue, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            var matchingValue = result.Document["tagname"].ToString();

                            tagSearchResult.Add(new TagSearch
                            {
                                FQN = matchingValue,
                                TagName = matchingValue,
                                Name = matchingValue,
                                Source = string.Empty,
                                DisplayText = GetDisplayText(keyFieldName, result),
                                SearchRanking = result.Score,
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when an entry's value equals matchingValue's value, ignoring case. The
        /// comparison inside the loop does not use the current facet, so beyond a match the result
        /// only needs Facets to hold at least one entry. A null or empty list gives false.
        /// </summary>
        internal static bool MatchingItemFound(DocumentSearchResponse searchResult, List<TagSuggest> tagSuggestResult, KeyValuePair<string, object> matchingValue)
        {
            if (tagSuggestResult == null || tagSuggestResult.Count == 0)
            {
                return false;
            }

            foreach (var facet in searchResult.Facets)
            {
                if (tagSuggestResult.Find(suggest => suggest.Value.ToLowerInvariant() == matchingValue.Value.ToString().ToLowerInvariant()) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keys other than 'source', 'tagname' and 'engunit' (compared case-sensitively) use the
        /// generic form; for example, 'Pump' under 'fqn' with count 4 gives 'Pump (Matching Field:
        /// fqn, Count: 4)'. The three named keys pick singular or plural by count == 1, so
        /// 'tagname' with count 2 reads 'T (tag in 2 sources)'.
        /// </summary>
        internal static string GetDisplayText(string facetKey, FacetResult value)
        {
            var displayText = string.Format("{0} (Matching Field: {1}, Count: {2})", value.Value, facetKey, value.Count);

            switch (facetKey)
            {
                case "source":
                    if (value.Count == 1)
                    {
                        displayText = string.Format("{0} ({1} with {2} tag)", value.Value, facetKey, value.Count);
                    }
                    else
                    {
                        displayText = string.Format("{0} ({1} with {2} tags)", value.Value, facetKey, value.Count);
                    }

                    break;
                case "tagname":
                    if (value.Count == 1)
                    {
                        displayText = string.Format("{0} (tag in {1} source)", value.Value, value.Count);
                    }
                    else
                    {
                        displayText = string.Format("{0} (tag in {1} sources)", value.Value, value.Count);
                    }

                    break;
                case "engunit":
                    if (value.Count == 1)
                    {
                        displayText = string.Format("{0} (engineering unit in {1} tag)", value.Value, value.Count);
                    }
                    else
                    {
                        displayText = string.Format("{0} (engineering unit in {1} tags)", value.Value, value.Count);
                    }

                    break;
            }

            return displayText;
        }

        /// <summary>
        /// Ignores keyFieldName; the text is the document's 'tagname' value.
        /// </summary>
        internal static string GetDisplayText(string keyFieldName, SearchResult result)
        {
            return result.Document["tagname"].ToString(); //TAGName is heartBeat of search
        }

        /// <summary>
        /// Every branch in the loop ends it, so only the first term decides and an empty array
        /// gives false. A blank term matches anything. A quoted term matches when its inner text
        /// appears anywhere in the value. Otherwise the term, cut at its first '*' when it ends
        /// with one, must be a prefix. All tests ignore case; 'pu*' against 'Pump01' compares
        /// prefix 'PU' with 'PUMP01' and returns true.
        /// </summary>
        internal static bool CanAdd(string[] searchTexts, string value)
        {
            bool canAdd = false;
            foreach (var searchText in searchTexts)
            {
                //Remove * from search.
                var sanitizedSearchText = searchText;
                if (searchText.EndsWith("*"))
                {
                    // Removes everything from the first '*' to the end, so 'ab*c*' becomes 'ab'.
                    sanitizedSearchText = searchText.Remove(searchText.IndexOf("*"), searchText.Length - searchText.IndexOf("*"));
                }

                //This will happen,while typing first letter
                if (String.IsNullOrWhiteSpace(searchText))
                {
                    canAdd = true;
                    break;
                }
                //Sample : "SAMPLE"* + ABC ---> Hashed ---> SAMPLE*+ABC (Internalally ----> * are significant for internal search.
                if (searchText.StartsWith("\"") && searchText.EndsWith("\""))
                {
                    sanitizedSearchText = searchText.Substring(1, searchText.Length - 2);
                    if (value.ToUpperInvariant().Contains(sanitizedSearchText.ToUpperInvariant()))
                    {
                        canAdd = true;
                    }
                    else
                    {
                        canAdd = false;
                    }

                    break;
                }

                //Others Normal
                if (value.ToUpperInvariant().StartsWith(sanitizedSearchText.ToUpperInvariant()))
                {
                    canAdd = true;
                    break;
                }
                else
                {
                    canAdd = false;
                    break;
                }
            }

            return canAdd;
        }

        /// <summary>
        /// For example, query 'pu' with 12 tags gives 'pu* (12 tags)'; the word 'tags' is not made
        /// singular for one.
        /// </summary>
        internal static string GetAllText(TagSuggestQueryParameters queryParam, long numberofTags)
        {
            return string.Format("{0}* ({1} tags)", queryParam.Query, numberofTags);
        }

        /// <summary>
        /// Returns true when a facet key present in the document has a non-null value whose text
        /// equals an entry's value exactly, including case. ProcessSuggestRecords uses it with the
        /// pre-loop snapshot to skip documents already shown by facet entries.
        /// </summary>
        internal static bool MatchingItemFound(DocumentSearchResponse searchResult, List<TagSuggest> tagSuggestResult, SearchResult result)
        {
            if (tagSuggestResult == null || tagSuggestResult.Count == 0)
            {
                return false;
            }

            foreach (var facet in searchResult.Facets)
            {
                if (result.Document.ContainsKey(facet.Key) && result.Document[facet.Key] != null)
                {
                    var compareValue = result.Document[facet.Key].ToString();
                    if (tagSuggestResult.Find(suggest => suggest.Value == compareValue) != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the index does not exist. Top is copied, and Skip only when positive.
        /// Search fields come either from the caller, rewritten and limited to index fields, or
        /// from every searchable field plus facets. Filters and field weights are added only when
        /// at least one search field results.
        /// </summary>
        internal static SearchParameters BuildSuggestParameters(TagSuggestQueryParameters queryParam, string queryString)
        {
            const int minTopFacet = 10;
            const int maxTopFacet = 100;
            var searchClient = new SearchServiceClient(GetSearchBaseUri());
            var index = ReadIndex(queryParam);
            if (index == null)
            {
                return null;
            }

            bool includeCustomField = true;
            // For a fully quoted query, 'custom_' fields are left out of the search fields and
            // facets.
            if (queryString.StartsWith("\"") && queryString.EndsWith("\""))
            {
                includeCustomField = false;
            }

            // Uses the index's first scoring profile whatever its name, while GetFieldWeights
            // separately looks up 'DefaultScoringProfile'.
            var searchParameters = new SearchParameters
            {
                ScoringProfile = index.ScoringProfiles.FirstOrDefault().Name,
                Facets = new List<string>(),
                SearchFields = new List<string>(),
                Top = queryParam.Top
            };

            if (queryParam.Skip > 0)
            {
                searchParameters.Skip = queryParam.Skip;
            }

            // Below a Top of 10, ordinary facets get 1 bucket and prime ones 100. Otherwise
            // ordinary facets get 10% of Top and prime ones Top, rounded half to even: Top 50
            // gives 5 and 50, Top 25 gives 2 and 25. These counts only matter for the '*' query.
            int perFacetCount = minTopFacet;
            int primeFacetCount = maxTopFacet;
            if (queryParam.Top < minTopFacet)
            {
                perFacetCount = 1;
            }
            else
            {
                perFacetCount = (int)Math.Round(minTopFacet * queryParam.Top / 100.0);
                primeFacetCount = (int)Math.Round(maxTopFacet * queryParam.Top / 100.0);
            }

            if (queryParam.SearchFields != null && queryParam.SearchFields.Count() > 0)
            {
                // The caller's field list is rewritten in place first, so queryParam.SearchFields
                // keeps the mapped names for UpdateSearchFilter and any later reader of the same
                // object.
                UpdateSuggestQueryParameters(queryParam);
                foreach (var field in queryParam.SearchFields)
                {
                    var searchField = field.ToLower();
                    // Fields not defined in the index are dropped, names are added lowercased, and
                    // this path requests no facets.
                    if (index.Fields.FirstOrDefault(f => f.Name.Equals(field, StringComparison.InvariantCultureIgnoreCase)) != null)
                    {
                        searchParameters.SearchFields.Add(searchField);
                    }
                }
            }
            else
            {
                IncludeAllSearchableFields(queryParam, index, includeCustomField, searchParameters, queryString, primeFacetCount, perFacetCount);
            }

            // With no search field, no filter or weights are added.
            if (searchParameters.SearchFields.Count <= 0)
            {
                return searchParameters;
            }

            if (!string.IsNullOrWhiteSpace(queryParam.Filter))
            {
                // The caller's filter goes after an ' and ' appended to whatever Filter holds, and
                // UpdateSearchFilter adds further ' and ...' clauses the same way.
                searchParameters.Filter = searchParameters.Filter + " and " + queryParam.Filter;
            }

            UpdateSearchFilter(searchParameters, queryParam, index);

            // Only the match-all query asks for a total count.
            if (queryString == "*")
            {
                searchParameters.IncludeTotalResultCount = true;
            }

            searchParameters.FieldWeights = GetFieldWeights(index);

            return searchParameters;
        }

        /// <summary>
        /// Maps 'name' by queryParam.Type to 'tagname' for Tag or 'contentname' for SavedContent,
        /// dropping it for any other type. 'custom_name' becomes 'custom_contentname', and other
        /// fields pass through. Type must be non-null when 'name' is present.
        /// </summary>
        private static void UpdateSuggestQueryParameters(TagSuggestQueryParameters queryParam)
        {
            var searchFields = queryParam.SearchFields;
            var updatedSearchFields = new List<string>();
            foreach (var searchField in searchFields)
            {
                if (searchField.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (queryParam.Type.Equals("Tag", StringComparison.InvariantCultureIgnoreCase))
                        updatedSearchFields.Add("tagname");
                    else if (queryParam.Type.Equals("SavedContent", StringComparison.InvariantCultureIgnoreCase))
                        updatedSearchFields.Add("contentname");
                }
                else if (searchField.Equals("custom_name", StringComparison.InvariantCultureIgnoreCase))
                {
                    updatedSearchFields.Add("custom_contentname");
                }
                else
                {
                    updatedSearchFields.Add(searchField);
                }
            }

            queryParam.SearchFields = updatedSearchFields;
        }

        /// <summary>
        /// Adds a clause for each requested field that is filterable in the index, so documents
        /// with that field empty are excluded. A string field 'description' adds ' and description
        /// ne null and description ne '''. A string collection 'keywords' adds ' and
        /// keywords/any()'. Other types add nothing, and types are compared by their string form.
        /// </summary>
        private static void UpdateSearchFilter(SearchParameters searchParameters, TagSuggestQueryParameters queryParam, ElleLix.Search.Client.Models.Index index)
        {
            if (queryParam.SearchFields == null || queryParam.SearchFields.Count() == 0)
            {
                return;
            }

            //Skip empty fields.
            foreach (var searchField in queryParam.SearchFields)
            {
                var field = index.Fields.FirstOrDefault(f => f.Name.Equals(searchField, StringComparison.InvariantCultureIgnoreCase));
                if (field != null && field.IsFilterable)
                {
                    if (field.Type == DataType.String.ToString())
                    {
                        searchParameters.Filter += string.Format(" and {0} ne null and {0} ne ''", searchField);
                    }

                    if (field.Type == DataType.Collection(DataType.String).ToString())
                    {
                        searchParameters.Filter += string.Format(" and {0}/any()", searchField);
                    }
                }
            }
        }

        /// <summary>
        /// Key fields are skipped, and 'custom_' fields are skipped when excluded. For the '*'
        /// query, facets whose names end in 'keywords', 'contentname' or 'source' are inserted at
        /// the front with primeFacetCount, so the last such field ends up first; the rest get
        /// otherFacetCount. For other queries each facet gets Top. Search fields keep the index's
        /// casing here.
        /// </summary>
        private static void IncludeAllSearchableFields(TagSuggestQueryParameters queryParam, ElleLix.Search.Client.Models.Index index, bool includeCustomField, SearchParameters searchParameters, string queryString, int primeFacetCount, int otherFacetCount)
        {
            foreach (var field in index.Fields)
            {
                if (field.IsKey)
                {
                    continue;
                }

                if (field.Name.StartsWith("custom_") && !includeCustomField)
                {
                    continue;
                }

                if (field.IsFacetable)
                {
                    if (!string.IsNullOrWhiteSpace(queryString) && queryString.Equals("*"))
                    {
                        if (field.Name.EndsWith("keywords") || field.Name.EndsWith("contentname") || field.Name.EndsWith("source"))
                        {
                            searchParameters.Facets.Insert(0, field.Name + ",count:" + primeFacetCount);
                        }
                        else
                        {
                            searchParameters.Facets.Add(field.Name + ",count:" + otherFacetCount);
                        }
                    }
                    else
                    {
                        searchParameters.Facets.Add(field.Name + ",count:" + queryParam.Top);
                    }
                }

                if (field.IsSearchable)
                {
                    searchParameters.SearchFields.Add(field.Name);
                }
            }
        }

        /// <summary>
        /// Profile text weights come from 'DefaultScoringProfile' (any case), including any keys
        /// not in the index; all other index fields get 0. For example, weights tagname 5 with
        /// fields tagname and description give tagname 5 and description 0. Without that profile
        /// every field gets 0.
        /// </summary>
        internal static Dictionary<string, double> GetFieldWeights(ElleLix.Search.Client.Models.Index index)
        {
            Dictionary<string, double> scoringWeights = new Dictionary<string, double>();

            // add user defined weights
            var profile = index.ScoringProfiles.Where(p => p.Name.Equals("DefaultScoringProfile", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (profile != null)
            {
                foreach (var item in profile.TextWeights.Weights)
                {
                    scoringWeights.Add(item.Key, item.Value);
                }
            }

            // add zero weights for fields without weights
            var otherFields = index.Fields.Where(field => !scoringWeights.ContainsKey(field.Name)).Select(noWeightsField => new KeyValuePair<string, double>(noWeightsField.Name, 0));
            // otherFields is enumerated here, before the variable is reassigned, so it excludes
            // the profile's keys and the merge holds no duplicate key.
            scoringWeights = scoringWeights.Concat(otherFields).ToDictionary(x => x.Key, x => x.Value);

            return scoringWeights;
        }

        /// <summary>
        /// Blocks on the async calls for the fixed index name. Returns the definition when it
        /// exists, and null when the check succeeded but the index is absent; a failed check
        /// throws. Faults raised by the calls themselves surface through .Result as
        /// AggregateException.
        /// </summary>
        internal static ElleLix.Search.Client.Models.Index ReadIndex(TagSuggestQueryParameters queryParam)
        {
            SearchServiceClient searchClient = new SearchServiceClient(GetSearchBaseUri());
            ElleLix.Search.Client.Models.IndexExistsResponse exists = searchClient.Indexes.ExistsAsync("wwhsearchindex", queryParam.SearchCancellationToken).Result;

            if (exists.Success && exists.Exists)
            {
                return searchClient.Indexes.GetAsync("wwhsearchindex", queryParam.SearchCancellationToken).Result.Index;
            }

            // index does not exist.
            if (exists.Success)
            {
                return null;
            }

            // This helper always throws; the return below only meets the method's need to return a
            // value.
            ThrowSearchErrorException(exists, "ReadIndex");
            return null;
        }

        /// <summary>
        /// Always throws: a null response gives 'operation: Unknown error', otherwise the message
        /// carries the response's error description and status code.
        /// </summary>
        internal static void ThrowSearchErrorException(Response response, string operation)
        {
            if (response == null)
            {
                throw new Exception(string.Format("{0}: Unknown error", operation));
            }

            throw new Exception(string.Format("{0} failed: Error: {1}, StatusCode: {2}", operation, response.ErrorDescription, response.StatusCode));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Merges into an entry with the same mapped field name and the same value ignoring case,
        /// or adds a new one with count 1, text 'value (1)' and ranking searchRanking. A new
        /// keyword returns the ranking less one, so 4000 in gives the entry 4000 and returns 3999;
        /// everything else returns it unchanged. A merge keeps ranking and type but rewrites the
        /// text with this call's spelling: 'Pump' then 'PUMP' shows 'PUMP (2)'.
        /// </summary>
        private static double UpdateSuggestRecords(List<TagSuggest> tagSuggestResult, string matchingFieldName, string matchingValue, double searchRanking, bool isKeyword = false, string documentType = "")
        {
            matchingFieldName = SearchHelper.GetFieldName(matchingFieldName);

            // The field name comparison is case-sensitive, so 'Source' and 'source' stay separate
            // entries.
            var existingSuggest = tagSuggestResult.Where(tsr => (tsr.FieldName == matchingFieldName && tsr.Value.ToUpperInvariant() == matchingValue.ToUpperInvariant())).FirstOrDefault();
            if (existingSuggest == null)
            {
                var currentRecordSearchRankingValue = 0.0;
                if (isKeyword)
                {
                    currentRecordSearchRankingValue = searchRanking;
                    searchRanking = searchRanking - 1;
                }
                else
                {
                    currentRecordSearchRankingValue = searchRanking;
                }

                TagSuggest ts = new TagSuggest
                {
                    FieldName = matchingFieldName,
                    Value = matchingValue,
                    Count = 1,
                    DisplayText = string.Format("{0} (1)", matchingValue),
                    SearchRanking = currentRecordSearchRankingValue
                };
                ts.ExtendedProperties.Add("Type", documentType);
                tagSuggestResult.Add(ts);
            }
            else
            {
                //Increase the Count
                existingSuggest.Count += 1;
                existingSuggest.DisplayText = string.Format("{0} ({1})", matchingValue, existingSuggest.Count);
            }

            return searchRanking;
        }

        internal static Uri GetSearchBaseUri()
        {
            return SearchClientHelper.GetSearchServiceBaseUri(); 
        }

        /// <summary>
        /// Fully quoted text passes through unchanged. Other text is split on spaces and '*', and
        /// FormQuery turns each piece into a wildcard term. An empty input yields an empty query,
        /// which becomes '*'.
        /// </summary>
        internal static string GetFormattedQuery(string searchText)
        {
            //Sample : "SAMPLE"* + ABC ---> Hashed ---> SAMPLE* + ABC (Internalally ----> * are significant for internal search.
            if (searchText.StartsWith("\"") && searchText.EndsWith("\""))
            {
                return searchText;
            }

            string formattedSearchText = null;
            //Check for special characters.
            var searchTextSplit = searchText.Split(new char[] { ' ', '*' });
            // If no piece is reported to hold special characters, 'pump 01' becomes 'pump* 01*',
            // while 'pu*' splits into 'pu' and an empty piece and becomes 'pu* ' with a trailing
            // space.
            formattedSearchText = FormQuery(formattedSearchText, searchTextSplit);
            if (string.IsNullOrEmpty(formattedSearchText))
            {
                formattedSearchText = "*"; // ALL Records.
            }
            return formattedSearchText;
        }

        /// <summary>
        /// A piece longer than one character that holds special characters is split on them, empty
        /// parts removed, and handled recursively with isSpecial. Non-final parts then get no own
        /// '*', but the separator step adds it, so 'a.b' becomes 'a* b*' when '.' is reported as
        /// special. Blank pieces add nothing.
        /// </summary>
        internal static string FormQuery(string query, string[] searchTextSplit, bool isSpecial = false)
        {
            int j = 0;
            foreach (string searchTextString in searchTextSplit)
            {

                if (String.IsNullOrWhiteSpace(searchTextString))
                {
                    query = query ?? String.Empty; //No Conditions required.
                }
                else if (searchTextString.HasSpecialCharacters(specialCharacters) && searchTextString.Length > 1)
                {
                    //String length == 1 handled independenlty.
                    query = FormQuery(query, searchTextString.Split(specialCharacters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries), true); //special recursive call.
                }
                else
                {
                    if (searchTextString.EndsWith("*"))
                    {
                        query = query + searchTextString;
                    }
                    else
                    {
                        if (isSpecial && (j + 1 < searchTextSplit.Length))
                        { //If it is from special recurssive call and not last.

                            query = query + searchTextString;
                        }
                        else
                        {
                            query = query + searchTextString + "*";
                        }
                    }
                }

                j++;
                // Every piece but the last, blank ones included, is followed by a separator: a '*'
                // unless the query already ends in one, then a space. So 'a  b' with two spaces
                // gives 'a* * b*'.
                if (j < searchTextSplit.Length)
                {
                    if (query?.EndsWith("*") == true)
                    {
                        query = query + " ";
                    }
                    else
                    {
                        query = query + "*" + " ";
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// Records, for each document field that is searchable in the index and among searchFields
        /// when given, the values that count as matching. A single '*' term matches any value.
        /// Fields with no matching value are left out, so an empty result means nothing matched.
        /// </summary>
        private static HitHighlights GetHitHighlights(SearchResult searchResult, List<string> searchTexts, ElleLix.Search.Client.Models.Index index, IEnumerable<string> searchFields)
        {
            var highlights = new HitHighlights();
            foreach (var document in searchResult.Document)
            {
                var field = index.Fields.Where(f => f.Name.Equals(document.Key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (field == null || !field.IsSearchable)
                {
                    continue;
                }

                if (searchFields!=null && searchFields.Count() > 0 && !searchFields.Where(o => String.Equals(field.Name, o, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    continue;
                }

                List<string> highlightValue = null;
                // 'custom_' fields and 'keywords' are read as collections, and an item is kept
                // when it starts with any search term, ignoring case.
                if (document.Key.StartsWith("custom_", StringComparison.InvariantCultureIgnoreCase) || document.Key.Equals("keywords", StringComparison.InvariantCultureIgnoreCase))
                {
                    var customFieldList = ((IEnumerable<object>)document.Value).Select(x => x.ToString());
                    if (searchTexts.Count == 1 && searchTexts[0] == "*")
                    {
                        highlightValue = customFieldList.ToList();
                    }
                    else
                    {
                        highlightValue = customFieldList.Where(keyword => searchTexts.Any(searchText => keyword.ToLower().StartsWith(searchText.ToLower()))).ToList();
                    }
                }
                else if (document.Key.Equals("description", StringComparison.InvariantCultureIgnoreCase) || document.Key.Equals("engunit", StringComparison.InvariantCultureIgnoreCase))
                {
                    // These fields match at word starts: dots and whitespace in both value and
                    // term become '|', and both get a leading '|'. 'Tank level high' becomes
                    // '|Tank|level|high', so 'lev' is found as '|lev' but 'evel' is not. Every
                    // term must match, unlike collections.
                    var value = document.Value.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        // replace all the white spaces (blank, tab and line break ) with "|" first to compare with search text,
                        // then use original to return fetched values. 
                        // since 1) tab and line break are not returned as highlight; 
                        // 2) number of consecutive white spaces does not matter when searching;
                        StringBuilder sb = new StringBuilder();
                        sb.Append("|").Append(rgx.Replace(value, "|"));
                        if (searchTexts.Count == 1 && searchTexts[0] == "*")
                        {
                            highlightValue = new List<string>() { value };
                        }
                        else
                        {

                            if (searchTexts.All(searchText => CultureInfo.InvariantCulture.CompareInfo.IndexOf(sb.ToString(), "|" + rgx.Replace(searchText, "|"), CompareOptions.IgnoreCase) >= 0))
                            {
                                highlightValue = new List<string>() { value };
                            }
                        }
                    }
                }
                else
                {
                    // Other fields match only when every term is a prefix of the whole value,
                    // ignoring case: terms 'pu' and 'pump' match 'Pump01', but 'pump' and '01' do
                    // not.
                    var value = document.Value.ToString();
                    if (searchTexts.Count == 1 && searchTexts[0] == "*")
                    {
                        highlightValue = new List<string>() { value };
                    }
                    else if (searchTexts.All(searchText => value.ToLower().StartsWith(searchText.ToLower())))
                    {
                        highlightValue = new List<string>() { value };
                    }
                }

                if (highlightValue != null && highlightValue.Count > 0)
                {
                    highlights.Add(document.Key, highlightValue);
                }
            }

            return highlights;
        }

        #endregion Private Methods

        #region Constants

        /// <summary>
        /// Each match is a run of dots or a single whitespace character with an optional dot beside
        /// it; GetHitHighlights replaces each one with '|'.
        /// </summary>
        private static readonly Regex rgx = new Regex ("([.]?\\s+?)|(\\s+?[.]?)|\\s+|[.]+");

        //Note: - "\"" this character is purposfully kept at the end. So that " will removed at last.
        //Sample Search Key :  "auto generated.tagname" 
        internal static readonly string specialCharacters = (@"%!@#$%^&()?/>°<,:;\|}]{[~`+=-.""");
        internal static readonly string specialCharactersWithoutAngleBrackets = (@"%!@#$%^&()?/°,:;\|}]{[~`+=-.""");
        internal static readonly char[] specialCharactersArray = specialCharactersWithoutAngleBrackets.ToCharArray();

        #endregion Constants
    }
}
