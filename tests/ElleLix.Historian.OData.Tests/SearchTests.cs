/*
 * Exercises the search-service repository and SearchHelper against seven S6 tags and queued
 * saved-content index messages, all stored once by the static constructor. Suggest tests read an
 * All summary row, facet rows and rows for matching documents. Search tests page tags whose field
 * equals a value, through a scroll id. The last tests call the query-formatting and escaping
 * helpers directly. Queue writes each message as JSON into SearchMessage, and the suggest results
 * show later messages for a url replacing or removing earlier ones.
 */
using System;
using System.Linq;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Repositories;
using ElleLix.Historian.Repositories;
using Newtonsoft.Json;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class SearchTests
    {
        static SearchTests()
        {
            // Two boiler tags on S6Node and five pipe tags on S6Plc. Three pipes share engunit
            // S6kPa, and S6Pipe.D has no description.
            TestHost.Sql("INSERT INTO Tag (TagName, Description, EngUnit, SourceServer) VALUES " +
                "('S6Boiler.Temp', 'S6 boiler water temperature', 'S6degC', 'S6Node'), " +
                "('S6Boiler.Level', 'S6 boiler drum level', 'S6pct', 'S6Node'), " +
                "('S6Pipe.A', 'S6 pipe pressure', 'S6kPa', 'S6Plc'), " +
                "('S6Pipe.B', 'S6 pipe pressure high', 'S6kPaG', 'S6Plc'), " +
                "('S6Pipe.C', 'S6 pipe inlet', 'S6kPa', 'S6Plc'), " +
                "('S6Pipe.D', NULL, 'S6kPa', 'S6Plc'), " +
                "('S6Pipe.Flow', 'S6 pipe flow', 'S6m3/h', 'S6Plc')");
            // The net effect: s6url1 is 'S6Boiler overview', s6url3 is renamed to 'S6Boiler
            // pipes', s6url2 is deleted, and two urls share the name 'Twin trend'.
            Queue("s6url1", "Create", "S6Boiler overview", "S6Boilers", "steam");
            Queue("s6url2", "Create", "S6Boiler draft");
            Queue("s6url3", "Create", "S6 Pipes");
            Queue("s6url3", "Update", "S6Boiler pipes", "S6Pipes");
            Queue("s6url2", "Delete", null);
            Queue("s6twin1", "Create", "Twin trend");
            Queue("s6twin2", "Create", "Twin trend");
        }

        /// <summary>
        /// Asks the factory for alice's repository on every access.
        /// </summary>
        private static ISearchServiceRepository Search => TestHost.Factory.GetSearchServiceRepositoryAsync(TestHost.As("alice")).Result;

        [Fact]
        public void TagSuggestGivesFacetRowsMatchingDocumentsAndTheAllRow()
        {
            var rows = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = "S6B", Top = 10, IncludeSearchSummary = true }).Result.Items.ToList();

            Assert.Equal("All", rows[0].FieldName);
            // The count covers the two boiler tags plus the two live saved contents matching S6B*;
            // the deleted draft is not among them.
            Assert.Equal(4, rows[0].Count);
            Assert.Equal("S6B* (4 tags)", rows[0].DisplayText);
            var names = rows.Where(r => r.FieldName == "name").ToList();
            // Name rows list tags before saved contents, and ExtendedProperties marks each with
            // its Type.
            Assert.Equal(new[] { "S6Boiler.Level", "S6Boiler.Temp", "S6Boiler overview", "S6Boiler pipes" }, names.Select(r => r.Value));
            Assert.Equal(new[] { "Tag", "Tag", "SavedContent", "SavedContent" }, names.Select(r => r.ExtendedProperties["Type"]));
            Assert.Equal("S6Boiler.Level (tag in 1 source)", names[0].DisplayText);
            Assert.Contains(rows, r => r.FieldName == "keywords" && r.Value == "S6Boilers");
            Assert.DoesNotContain(rows, r => r.Value == "S6Boiler draft");
            Assert.All(rows.Skip(1), r => Assert.True(r.SearchRanking < 5000));
        }

        [Fact]
        public void TagSuggestOnNameIsNarrowedToTheTypeAsked()
        {
            // Narrowed to SavedContent, only the live contents match; the pre-update name 'S6
            // Pipes' no longer appears.
            var contents = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = "S6", Type = "SavedContent", SearchFields = new[] { "name" }, Top = 10 }).Result.Items;
            var tags = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = "S6Boiler", Type = "Tag", SearchFields = new[] { "name" }, Top = 10 }).Result.Items;

            Assert.Equal(new[] { "S6Boiler overview", "S6Boiler pipes" }, contents.Select(r => r.Value).OrderBy(v => v));
            Assert.All(contents, r => Assert.Equal("SavedContent", r.ExtendedProperties["Type"]));
            Assert.Equal(new[] { "S6Boiler.Level", "S6Boiler.Temp" }, tags.Select(r => r.Value).OrderBy(v => v));
            Assert.All(tags, r => Assert.Equal("name", r.FieldName));

            // A name that several documents share is one row that counts them.
            var twins = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = "Twin", Type = "SavedContent", SearchFields = new[] { "name" }, Top = 10 }).Result.Items;
            Assert.Equal(2, Assert.Single(twins).Count);
        }

        [Fact]
        public void TagSuggestWithABlankQueryCountsAllThatTheFilterLeavesAndTopBoundsTheFacets()
        {
            var rows = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = " ", Filter = "source eq 'S6Plc'", Top = 3, IncludeSearchSummary = true }).Result.Items.ToList();

            // A blank query matches everything the filter keeps, which is the five S6Plc tags.
            // With Top 3, the engunit facet shows two of its three values, S6kPa counting A, C and
            // D, and two name rows appear.
            Assert.Equal(5, rows.Single(r => r.FieldName == "All").Count);
            Assert.Equal("S6Plc (source with 5 tags)", rows.Single(r => r.FieldName == "source").DisplayText);
            Assert.Equal(new[] { "S6kPa", "S6kPaG" }, rows.Where(r => r.FieldName == "engunit").Select(r => r.Value));
            Assert.Equal(3, rows.Single(r => r.Value == "S6kPa").Count);
            Assert.Equal(2, rows.Count(r => r.FieldName == "name"));

            // With the search summary, matching documents add no rows once Top - 1 rows are there: here the facets fill them.
            var capped = Search.GetSuggestDocuments(new TagSuggestQueryParameters { Query = "S6 pipe", Top = 3, IncludeSearchSummary = true }).Result.Items;
            Assert.DoesNotContain(capped, r => r.FieldName == "keywords" || r.FieldName == "description");
        }

        [Fact]
        public void AMatchAllSuggestGivesThePrimeFacetsTheLargerCount()
        {
            var parameters = SearchHelper.BuildSuggestParameters(new TagSuggestQueryParameters { Top = 20 }, "*");

            // A match-all query asks for 20 source buckets but only 2 for tagname.
            Assert.Contains("source,count:20", parameters.Facets);
            Assert.Contains("tagname,count:2", parameters.Facets);
        }

        [Fact]
        public void TagSearchGivesTheTagsWhoseFieldEqualsTheValuePageByPage()
        {
            var first = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "engunit", KeyValue = "S6kPa", Top = 2 }).Result;
            string scrollId = first.Headers["SkipToken"];
            var second = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "engunit", KeyValue = "S6kPa", Top = 2, SkipToken = scrollId }).Result;

            // A page can hold fewer tags than Top: the first call yields only S6Pipe.A. The scroll
            // id, which is not JSON, then gives C and D, and the last page ends with a null token.
            Assert.Equal(new[] { "S6Pipe.A" }, first.Items.Select(t => t.TagName));
            Assert.False(scrollId.StartsWith("{"));
            Assert.Equal(new[] { "S6Pipe.C", "S6Pipe.D" }, second.Items.Select(t => t.FQN));
            Assert.Null(second.Headers["SkipToken"]);
        }

        [Fact]
        public void TagSearchOnANameFieldGivesBackTheKeyValue()
        {
            // %252E is a period URL-encoded twice, and the key is matched as S6Pipe.A. A name that
            // matches no tag still comes back as one item carrying the key as its FQN.
            var byFqn = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "fqn", KeyValue = "S6Pipe%252EA", Top = 5 }).Result.Items.Single();
            var byName = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "name", KeyValue = "S6NoSuchTag", Top = 5 }).Result.Items.Single();

            Assert.Equal("S6Pipe.A", byFqn.TagName);
            Assert.Equal("S6NoSuchTag", byName.FQN);
        }

        [Fact]
        public void TagSearchWithSpecialCharactersMatchesTheWholeValue()
        {
            // A value containing a slash still matches only the tag whose engunit is exactly
            // S6m3/h.
            var tags = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "engunit", KeyValue = "S6m3/h", Top = 5 }).Result.Items;

            Assert.Equal("S6Pipe.Flow", Assert.Single(tags).TagName);
        }

        [Fact]
        public void TagSearchOnSeveralWordsKeepsOnlyTheExactDescription()
        {
            // S6Pipe.B's 'S6 pipe pressure high' contains all three words but does not equal the
            // value, so only S6Pipe.A remains.
            var tags = Search.GetSearchDocuments(new TagSearchQueryParameters { KeyFieldName = "description", KeyValue = "S6 pipe pressure", Top = 5 }).Result.Items;

            Assert.Equal("S6Pipe.A", Assert.Single(tags).TagName);
        }

        [Fact]
        public void ASuggestQueryEndsEachWordWithOneWildcard()
        {
            // Each whitespace-separated word gets one trailing asterisk, and a hyphen also splits
            // words, so 'a-b' becomes 'a* b*'.
            Assert.Equal("S6* pipe*", SearchHelper.GetFormattedQuery("S6 pipe"));
            Assert.Equal("S6* a* b* c*", SearchHelper.GetFormattedQuery("S6 a-b c"));
        }

        [Fact]
        public void EscapeSearchQueryEscapesSyntaxButKeepsWildcardsAndPhrases()
        {
            // Slash, hyphen, colon and backslash get a backslash, while asterisks, even doubled,
            // are kept. Inside a quoted phrase the parentheses stay as they are and only the inner
            // quotes are escaped.
            Assert.Equal(@"S6m3\/h* a\-b\:c** d\\e*", @"S6m3/h* a-b:c** d\e*".EscapeSearchQuery());
            Assert.Equal("\"S6 (a) \\\"b\\\"\"", "\"S6 (a) \"b\"\"".EscapeSearchQuery());
        }

        /// <summary>
        /// Queues a saved content's index message as ContentsRepository does.
        /// </summary>
        private static void Queue(string url, string operation, string name, params string[] keywords)
        {
            // A null name gives a bare body, as used for Delete; otherwise the body carries the
            // keywords and one field holding the content name.
            SearchIndexQueuingInfoBody body = name == null
                ? new SearchIndexQueuingInfoBody()
                : new SearchIndexQueuingInfoBodyForAddOrUpdate { _keywords = keywords, _fields = new[] { new SearchIndexQueuingInfoField { ContentName = name } } };
            body._id = url;
            body._operation = operation;
            // The message id is the url plus the current UTC ticks, with an empty tenant id, and
            // the body array holds this one body.
            string json = JsonConvert.SerializeObject(new SearchIndexQueuingInfo { _messageid = url + "_" + DateTime.UtcNow.Ticks, _tenantid = string.Empty, _body = new[] { body } });
            // Single quotes in the JSON are doubled so the SQL string literal stays intact; the
            // url goes into JobId and the document type is SavedContent.
            TestHost.Sql("INSERT INTO SearchMessage (JobId, IndexingMessage, DocumentType) VALUES ('" + url + "', '" + json.Replace("'", "''") + "', 'SavedContent')");
        }
    }
}
