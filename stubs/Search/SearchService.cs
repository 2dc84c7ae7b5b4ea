// Stand-in for the search service's index "wwhsearchindex": its schema, its documents (the stand-in Runtime database's tags and queued saved contents) and its queries.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElleLix.Search.Client.Models;
using Newtonsoft.Json.Linq;
using Index = ElleLix.Search.Client.Models.Index;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// The one index the service holds. Its documents are built from the Runtime database on each query, so new
    /// tags and newly queued content messages show at once.
    /// </summary>
    internal static class SearchService
    {
        internal const string IndexName = "wwhsearchindex";

        private static readonly ConcurrentDictionary<string, Scroll> Scrolls = new ConcurrentDictionary<string, Scroll>();

        internal static Index Schema()
        {
            var index = new Index { Name = IndexName };
            index.Fields.Add(new Field { Name = "id", Type = DataType.String.ToString(), IsKey = true, IsFilterable = true });
            index.Fields.Add(new Field { Name = "type", Type = DataType.String.ToString(), IsFilterable = true });
            index.Fields.Add(StringField("tagname", true));
            index.Fields.Add(StringField("fqn", false));
            index.Fields.Add(StringField("source", true));
            index.Fields.Add(StringField("engunit", true));
            index.Fields.Add(StringField("description", false));
            index.Fields.Add(new Field { Name = "keywords", Type = DataType.Collection(DataType.String).ToString(), IsSearchable = true, IsFacetable = true, IsFilterable = true });
            index.Fields.Add(StringField("contentname", true));

            var profile = new ScoringProfile { Name = "DefaultScoringProfile" };
            profile.TextWeights.Weights["tagname"] = 10;
            profile.TextWeights.Weights["contentname"] = 10;
            profile.TextWeights.Weights["fqn"] = 5;
            profile.TextWeights.Weights["source"] = 3;
            profile.TextWeights.Weights["keywords"] = 3;
            profile.TextWeights.Weights["engunit"] = 2;
            profile.TextWeights.Weights["description"] = 1;
            index.ScoringProfiles.Add(profile);
            return index;
        }

        /// <summary>
        /// The standard analyzer splits on what is not a letter, digit or underscore and lowercases; the keyword
        /// analyzer keeps the text as one token.
        /// </summary>
        internal static IEnumerable<string> Analyze(string text, string analyzer)
        {
            return analyzer == "keyword" ? new[] { text } : Regex.Matches(text ?? string.Empty, @"[\p{L}\p{N}_]+").Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToArray();
        }

        internal static DocumentSearchResponse Search(string searchText, SearchParameters parameters)
        {
            foreach (var expired in Scrolls.Where(s => s.Value.Expires < DateTime.UtcNow).ToList())
            {
                Scrolls.TryRemove(expired.Key, out _);
            }

            var response = new DocumentSearchResponse();
            List<SearchResult> hits;
            int position;
            if (!string.IsNullOrEmpty(parameters.ScrollId))
            {
                Scroll scroll;
                if (!Scrolls.TryGetValue(parameters.ScrollId, out scroll))
                {
                    throw new InvalidOperationException("No search context found for scroll id '" + parameters.ScrollId + "'.");
                }

                hits = scroll.Hits;
                position = scroll.Position;
            }
            else
            {
                Index index = Schema();
                ScoringProfile profile = index.ScoringProfiles.FirstOrDefault(p => p.Name == parameters.ScoringProfile);
                List<Term> terms = Parse(searchText ?? string.Empty);
                List<string> fields = parameters.SearchFields.Count > 0 ? parameters.SearchFields.ToList() : index.Fields.Where(f => f.IsSearchable).Select(f => f.Name).ToList();
                List<Func<IDictionary<string, object>, bool>> filter = ParseFilter(parameters.Filter);

                var matches = new List<SearchResult>();
                foreach (IDictionary<string, object> document in Documents().Where(d => filter.All(clause => clause(d))))
                {
                    double? score = Score(document, terms, fields, field => Weight(field, parameters.FieldWeights, profile));
                    if (score.HasValue)
                    {
                        matches.Add(new SearchResult { Document = document, Score = score.Value });
                    }
                }

                hits = matches.OrderByDescending(m => m.Score).ThenBy(m => (string)m.Document["id"], StringComparer.OrdinalIgnoreCase).ToList();
                position = parameters.Skip ?? 0;
                foreach (string facet in parameters.Facets)
                {
                    string name = facet.Split(',')[0];
                    Match count = Regex.Match(facet, @"count:(\d+)");
                    response.Facets[name] = hits.SelectMany(h => Values(h.Document, name)).Where(v => v.Length > 0)
                        .GroupBy(v => v, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                        .Take(count.Success ? int.Parse(count.Groups[1].Value, CultureInfo.InvariantCulture) : 10)
                        .Select(g => new FacetResult { Value = g.Key, Count = g.Count() }).ToList();
                }
            }

            int top = parameters.Top ?? 10;
            response.Results = hits.Skip(position).Take(top).ToList();
            response.Count = hits.Count;
            position += Math.Max(top, 0);

            if (!string.IsNullOrEmpty(parameters.ScrollId))
            {
                Scrolls.TryRemove(parameters.ScrollId, out _);
            }

            if (!string.IsNullOrEmpty(parameters.ScrollTime) && position < hits.Count)
            {
                response.ScrollId = string.IsNullOrEmpty(parameters.ScrollId) ? Guid.NewGuid().ToString("N") : parameters.ScrollId;
                Scrolls[response.ScrollId] = new Scroll { Hits = hits, Position = position, Expires = DateTime.UtcNow + KeepAlive(parameters.ScrollTime) };
            }

            return response;
        }

        private static Field StringField(string name, bool facetable)
        {
            return new Field { Name = name, Type = DataType.String.ToString(), IsSearchable = true, IsFacetable = facetable, IsFilterable = true };
        }

        /// <summary>
        /// The documents: one a tag of the Tag table, and one a saved content, after the queued index messages
        /// (Create, Update, Delete) are applied in the order they were queued.
        /// </summary>
        private static List<IDictionary<string, object>> Documents()
        {
            var documents = new List<IDictionary<string, object>>();
            var contents = new Dictionary<string, IDictionary<string, object>>();
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Runtime"].ConnectionString))
            {
                connection.Open();
                using (var command = new SqlCommand("SELECT TagName, Description, EngUnit, SourceServer FROM Tag ORDER BY TagName", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        documents.Add(new Dictionary<string, object>
                        {
                            ["id"] = reader["TagName"].ToString(),
                            ["type"] = "Tag",
                            ["tagname"] = reader["TagName"].ToString(),
                            ["fqn"] = reader["TagName"].ToString(),
                            ["source"] = reader["SourceServer"].ToString(),
                            ["engunit"] = reader["EngUnit"].ToString(),
                            ["description"] = reader["Description"].ToString(),
                            ["keywords"] = new string[0]
                        });
                    }
                }

                using (var command = new SqlCommand("SELECT IndexingMessage FROM SearchMessage WHERE DocumentType = 'SavedContent' ORDER BY MessageKey", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        foreach (JToken body in JObject.Parse(reader["IndexingMessage"].ToString())["_body"])
                        {
                            string url = (string)body["_id"];
                            if (string.Equals((string)body["_operation"], "Delete", StringComparison.OrdinalIgnoreCase))
                            {
                                contents.Remove(url);
                                continue;
                            }

                            contents[url] = new Dictionary<string, object>
                            {
                                ["id"] = url,
                                ["type"] = "SavedContent",
                                ["contentname"] = (string)body["_fields"]?.FirstOrDefault()?["ContentName"] ?? string.Empty,
                                ["keywords"] = body["_keywords"]?.Type == JTokenType.Array ? body["_keywords"].Select(k => (string)k).ToArray() : new string[0]
                            };
                        }
                    }
                }
            }

            documents.AddRange(contents.Values);
            return documents;
        }

        /// <summary>
        /// Splits the query text into terms: a quoted phrase, a word ending in '*' (a prefix), '*' alone (every
        /// document) or a word; '\' makes the next character plain text.
        /// </summary>
        private static List<Term> Parse(string text)
        {
            var terms = new List<Term>();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                    continue;
                }

                var term = new Term { Phrase = text[i] == '"' };
                var characters = new List<Tuple<char, bool>>();
                i += term.Phrase ? 1 : 0;
                for (; i < text.Length && (term.Phrase ? text[i] != '"' : !char.IsWhiteSpace(text[i])); i++)
                {
                    bool escaped = text[i] == '\\' && i + 1 < text.Length;
                    characters.Add(Tuple.Create(text[escaped ? ++i : i], escaped));
                }

                i++;
                int end = characters.Count;
                while (!term.Phrase && end > 0 && characters[end - 1].Item1 == '*' && !characters[end - 1].Item2)
                {
                    end--;
                }

                term.Prefix = end < characters.Count;
                term.All = term.Prefix && end == 0;
                term.Text = new string(characters.Take(end).Select(c => c.Item1).ToArray());
                term.Tokens = Analyze(term.Text, "standard").ToList();
                terms.Add(term);
            }

            return terms;
        }

        /// <summary>
        /// A document matches when every term matches one of the search fields; its score adds the weight of each
        /// field a term matches ('*' alone counts 1). Null when it does not match.
        /// </summary>
        private static double? Score(IDictionary<string, object> document, List<Term> terms, List<string> fields, Func<string, double> weight)
        {
            double score = 0;
            foreach (Term term in terms)
            {
                if (term.All)
                {
                    score += 1;
                    continue;
                }

                List<string> matched = fields.Where(field => Values(document, field.Replace(".raw", string.Empty)).Any(value => Matches(term, value, field.EndsWith(".raw", StringComparison.Ordinal)))).ToList();
                if (matched.Count == 0)
                {
                    return null;
                }

                score += matched.Sum(field => weight(field.Replace(".raw", string.Empty)));
            }

            return score;
        }

        /// <summary>
        /// A raw (unanalyzed) field matches the whole text exactly; an analyzed field matches when its tokens hold
        /// the term's tokens one after another, the last one as a prefix for a prefix term.
        /// </summary>
        private static bool Matches(Term term, string value, bool raw)
        {
            if (raw)
            {
                return term.Prefix ? value.StartsWith(term.Text, StringComparison.Ordinal) : value == term.Text;
            }

            List<string> tokens = Analyze(value, "standard").ToList();
            int n = term.Tokens.Count;
            for (int start = 0; n > 0 && start + n <= tokens.Count; start++)
            {
                if (term.Tokens.Select((token, k) => k == n - 1 && term.Prefix ? tokens[start + k].StartsWith(token, StringComparison.Ordinal) : tokens[start + k] == token).All(m => m))
                {
                    return true;
                }
            }

            return false;
        }

        private static double Weight(string field, Dictionary<string, double> fieldWeights, ScoringProfile profile)
        {
            double weight;
            if (fieldWeights != null && fieldWeights.TryGetValue(field, out weight))
            {
                return weight;
            }

            return profile != null && profile.TextWeights.Weights.TryGetValue(field, out weight) ? weight : 1;
        }

        private static IEnumerable<string> Values(IDictionary<string, object> document, string field)
        {
            object value;
            if (!document.TryGetValue(field, out value) || value == null)
            {
                return new string[0];
            }

            return value as string[] ?? new[] { (string)value };
        }

        /// <summary>
        /// The filter: clauses joined by "and" (a leading "and" too), each "f eq v", "f ne v" (v a word, 'text'
        /// or null) or "f/any()" (a collection with an item).
        /// </summary>
        private static List<Func<IDictionary<string, object>, bool>> ParseFilter(string filter)
        {
            var clauses = new List<Func<IDictionary<string, object>, bool>>();
            foreach (string clause in Regex.Split(filter ?? string.Empty, @"\s+and\s+", RegexOptions.IgnoreCase).Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                Match any = Regex.Match(clause, @"^(\w+)/any\(\)$");
                Match compare = Regex.Match(clause, @"^(\w+)\s+(eq|ne)\s+(null|'((?:[^']|'')*)'|(\S+))$", RegexOptions.IgnoreCase);
                if (any.Success)
                {
                    clauses.Add(document => Values(document, any.Groups[1].Value).Any());
                }
                else if (compare.Success)
                {
                    string field = compare.Groups[1].Value;
                    bool equal = compare.Groups[2].Value.Equals("eq", StringComparison.OrdinalIgnoreCase);
                    string expected = compare.Groups[4].Success ? compare.Groups[4].Value.Replace("''", "'") : compare.Groups[5].Success ? compare.Groups[5].Value : null;
                    clauses.Add(document =>
                    {
                        object value;
                        document.TryGetValue(field, out value);
                        return (value as string == expected) == equal;
                    });
                }
                else
                {
                    throw new InvalidOperationException("Invalid filter expression '" + clause + "'.");
                }
            }

            return clauses;
        }

        private static TimeSpan KeepAlive(string scrollTime)
        {
            Match time = Regex.Match(scrollTime, @"^(\d+)(ms|s|m|h|d)$");
            double amount = double.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (time.Groups[2].Value)
            {
                case "ms":
                    return TimeSpan.FromMilliseconds(amount);
                case "s":
                    return TimeSpan.FromSeconds(amount);
                case "h":
                    return TimeSpan.FromHours(amount);
                case "d":
                    return TimeSpan.FromDays(amount);
                default:
                    return TimeSpan.FromMinutes(amount);
            }
        }

        private class Term
        {
            public string Text { get; set; }
            public List<string> Tokens { get; set; }
            public bool Phrase { get; set; }
            public bool Prefix { get; set; }
            public bool All { get; set; }
        }

        private class Scroll
        {
            public List<SearchResult> Hits { get; set; }
            public int Position { get; set; }
            public DateTime Expires { get; set; }
        }
    }
}
