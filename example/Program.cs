// The host's part: loads the plug-in as the historian's web host does, then answers one request per line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Controllers;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElleLix.Historian.OData.Example
{
    public static class Program
    {
        /// <summary>
        /// Json.NET reads date strings in request JSON as DateTimeOffset rather than DateTime, so
        /// an offset such as +02:00 is kept where the target is untyped or DateTimeOffset; Parse
        /// applies these settings to every argument.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset };

        public static void Main()
        {
            // Both builders go through the plug-in's V1 and V2 configuration with a fresh
            // HttpConfiguration and null as the third argument, and the entity set names they then
            // hold are printed before any request is read; the V1 builder keys its sets by name,
            // hence .Keys, while the V2 one yields set objects, hence e.Name.
            var v1 = new System.Web.Http.OData.Builder.ODataConventionModelBuilder();
            var v2 = new Microsoft.AspNet.OData.Builder.ODataConventionModelBuilder();
            ProcessRole.Configuration(new HttpConfiguration(), v1, null);
            ProcessRole.ConfigurationV2(new HttpConfiguration(), v2, null);
            Console.WriteLine("V1: " + string.Join(", ", v1.EntitySets.Keys));
            Console.WriteLine("V2: " + string.Join(", ", v2.EntitySets.Select(e => e.Name)));

            string line;
            // Reads until standard input ends; blank lines and lines whose first non-space
            // character is # print nothing, and every other line prints exactly one JSON line.
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                {
                    continue;
                }

                object result;
                try
                {
                    // Handle blocks on repository tasks with .Result, so a fault raised inside a
                    // task arrives here wrapped in an AggregateException.
                    result = Handle(line.Trim());
                }
                catch (AggregateException ex) when (ex.InnerException is HttpResponseException http)
                {
                    // An HttpResponseException from inside a task is reported by status code
                    // alone, which Json.NET writes as a number, e.g. {"StatusCode":404}; one
                    // thrown outside a task is not wrapped and falls to the handler below.
                    result = new { http.Response.StatusCode };
                }
                catch (Exception ex)
                {
                    // Only one level of wrapping is removed, so a task fault prints its
                    // AggregateException's first inner message; "alice Foo" gives
                    // {"Error":"Unknown entity set 'Foo'."}, and a line with no entity set word
                    // fails on parts[1] and is reported the same way.
                    result = new { Error = (ex.InnerException ?? ex).Message };
                }

                Console.WriteLine(JsonConvert.SerializeObject(result));
            }
        }

        /// <summary>
        /// Runs one request: "user[+admin] EntitySet[/action] [key or JSON]".
        /// </summary>
        public static object Handle(string line)
        {
            // At most three parts, so a JSON argument keeps its inner spaces while extra spaces
            // between the first words are dropped: "alice  Tags {\"Filter\": \"x\"}" gives alice,
            // Tags and the whole JSON.
            string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // "alice+admin" gives ["alice","admin"]; a part equal to admin puts the principal in
            // the aaAdministrators role, otherwise it has no roles.
            string[] user = parts[0].Split('+');
            // "Tags/count" gives set Tags and action count; segments after the second are ignored.
            string[] set = parts[1].Split('/');
            string argument = parts.Length > 2 ? parts[2].Trim() : string.Empty;
            string action = set.Length > 1 ? set[1] : string.Empty;

            IPrincipal principal = new GenericPrincipal(new GenericIdentity(user[0]), user.Contains("admin") ? new[] { "aaAdministrators" } : new string[0]);
            // The same principal goes to each factory call and onto the thread, where
            // SqlConnection.Open reads it, so SUSER_SNAME() in the database's SQL names this user.
            Thread.CurrentPrincipal = principal;

            // Inside this namespace ODataControllerBase resolves to the V1 base in
            // ElleLix.Historian.OData, not the ODataV2 one; its factories stay null until
            // Initialize sets them, and a null factory makes each request report a
            // NullReferenceException message.
            IRepositoryFactory factory = ODataControllerBase.RepositoryFactory;
            switch (set[0])
            {
                case "TagProperties":
                    // Action and argument are ignored here.
                    return factory.GetTagExtendedPropertiesRepositoryAsync(principal).Result.GetTenantTagExtendedPropertiesAsync().Result;
                case "Tags":
                    var tags = factory.GetTagRepositoryAsync(principal).Result;
                    var tagRequest = Parse<TagRepositoryRequest>(argument);
                    // The argument is a TagRepositoryRequest in JSON (empty means defaults);
                    // "count" returns only the number matching its Filter, any other action
                    // returns one call's Items with no skip-token handling.
                    return action == "count" ? tags.GetTagCountAsync(tagRequest.Filter).Result : (object)tags.GetAllTags(tagRequest).Items;
                case "TagGroups":
                    var groups = factory.GetTagGroupRepositoryAsync(principal).Result;
                    if (action == "children")
                    {
                        // Here the argument is not JSON: it is passed as typed as GetAll's filter
                        // string.
                        return groups.GetAll(argument);
                    }

                    // With no action, a non-empty argument is taken as a group id and an empty one
                    // lists every group.
                    return argument.Length > 0 ? (object)groups.GetTagGroupByIdAsync(argument).Result : groups.GetAll();
                case "SystemParameters":
                    // The action is the port, as in "SystemParameters/1433"; no action passes -1,
                    // and a non-numeric one makes int.Parse throw, reported as an Error line.
                    var parameters = factory.GetSystemParameterRepositoryAsync(principal, action.Length > 0 ? int.Parse(action) : -1).Result;
                    return argument.Length > 0 ? (object)parameters.GetSystemParameterByNameAsync(argument).Result : parameters.GetAll();
                case "ProcessValues":
                    // The argument is read twice: Page takes SkipTokenId from it and the lambda
                    // deserializes it as the query, where Json.NET by default ignores members the
                    // type lacks.
                    return Page(argument, skipToken => factory.GetProcessValueRepositoryAsync(principal).Result.GetValues(Parse<HistorianQueryParameter>(argument), skipToken));
                case "Summary":
                    // This repository takes no skip token, so Page still consumes a cached token
                    // here but does not pass it on.
                    return Page(argument, skipToken => factory.GetSummaryRepositoryAsync(principal).Result.GetValues(Parse<SummaryQueryParameter>(argument)));
                case "AnalogSummary":
                    return Page(argument, skipToken => factory.GetAnalogSummaryRepositoryAsync(principal).Result.GetValues(Parse<SummaryQueryParameter>(argument), skipToken));
                case "StateSummary":
                    return Page(argument, skipToken => factory.GetStateSummaryRepositoryAsync(principal).Result.GetValues(Parse<SummaryQueryParameter>(argument), skipToken));
                case "TagSuggest":
                    return Page(argument, skipToken => factory.GetSearchServiceRepositoryAsync(principal).Result.GetSuggestDocuments(Parse<TagSuggestQueryParameters>(argument)));
                case "TagSearch":
                    // Parsed once, outside the lambda, so the lambda can set its SkipToken before
                    // the search runs.
                    var search = Parse<TagSearchQueryParameters>(argument);
                    return Page(argument, skipToken =>
                    {
                        // A cached token overrides the JSON's SkipToken: a stored "abc123" becomes
                        // {ScrollId: "abc123"} in Page and then search.SkipToken = "abc123"; with
                        // no SkipTokenId the JSON's own value stays.
                        search.SkipToken = skipToken == null ? search.SkipToken : (string)skipToken["ScrollId"];
                        return factory.GetSearchServiceRepositoryAsync(principal).Result.GetSearchDocuments(search);
                    });
                case "Comments":
                    var comments = factory.GetCommentRepositoryAsync(principal).Result;
                    // upsert takes a JSON array of comments, delete a JSON array of ids, count
                    // ignores the argument; any other action falls through to the read below.
                    switch (action)
                    {
                        case "upsert":
                            return comments.UpsertAsync(Parse<List<Comment>>(argument), CancellationToken.None).Result;
                        case "delete":
                            return comments.DeleteCommentsAsync(Parse<List<string>>(argument), CancellationToken.None).Result;
                        case "count":
                            return comments.GetCommentCountAsync().Result;
                    }

                    // An argument starting with { is a query whose Items are returned (null if
                    // GetComments gives null); anything else, including an empty argument, is
                    // looked up as a comment id.
                    return argument.StartsWith("{") ? (object)comments.GetComments(Parse<CommentQueryParameter>(argument)).Result?.Items : comments.GetCommentByIdAsync(argument, CancellationToken.None).Result;
                case "Contents":
                    var contents = factory.GetContentRepositoryAsync(principal).Result;
                    switch (action)
                    {
                        case "upsert":
                            var content = Parse<Content>(argument);
                            // Whatever Json.NET put in DynamicProperties is re-read as a JObject
                            // and rebuilt by ToDictionary, so nested objects reach UpsertAsync as
                            // dictionaries and scalars as CLR values rather than Json.NET tokens.
                            content.DynamicProperties = ToDictionary(JObject.FromObject(content.DynamicProperties));
                            return contents.UpsertAsync(content, CancellationToken.None).Result;
                        case "delete":
                            return contents.DeleteAsync(Parse<List<string>>(argument), CancellationToken.None).Result;
                    }

                    // No action, or any action other than upsert and delete, runs a contents query
                    // built from the argument.
                    return contents.GetContentsAsync(Parse<ContentQueryParameter>(argument)).Result.Items;
                default:
                    throw new ArgumentException("Unknown entity set '" + set[0] + "'.");
            }
        }

        /// <summary>
        /// Runs a paged request: the skip token named by "SkipTokenId" is taken from the cache, and the one the
        /// repository returns is kept there under a new id.
        /// </summary>
        private static object Page<T>(string argument, Func<IDictionary<string, object>, Task<RepositoryResponse<T>>> get)
        {
            // Every paged entity set goes through this one cache.
            var cache = ODataControllerBase.CacheFactory.GetSkipTokenCache();
            // An empty argument counts as {}; an argument that is not a JSON object, such as a
            // bare id, makes JObject.Parse throw.
            string previousId = (string)JObject.Parse(argument.Length > 0 ? argument : "{}")["SkipTokenId"];
            IDictionary<string, object> skipToken = null;
            if (!string.IsNullOrEmpty(previousId))
            {
                string stored = cache.RetrieveSkipToken(previousId);
                // The id is removed as soon as it is read, so each SkipTokenId continues a query
                // once; the next page comes with a fresh id.
                cache.RemoveSkipToken(previousId);
                // A stored value starting with { is rebuilt as a dictionary (nested values stay
                // Json.NET tokens, integers come back as long); any other value is taken as a
                // scroll id and wrapped as {ScrollId: value}, which the TagSearch lambda reads.
                skipToken = stored.StartsWith("{") ? JsonConvert.DeserializeObject<Dictionary<string, object>>(stored) : new Dictionary<string, object> { ["ScrollId"] = stored };
            }

            RepositoryResponse<T> response = get(skipToken).Result;
            string token = response.Headers?["SkipToken"];
            string nextId = null;
            // Only a non-empty SkipToken header gets an id; otherwise SkipTokenId stays null,
            // which marks the last page.
            if (!string.IsNullOrEmpty(token))
            {
                // "N" gives 32 hex digits with no hyphens; the raw token stays in the cache and
                // only this id reaches the caller.
                nextId = Guid.NewGuid().ToString("N");
                cache.StoreSkipToken(nextId, token);
            }

            // To fetch the following page, the caller repeats the same JSON with this id added as
            // "SkipTokenId".
            return new { response.Count, response.Items, SkipTokenId = nextId, LicenseViolation = response.Headers?["LicenseViolation"] };
        }

        private static T Parse<T>(string json)
        {
            // An empty argument is read as {}, which gives a default object for class types but
            // throws for the List types used by upsert and delete, since Json.NET will not read an
            // object into a list.
            return JsonConvert.DeserializeObject<T>(json.Length > 0 ? json : "{}", Settings);
        }

        /// <summary>
        /// Gives nested JSON objects as dictionaries, as the web host's model binding does.
        /// </summary>
        private static Dictionary<string, object> ToDictionary(JObject json)
        {
            // Arrays stay JArray and a JSON null becomes null: {"a":{"b":1},"c":[2]} gives a → {b:
            // 1L} and c → JArray [2].
            return json.Properties().ToDictionary(p => p.Name, p => p.Value is JObject inner ? ToDictionary(inner) : p.Value is JValue value ? value.Value : (object)p.Value);
        }
    }
}
