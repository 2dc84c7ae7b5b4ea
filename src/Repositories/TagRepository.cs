namespace ElleLix.Historian.OData.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    /// <summary>
    /// This class does CRUD operations on Tag entity.
    /// </summary>
    public class TagRepository : ITagRepository
    {
        /// <summary>
        /// One session id is shared by every instance and thread. The static constructor creates
        /// it, and it is replaced after a security error. Calls use sessionId.ToString(), so they
        /// rely on CreateSession having filled it.
        /// </summary>
        private static ValueType sessionId = null;

        /// <summary>
        /// One proxy is shared by all instances.
        /// </summary>
        private static MetadataServerProxy _metadataServerProxy;

        /// <summary>
        /// Each pattern recognises one OData form of a description or tag type filter.
        /// ParseDescriptionFilter cuts the value out by fixed character counts, so these spellings
        /// and those counts must change together.
        /// </summary>
        private static readonly Regex substringoftoupperPattern = new Regex("substringof[(]'+[\\w-\\W]*',toupper[(]Description[)][)]");
        private static readonly Regex substringofPattern = new Regex("substringof[(]'+[\\w-\\W]*',Description[)]");
        private static readonly Regex containstoupperPattern = new Regex("contains[(]toupper[(]Description[)],'+[\\w-\\W]*'[)]");
        private static readonly Regex containsPattern = new Regex("contains[(]Description,'+[\\w-\\W]*'[)]");
        private static readonly Regex descriptioneqPattern = new Regex("Description+[\\s]+eq[\\s]'+[\\w-\\W]*'");
        private static readonly Regex tagtypeeqPattern = new Regex("TagType+[\\s]+eq[\\s]'+[a-zA-Z]*'");
        private static readonly Regex descriptiontoupperPattern = new Regex("toupper[(]Description[)]+[\\s]+eq[\\s]'+[\\w-\\W]*'");

        /// <summary>
        /// Tokenises a filter. A quoted string, with single or double quotes and allowing backslash
        /// escapes, is one token; otherwise any run of non-whitespace is a token. Description eq 'a
        /// b' gives three tokens: Description, eq and 'a b'.
        /// </summary>
        private static readonly Regex wordMatchRegex = new Regex("([\"'])(?:(?=(\\\\?))\\2.)*?\\1|[^\\s]+");

        private const string FQN = "FQN";
        /// <summary>
        /// "tagname eq" is 10 characters; GetModifiedFilter cuts exactly that many.
        /// </summary>
        private const string TAGNAMEEQ = "tagname eq";
        /// <summary>
        /// "startswith" is 10 characters; GetModifiedFilter cuts 11 so the opening parenthesis goes
        /// too.
        /// </summary>
        private const string STARTSWITH = "startswith";
        private const string TAGNAME = "TagName";
        private const string DESCRIPTION = "description";
        private const string ANDOPERATOR = "AND";
        private const string LIKEOPERATOR = "LIKE";

        /// <summary>
        /// Always empty, because only the constructor sets it.
        /// </summary>
        private readonly string _namespace;

        private bool _disposed;
        /// <summary>
        /// Per-instance caches, filled from system parameters on first use.
        /// </summary>
        private string _defaultInterpolationTypeInteger;
        private string _defaultInterpolationTypeReal;

        // <summary>
        // Initializes static members of the <see cref="TagRepository"/> class.
        // </summary>
        static TagRepository()
        {
            // Runs once per application domain before first use; the session it opens is shared by
            // every instance.
            _metadataServerProxy = new MetadataServerProxy(string.Empty, string.Empty, string.Empty, false);
            HistorianAccessError err = null;
            _metadataServerProxy.CreateSession("OWINHOST", 60, ref sessionId, ref err);
        }

        // <summary>
        // Initializes a new instance of the <see cref="TagRepository"/> class.
        // </summary>
        internal TagRepository()
        {
            _namespace = string.Empty;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="TagRepository"/> class.
        /// </summary>
        ~TagRepository()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Gets or Sets RepositoryFactory
        /// </summary>
        internal RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// Returns all Tags.
        /// </summary>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <param name="skipToken">Id of the last retrieved Tag.</param>
        /// <returns>List of Tags read from the repository.</returns>
        public IEnumerable<Tag> GetAll(string filter = null, string skipToken = null)
        {
            return this.GetAllTags(filter, skipToken);
        }

        /// <summary>
        /// Returns all Tags. Used for ODataController
        /// </summary>
        /// <param name="cancellationToken">cancellation Token</param>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <param name="skipToken">Id of the last retrieved Tag.</param>
        /// <returns>List of Tags read from the repository.</returns>
        public IEnumerable<Tag> GetAll(CancellationToken cancellationToken, string filter = null, string skipToken = null)
        {
            return this.GetAllTags(cancellationToken, filter, skipToken);
        }

        /// <summary>
        /// Returns all Tags.
        /// </summary>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <param name="skipToken">Id of the last retrieved Tag.</param>
        /// <param name="top">Specifies the number of items to be returned.</param>
        /// <param name="skip">Specifies the number of items to be skipped.</param>
        /// <param name="key">Specifies the key of the dataset to be returned.</param>
        /// <returns>List of Tags read from the repository.</returns>
        public IEnumerable<Tag> GetAllTags(string filter = null, string skipToken = null, int top = 0, int skip = 0, string key = null)
        {
            var ctSource = new CancellationTokenSource();
            return this.GetAllTags(ctSource.Token, filter, skipToken, top, skip, key);
        }

        /// <summary>
        /// Returns all Tags.
        /// This method called by ODataController
        /// </summary>
        /// <param name="cancellationToken">cancellation Token</param>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <param name="skipToken">Id of the last retrieved Tag.</param>
        /// <param name="top">Specifies the number of items to be returned.</param>
        /// <param name="skip">Specifies the number of items to be skipped.</param>
        /// <param name="key">Specifies the key of the dataset to be returned.</param>
        /// <returns>List of Tags read from the repository.</returns>
        public IEnumerable<Tag> GetAllTags(CancellationToken cancellationToken, string filter = null, string skipToken = null, int top = 0, int skip = 0, string key = null)
        {
            return this.InternalGetAllTags(cancellationToken, filter, skipToken, top, skip, key);
        }

        /// <summary>
        /// Gets the tags.
        /// </summary>
        /// <param name="request">The tag request to get.</param>
        /// <returns>List of Tags read from the repository.</returns>
        public RepositoryResponse<Tag> GetAllTags(TagRepositoryRequest request)
        {
            // Selection order: fully qualified names first, then tag ids. The filtered query runs
            // only when both are missing or empty.
            IEnumerable<Tag> response = new List<Tag>();

            if (request.FullyQualifiedNames != null && request.FullyQualifiedNames.Count() > 0)
            {
                // AllVersions is honoured only on the name path.
                if (request.AllVersions)
                {
                    response = this.GetAllTagVersions(request);
                }
                else
                {
                    response = this.GetTagByFullyQualifiedNames(request.FullyQualifiedNames, request.IncludeExtendedProperties);
                }
            }
            else if (request.TagIds != null && request.TagIds.Count() > 0)
            {
                response = this.GetTagByIds(request.TagIds);
            }
            else
            {
                if (request.Count)
                {
                    // A count request must not be capped by paging, so Top becomes 2147483646, one
                    // less than int.MaxValue.
                    request.Top = 2147483646;
                }

                response = this.InternalGetAllTags(
                    request.RequestCancellationToken,
                    request.Filter,
                    request.SkipToken, 
                    request.Top, 
                    request.Skip, 
                    request.Key,
                    request.IncludeExtendedProperties);
            }

            // The count is always 0, and no headers are returned.
            var headers = new NameValueCollection();
            return new RepositoryResponse<Tag>(response, 0, headers);
        }
        
        /// <summary>
        /// Returns all Tags.
        /// </summary>
        /// <param name="cancellationToken">cancellation Token</param>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <param name="skipToken">Id of the last retrieved Tag.</param>
        /// <param name="skip">Specifies the number of items to be skipped.</param>
        /// <param name="key">Specifies the key of the dataset to be returned.</param>
        /// <returns>List of Tags read from the repository.</returns>
        private IEnumerable<Tag> InternalGetAllTags(CancellationToken cancellationToken, string filter = null, string skipToken = null, int top = 0, int skip = 0, string key = null, bool includeExtendedProperties = false)
        {
            // Without a filter, skip is folded into the SQL skip token: skipToken "100" with skip
            // 20 becomes "120", and a null token counts as 0. With a filter, top is widened so
            // skip can be applied after in-memory filtering: top 50 with skip 20 reads 70 names,
            // and top 0 stays unlimited. A non-numeric token throws FormatException.
            if (string.IsNullOrWhiteSpace(filter))
            {
                // Without filter we apply skipToken
                skipToken = (Convert.ToInt32(skipToken) + skip).ToString();
            }
            else
            {
                // With a filter we apply ugly 'top' and postpone applying skip/skipToken
                // until we have finished filtering.                
                top = top == 0 ? 0 : top + skip;
                // Normalises the token, so null becomes "0".
                skipToken = Convert.ToInt32(skipToken).ToString();
            }

            string modifiedFilter = string.Empty;
            // Only single-value "tagname eq" and "startswith" filters become SQL. Any other filter
            // leaves this empty and is evaluated in memory.
            modifiedFilter = GetModifiedFilter(filter, modifiedFilter);
            // BuildQuery may append the group restriction to modifiedFilter through ref.
            string query = this.BuildQuery(skipToken, key, ref modifiedFilter);

            if (query == null)
            {
                // A null query means the key could not be parsed; the result is empty rather than
                // an error.
                return new Tag[] { };
            }

            HistorianAccessError err = null;
            List<HistorianTag> tagBuffer = new List<HistorianTag>();

            // Empty account and password; InitializeMetadataNamespace copies them into the
            // namespace.
            Tuple<string, string> connectionInfo = new Tuple<string, string>(string.Empty, string.Empty);
            string preparedFilter = filter ?? string.Empty;

            string descriptionLike = null;
            string descriptionEquals = null;
            string descriptionContains = null;
            bool descriptionToUpper = false;
            string tagTypeEquals = null;

            // The same parts drive the description checks here and the FQN checks in GetTagNames.
            var filterParts = SplitFilter(preparedFilter);

            if (ParseDescriptionFilter(filterParts, out descriptionLike, out descriptionEquals, out descriptionContains, out descriptionToUpper, out tagTypeEquals))
            {
                // Description and tag type criteria apply only after metadata is loaded, so the
                // SQL name read is uncapped. A cap here would cut the list before those criteria
                // drop tags.
                top = 2147483646;
            }

            // ToList reads all names now. This closes the connection before the metadata call and
            // lets the list feed both the property task and the name collection.
            List<string> tagNamesList = this.GetTagNames(cancellationToken, query, filterParts, top).ToList();
            StringCollection tagNames = new StringCollection();

            // Populate the string collection
            foreach (string tagName in tagNamesList)
            {
                // Any doubled single quote is collapsed before names go to the metadata server,
                // e.g. A''B becomes A'B.
                tagNames.Add(tagName.Replace("''", "'"));
            }

            Task<List<Models.TagExtendedProperty>> antecedent = null;
            // Extended properties load on the thread pool while metadata is fetched. With no names
            // there is nothing to look up.
            if (includeExtendedProperties && tagNamesList.Any())
            {
                // start task to retrieve extended properties
                antecedent = Task.Run<List<Models.TagExtendedProperty>>(() => this.GetExtendedProperties(tagNamesList));
            }

            MetadataNamespace nameSpace = this.InitializeMetadataNamespace(connectionInfo);
            try
            {
                bool retry = true;
                // A security error gets exactly one retry with a fresh session. A second failure,
                // or any other error, goes to ThrowQueryErrorException; if that returns, break
                // leaves tagBuffer as it is. An empty name list skips the call and leaves
                // tagBuffer empty.
                while (tagNames.Count > 0 && !_metadataServerProxy.GetActiveTagMetadataByTagnames(sessionId.ToString(), nameSpace, tagNames, ref tagBuffer, ref err))
                {
                    if (err.ErrorCode == HistorianAccessError.ErrorValue.ErrSecurity && retry)
                    {
                        _metadataServerProxy.CreateSession("OWINHOST", 60, ref sessionId, ref err);
                        retry = false;
                    }
                    else
                    {
                        Helper.ThrowQueryErrorException("GetActiveTagMetadataByTagnames", err, string.Join(",", tagNames.Cast<string>()), Helper.IsArgumentError(err));
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            IEnumerable<Models.TagExtendedProperty> extendedProperties = null;
            // Waiting only after the metadata call lets both run at the same time. A failure
            // inside the task surfaces from Wait as an AggregateException.
            if (antecedent != null)
            {
                // wait until we have the properties
                antecedent.Wait();
                extendedProperties = antecedent.Result;
            }

            // ConvertToTags is lazy, so the description, tag type and skip filters run as the
            // caller enumerates.
            return this.ConvertToTags(cancellationToken, tagBuffer, descriptionLike, descriptionEquals, descriptionContains, descriptionToUpper, tagTypeEquals, skip, filter, extendedProperties);
        }

        /// <summary>
        /// Updates the modified filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="modifiedFilter">The modified filter.</param>
        /// <returns>System.String.</returns>
        private static string GetModifiedFilter(string filter, string modifiedFilter)
        {
            if (filter != null)
            {
                // Substring(10) drops "tagname eq", so "TagName eq 'Pump1'" leaves 'Pump1' after
                // Trim.
                if (filter.StartsWith(TAGNAMEEQ, StringComparison.InvariantCultureIgnoreCase))
                {
                    string subFilter = filter.Substring(10).Trim();

                    // Only a single-token operand becomes SQL. A value with spaces, or a compound
                    // filter such as "tagname eq 'A' and ...", yields no fragment.
                    if (!subFilter.Contains(' '))
                    {
                        // Surrounding quotes are removed only when both are present. The length
                        // check keeps a lone quote from giving a negative length.
                        string tagNameValue = subFilter.Length >= 2 && subFilter.StartsWith("'") && subFilter.EndsWith("'")
                            ? subFilter.Substring(1, subFilter.Length - 2)
                            : subFilter;

                        // 'Pump1' becomes " AND TagName = 'Pump1' ".
                        modifiedFilter = $@" {ANDOPERATOR} {TAGNAME} = '{EscapeSqlStringContent(tagNameValue)}' ";
                    }
                }
                else if (filter.StartsWith(STARTSWITH, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Substring(11) drops "startswith(", so "startswith(FQN,'Re')" leaves
                    // FQN,'Re').
                    string subFilter = filter.Substring(11).Trim();
                    if (subFilter.Contains(',') && subFilter.Contains("'"))
                    {
                        // The property name is the text before the first comma, compared without
                        // case. FQN and TagName both filter the TagName column.
                        string propertyName = subFilter.Substring(0, subFilter.IndexOf(','));
                        if (string.Compare(propertyName, FQN, true) == 0)
                        {
                            modifiedFilter = GetFilter(subFilter, TAGNAME);
                        }
                        else if (string.Compare(propertyName, DESCRIPTION, true) == 0)
                        {
                            modifiedFilter = GetFilter(subFilter, DESCRIPTION);
                        }
                        else if (string.Compare(propertyName, TAGNAME, true) == 0)
                        {
                            modifiedFilter = GetFilter(subFilter, TAGNAME);
                        }
                    }
                }
            }

            return modifiedFilter;
        }

        /// <summary>
        /// Gets the filter.
        /// </summary>
        /// <param name="subFilter">The sub filter.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>System.String.</returns>
        private static string GetFilter(string subFilter, string columnName)
        {
            int firstQuote = subFilter.IndexOf("\'");
            int lastQuote = subFilter.LastIndexOf("\'");
            // Takes the text between the first and last quote: FQN,'Re') gives Re, so the fragment
            // is "AND TagName LIKE 'Re%' ". With a single quote, the length is clamped to 0 and
            // the prefix is empty. A % or _ inside the value keeps its LIKE meaning.
            string filterByColumn = subFilter.Substring(firstQuote + 1, Math.Max(0, lastQuote - firstQuote - 1));

            return $@"{ANDOPERATOR} {columnName} {LIKEOPERATOR} '{EscapeSqlStringContent(filterByColumn)}%' ";
        }

        /// <summary>
        /// Converts the content of an OData string literal into the content of a SQL string literal.
        /// </summary>
        /// <param name="value">The literal content.</param>
        /// <returns>System.String.</returns>
        private static string EscapeSqlStringContent(string value)
        {
            // Collapses OData-doubled quotes first, then doubles every quote for SQL, so both O''K
            // and O'K become O''K.
            return value.Replace("''", "'").Replace("'", "''");
        }

        /// <summary>
        /// Gets the extended properties.
        /// </summary>
        /// <param name="tagNames">Tag list to retrieve properties for</param>
        /// <returns>List of extended properties.</returns>
        private List<Models.TagExtendedProperty> GetExtendedProperties(IEnumerable<string> tagNames)
        {
            var extendedProperties = new List<Models.TagExtendedProperty>();
            
            // Names are joined with ',' between them, and the resource query supplies the outer
            // quotes: A and B'C give A','B''C.
            string tagNamesString = string.Join("','", tagNames.Select(s => s.Contains("'") ? s.Replace("'", "''") : s));
            string query = string.Format(Properties.Resources.SelectExtendedPropertiesQuery, tagNamesString);
            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");
            using (SqlConnection con = new SqlConnection(DatabaseHelper.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    con.Open();
                    // 0 means no command timeout.
                    cmd.CommandTimeout = 0;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Models.TagExtendedProperty p = new Models.TagExtendedProperty();
                            // Columns are read by name: TagName, PropertyName and PropertyValue.
                            p.FullyQualifiedName = rdr[TAGNAME].ToString();
                            p.PropertyName = rdr["PropertyName"].ToString();
                            p.Text = rdr["PropertyValue"].ToString();
                            // The text is always kept; Value is also set when the text parses as a
                            // number.
                            p.Value = GetDoubleValue(p.Text);
                            extendedProperties.Add(p);
                        }
                    }
                }

                con.Close();
            }

            return extendedProperties;
        }

        /// <summary>
        /// Gets the double value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Actual value or NULL</returns>
        private static double? GetDoubleValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            double x;

            // TryParse uses the current culture and allows thousands separators, so "1,000" gives
            // 1000 under en-US.
            if (double.TryParse(value, out x))
            {
                return x;
            }

            return null;
        }

        /// <summary>
        /// Splits the filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>A collection of Split filter objects</returns>
        private static string[] SplitFilter(string filter)
        {
            // Splits on the keywords or, and, not in any case, and drops them. FQN eq 'A' and
            // Description eq 'x y' gives "FQN eq 'A'" and "Description eq 'x y'". Quoted text is
            // one token, so 'rock and roll' is not split. Tokens are rejoined with single spaces,
            // which the fixed offsets in the parsers rely on.
            List<string> conditionKeywords = new List<string>() { "or", "and", "not" };

            Match wordMatch = wordMatchRegex.Match(filter);
            List<string> filterParts = new List<string>();

            var subFilter = new StringBuilder();

            while (wordMatch.Success)
            {
                if (conditionKeywords.Find(x => x.Equals(wordMatch.Value.Trim(), StringComparison.OrdinalIgnoreCase)) == null)
                {
                    subFilter.Append(wordMatch.Value);
                    subFilter.Append(" ");
                }
                else
                {
                    // A leading keyword, or two keywords in a row, adds no empty part.
                    if (!string.IsNullOrEmpty(subFilter.ToString().Trim()))
                    {
                        filterParts.Add(subFilter.ToString().Trim());
                        subFilter.Clear();
                    }
                }

                wordMatch = wordMatch.NextMatch();
            }

            if (!string.IsNullOrEmpty(subFilter.ToString().Trim()))
            {
                filterParts.Add(subFilter.ToString().Trim());
            }

            return filterParts.ToArray();
        }

        /// <summary>
        /// Parses the description filter.
        /// </summary>
        /// <param name="parts">The parts.</param>
        /// <param name="descriptionLike">The description like.</param>
        /// <param name="descriptionEquals">The description equals.</param>
        /// <param name="descriptionContains">The description contains.</param>
        /// <param name="descriptionToUpper">if set to <c>true</c> [description to upper].</param>
        /// <param name="tagTypeEquals">The tag type equals.</param>
        /// <returns><c>true</c> if a description or tag type filter was found, <c>false</c> otherwise</returns>
        private static bool ParseDescriptionFilter(string[] parts, out string descriptionLike, out string descriptionEquals, out string descriptionContains, out bool descriptionToUpper, out string tagTypeEquals)
        {
            // The offsets are the lengths of the fixed text around the value. "substringof('" is
            // 13 characters and "',Description)" is 14, so 27 in all. "contains(Description,'" is
            // 22 and "')" is 2. "Description eq '" is 16, plus 1 for the closing quote. Each part
            // must match these spellings with single spaces. When several parts set the same
            // output, the last one wins.
            bool filterFound = false;

            descriptionLike = null;
            descriptionEquals = null;
            descriptionContains = null;
            descriptionToUpper = false;
            tagTypeEquals = null;

            foreach (string part in parts)
            {
                if (substringofPattern.IsMatch(part))
                {
                    filterFound = true;
                    descriptionLike = part.Substring(13, part.Length - 27);
                    continue;
                }

                if (substringoftoupperPattern.IsMatch(part))
                {
                    filterFound = true;
                    // "',toupper(Description))" is 23 characters, so 13 + 23 = 36.
                    descriptionLike = part.Substring(13, part.Length - 36);
                    descriptionToUpper = true;
                    continue;
                }

                if (containsPattern.IsMatch(part))
                {
                    filterFound = true;
                    descriptionContains = part.Substring(22, part.Length - 24);
                    continue;
                }

                if (containstoupperPattern.IsMatch(part))
                {
                    filterFound = true;
                    // "contains(toupper(Description),'" is 31 characters.
                    descriptionContains = part.Substring(31, part.Length - 33);
                    descriptionToUpper = true;
                    continue;
                }

                if (descriptioneqPattern.IsMatch(part))
                {
                    filterFound = true;
                    descriptionEquals = part.Substring(16, part.Length - 17);
                    continue;
                }

                if (descriptiontoupperPattern.IsMatch(part))
                {
                    filterFound = true;
                    // "toupper(Description) eq '" is 25 characters.
                    descriptionEquals = part.Substring(25, part.Length - 26);
                    descriptionToUpper = true;
                    continue;
                }

                if (tagtypeeqPattern.IsMatch(part))
                {
                    filterFound = true;
                    // "TagType eq '" is 12 characters, e.g. TagType eq 'Analog' yields Analog.
                    tagTypeEquals = part.Substring(12, part.Length - 13);
                }
            }

            return filterFound;
        }

        /// <summary>
        /// Builds the query.
        /// </summary>
        /// <param name="skipToken">The skip token.</param>
        /// <param name="key">The key.</param>
        /// <param name="modifiedFilter">The modified filter.</param>
        /// <returns>A string query</returns>
        private string BuildQuery(string skipToken, string key, ref string modifiedFilter)
        {
            string query = null;
            // Without a key, the template takes {0} the skip token and {1} the filter fragment. A
            // group template takes them the other way round: {0} the fragment and {1} the token.
            if (key == null)
            {
                query = string.Format(Properties.Resources.TagsQueryString, skipToken == null ? "0" : skipToken, modifiedFilter);
            }
            else
            {
                var result = this.GetTagsQueryStringAndGroupID(key);
                if (result != null && !string.IsNullOrWhiteSpace(result.Item1))
                {
                    // The group restriction is joined with " and ", so an empty fragment gives "
                    // and b.NameKey in (...)".
                    modifiedFilter = $@"{modifiedFilter} and {result.Item1}";
                }

                // When the key is rejected, query stays null and the caller returns no tags.
                if (result != null && !string.IsNullOrWhiteSpace(result.Item2))
                {
                    query = string.Format(result.Item2, modifiedFilter, skipToken == null ? "0" : skipToken);
                }
            }

            return query;
        }

        /// <summary>
        /// Gets the tags query string and group identifier.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>A tuple containing a query string and a group id.</returns>
        private Tuple<string, string> GetTagsQueryStringAndGroupID(string key)
        {
            // Item1 is the where clause and Item2 the query template. Key "1000-42" selects public
            // groups and "2000-42" private ones; these are the prefixes TagGroupRepository gives
            // its group ids.
            string[] keyAndValue = key.Split(new char[] { '-' });
            if (keyAndValue.Length != 2)
            {
                return null;
            }

            string finalQueryString = null;
            string groupString = null;
            string whereClause = null;

            if (keyAndValue[0] == "1000")
            {
                finalQueryString = Properties.Resources.PublicGroupTagsQueryString;
                groupString = keyAndValue[1];
                whereClause = "b.NameKey in (SELECT item from dbo.faaPublicNameKeySelect({0}))";
            }

            if (keyAndValue[0] == "2000")
            {
                finalQueryString = Properties.Resources.PrivateGroupTagsQueryString;
                groupString = keyAndValue[1];
                whereClause = "b.NameKey in (SELECT item from dbo.faaPrivateNameKeySelect({0}))";
            }

            int groupInt;
            // The id must parse as int, and the parsed number, not the raw text, goes into the
            // clause: "1000-42" gives faaPublicNameKeySelect(42). Any other prefix leaves
            // groupString null and returns null.
            if (groupString != null && int.TryParse(groupString, out groupInt))
            {
                whereClause = string.Format(whereClause, groupInt);
                return Tuple.Create<string, string>(whereClause, finalQueryString);
            }

            return null;
        }

        /// <summary>
        /// Gets the count of Tags.
        /// </summary>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <returns>The count of Tags.</returns>
        public Task<int> GetTagCountAsync(string filter = null)
        {
            var ctSource = new CancellationTokenSource();
            return this.GetTagCountAsync(ctSource.Token, filter);
        }

        /// <summary>
        /// Gets the count of Tags.
        /// </summary>
        /// <param name="cancellationToken">cancellation Token</param>
        /// <param name="filter">Filter to be used to restrict the result</param>
        /// <returns>The count of Tags.</returns>
        public Task<int> GetTagCountAsync(CancellationToken cancellationToken, string filter = null)
        {
            // Counting enumerates the full uncapped result of GetAll, so it costs as much as
            // reading every tag.
            return Task.FromResult(this.GetAll(cancellationToken, filter).Count());
        }

        /// <summary>
        /// Gets Tag metrics by namespace.
        /// </summary>
        /// <returns>
        /// The metrics of Tags.
        /// </returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<Models.TagMetrics> GetTagMetricsByNamespaceAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the tag by full qualified names.
        /// </summary>
        /// <param name="fullyQualifiedName">The fully qualified name.</param>
        /// <param name="includeExtendedProperties">if set to <c>true</c> [include extended properties].</param>
        /// <returns>HRESULT or records</returns>
        public Task<Models.Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties = false)
        {
            return Task.FromResult(this.GetTagByFullyQualifiedNames(new List<string>() { fullyQualifiedName }, includeExtendedProperties).FirstOrDefault());
        }

         /// <summary>
         /// Gets the tag by full qualified names.
         /// </summary>
         /// <param name="fullyQualifiedNames">The fully qualified names.</param>
         /// <param name="includeExtendedProperties">if set to <c>true</c> [include extended properties].</param>
         /// <returns>HRESULT or records</returns>
        public IEnumerable<Tag> GetTagByFullyQualifiedNames(IEnumerable<string> fullyQualifiedNames, bool includeExtendedProperties = false)
        {
            // A default token is never cancelled.
            var cancellationToken = new CancellationToken();

            HistorianAccessError err = null;
            List<HistorianTag> tagBuffer = new List<HistorianTag>();
            Tuple<string, string> connectionInfo = new Tuple<string, string>(string.Empty, string.Empty);

            // start task to retrieve extended properties
            Task<List<Models.TagExtendedProperty>> antecedent = null;
            if (includeExtendedProperties)
            {
                // The property query starts before the metadata call and uses the names as given;
                // GetExtendedProperties does its own quoting.
                antecedent = Task.Run<List<Models.TagExtendedProperty>>(() => this.GetExtendedProperties(fullyQualifiedNames));
            }

            StringCollection tagNames = new StringCollection();

            // Populate the string collection.
            foreach (string fullyQualifiedName in fullyQualifiedNames)
            {
                // Doubled quotes are collapsed for the metadata lookup only.
                tagNames.Add(fullyQualifiedName.Replace("''", "'"));
            }            

            MetadataNamespace nameSpace = this.InitializeMetadataNamespace(connectionInfo);
            try
            {
                bool retry = true;
                // The same single retry after a security error as in InternalGetAllTags.
                while (tagNames.Count > 0 && !_metadataServerProxy.GetActiveTagMetadataByTagnames(sessionId.ToString(), nameSpace, tagNames, ref tagBuffer, ref err))
                {
                    if (err.ErrorCode == HistorianAccessError.ErrorValue.ErrSecurity && retry)
                    {
                        _metadataServerProxy.CreateSession("OWINHOST", 60, ref sessionId, ref err);
                        retry = false;
                    }
                    else
                    {
                        Helper.ThrowQueryErrorException("GetActiveTagMetadataByTagnames", err, string.Join(",", tagNames.Cast<string>()), Helper.IsArgumentError(err));
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            IEnumerable<Models.TagExtendedProperty> extendedProperties = null;
            if (antecedent != null)
            {
                // wait until we have the properties
                antecedent.Wait();
                extendedProperties = antecedent.Result;
            }

            // Unlike InternalGetAllTags, no description, type or skip filtering is applied.
            return this.ConvertToTags(cancellationToken, tagBuffer, extendedProperties);
        }

        /// <summary>
        /// Deletes the tags by tag names.
        /// </summary>
        /// <param name="request">The tag request to delete.</param>
        /// <returns>
        /// HTTP status
        /// </returns>
        public async Task<RepositoryOperationResponse> DeleteTagsByTagNamesAsync(TagRepositoryRequest request)
        {
            // Always reports 405 Method Not Allowed without touching the store.
            return await Task.FromResult<RepositoryOperationResponse>(new RepositoryOperationResponse
            {
                StatusCode = HttpStatusCode.MethodNotAllowed,
                ErrorMessage = "Delete tags not implemented",
                Success = false
            });
        }

        /// <summary>
        /// Gets the tag by ids.
        /// </summary>
        /// <param name="tagIds">List of tag Ids for which Tag Metadata should be retrieved.</param>
        /// <returns>List of Tag Metadata if found.</returns>
        private IEnumerable<Tag> GetTagByIds(IEnumerable<string> tagIds)
        {
            var cancellationToken = new CancellationToken();

            HistorianAccessError err = null;
            List<HistorianTag> tagBuffer = new List<HistorianTag>();
            Tuple<string, string> connectionInfo = new Tuple<string, string>(string.Empty, string.Empty);

            // Each id must be Guid text; new Guid throws FormatException otherwise.
            Guid[] tagIdGuids = ConvertToGuids(tagIds);

            MetadataNamespace nameSpace = this.InitializeMetadataNamespace(connectionInfo);
            StringCollection tagNames = new StringCollection();
            try
            {
                bool retry = true;
                while (tagIdGuids.Count() > 0 && !_metadataServerProxy.GetTagNamesByTagIds(sessionId.ToString(), nameSpace, tagIdGuids, ref tagNames, ref err))
                {
                    if (err.ErrorCode == HistorianAccessError.ErrorValue.ErrSecurity && retry)
                    {
                        _metadataServerProxy.CreateSession("OWINHOST", 60, ref sessionId, ref err);
                        retry = false;
                    }
                    else
                    {
                        Helper.ThrowQueryErrorException("GetTagNamesByTagIds", err, string.Join(",", tagIdGuids), Helper.IsArgumentError(err));
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Names are paired with ids by position, so the proxy must return them in id order and
            // no more names than ids.
            return this.ConvertToTags(cancellationToken, tagNames, tagIdGuids);
        }

        /// <summary>
        /// Gets all tag versions.
        /// </summary>
        /// <param name="request">The tag request to search for.</param>
        /// <returns>List of all tag versions if found.</returns>
        private IEnumerable<Tag> GetAllTagVersions(TagRepositoryRequest request)
        {
            var cancellationToken = new CancellationToken();

            HistorianAccessError err = null;
            Tuple<string, string> connectionInfo = new Tuple<string, string>(string.Empty, string.Empty);
            StringCollection tagNames = new StringCollection();

            // Names go to the proxy as given, without collapsing doubled quotes.
            tagNames.AddRange(request.FullyQualifiedNames.ToArray());

            MetadataNamespace nameSpace = this.InitializeMetadataNamespace(connectionInfo);

            List<Guid> tagIds = null;
            try
            {
                bool retry = true;
                while (tagNames.Count > 0 && !_metadataServerProxy.GetTagIdsfromTagNames(sessionId.ToString(), nameSpace, tagNames, ref tagIds, ref err))
                {
                    if (err.ErrorCode == HistorianAccessError.ErrorValue.ErrSecurity && retry)
                    {
                        _metadataServerProxy.CreateSession("OWINHOST", 60, ref sessionId, ref err);
                        retry = false;
                    }
                    else
                    {
                        Helper.ThrowQueryErrorException("GetTagIdsfromTagNames", err, string.Join(",", tagNames.Cast<string>()), Helper.IsArgumentError(err));
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Two lookups: names to every tag id, then those ids back to names, which are paired
            // with the ids by position. The proxy call must fill tagIds before this line.
            return this.ConvertToTags(cancellationToken, tagIds, this.GetTagByIds(tagIds.Select(tagId => tagId.ToString())).Select(tag => tag.FQN).ToList());
        }
        
        /// <summary>
        /// Converts to guids.
        /// </summary>
        /// <param name="tagIds">The tag ids.</param>
        /// <returns>A List of guids</returns>
        private static Guid[] ConvertToGuids(IEnumerable<string> tagIds)
        {
            // The input is enumerated twice, once for Count and once for the values; order is
            // kept.
            Guid[] tagIdGuids = new Guid[tagIds.Count()];
            int loopCounter = 0;
            foreach (string tagId in tagIds)
            {
                tagIdGuids[loopCounter] = new Guid(tagId);
                loopCounter++;
            }

            return tagIdGuids;
        }

        /// <summary>
        /// Initializes the metada namespace.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <returns>A Metadatanamespace aaTypeMetadata object.</returns>
        private MetadataNamespace InitializeMetadataNamespace(Tuple<string, string> connectionInfo)
        {
            // Callers in this class always pass an empty account and password, and the namespace
            // is always empty.
            return new MetadataNamespace()
            {
                Namespace = this._namespace,
                Account = connectionInfo.Item1,
                Password = connectionInfo.Item2,
                Algorithm = string.Empty
            };
        }

        /// <summary>
        /// Creates the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> CreateAsync(Tag entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Updates the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> UpdateAsync(Tag entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> DeleteAsync(Tag entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Updates a document with new property values/adds new properties to the document.
        /// </summary>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <param name="propertyValues">The property values.</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> MergeAsync(string partitionKey, string rowKey, Dictionary<string, object> propertyValues)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// To create and delete tag in the repository.
        /// </summary>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> CreateRepositoryAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes all tags.
        /// </summary>
        /// <param name="permanentDelete">if set to <c>true</c> [permanent delete].</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public Task<bool> DeleteAllTagsAsync(bool permanentDelete)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// To get the location overwritten tags.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="continuationToken">The continuation token.</param>
        /// <returns>Nothing</returns>
        /// <exception cref="NotImplementedException"></exception>
        public List<PropertyOverrides> GetLocationOverwrittenTags(int count, ref long timeStamp, ref string continuationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; 
        /// false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }

        /// <summary>
        /// Gets the type of the tag from the tag data.
        /// </summary>
        /// <param name="tagDataType">Type of the tag data.</param>
        /// <returns>
        /// Tag type
        /// </returns>
        internal static string GetTagTypeFromTagDataType(HistorianDataType tagDataType)
        {
            // Unlike the HistorianTag overload, this mapping has no structure case, so structure
            // and unknown types report "String".
            switch (tagDataType)
            {
                case HistorianDataType.DiscreteType:
                    return "Discrete";

                case HistorianDataType.Int2Type:
                case HistorianDataType.Int4Type:
                case HistorianDataType.Int8Type:
                case HistorianDataType.Real4Type:
                case HistorianDataType.Real8Type:
                case HistorianDataType.UInt2Type:
                    return "Analog";

                case HistorianDataType.StringType:
                case HistorianDataType.WideStringType:
                    return "String";

                case HistorianDataType.BlobType:
                    return "Event";

                default:
                    return "String";
            }
        }

        /// <summary>
        /// Froms the historian tag.
        /// </summary>
        /// <param name="historianTag">The historian tag.</param>
        /// <returns>Tag</returns>
        private Tag FromHistorianTag(HistorianTag historianTag)
        {
            // TagId is always Guid.Empty and Source is always empty here. FQN and TagName both
            // carry the historian tag name. InterpolationType may read system parameters on first
            // use.
            var tag = new Tag()
                      {
                          TagId = Guid.Empty,
                          FQN = historianTag.TagName,
                          Source = string.Empty,
                          TagName = historianTag.TagName,
                          ApplyScaling = historianTag.ApplyScaling,
                          DeadbandType = (int)historianTag.TagDeadbandType,
                          Description = historianTag.TagDescription,
                          IntegralDivisor = historianTag.IntegralDivisor,
                          InterpolationType = this.GetInterpolationType(historianTag),
                          EngUnit = historianTag.EngineeringUnit,
                          EngUnitMax = historianTag.MaxEU,
                          EngUnitMin = historianTag.MinEU,
                          MaxRaw = historianTag.MaxRaw,
                          MinRaw = historianTag.MinRaw,
                          MessageOff = historianTag.MessageOff,
                          MessageOn = historianTag.MessageOn,
                          RateDeadband = historianTag.RateDeadBand,
                          RolloverValue = historianTag.RolloverValue,
                          ServerTimestamp = historianTag.ServerTimestamp,
                          StorageRate = (long)historianTag.StorageRate,
                          StorageType = (int)historianTag.TagStorageType,
                          TagType = GetTagTypeFromTagDataType(historianTag),
                          TimeDeadband = (long)historianTag.TimeDeadBand,
                          ValueDeadband = historianTag.ValueDeadBand,
                      };

            SetSpecialFixedProperties(historianTag, tag);
            return tag;
        }

        /// <summary>
        /// Sets the special properties.
        /// </summary>
        /// <param name="historianTag">The historian tag.</param>
        /// <param name="tag">The Tag to be set</param>
        private static void SetSpecialFixedProperties(HistorianTag historianTag, Models.Tag tag)
        {
            string sourceTagName = historianTag.SourceTag;
            // A blank source tag falls back to the tag's own name.
            if (string.IsNullOrWhiteSpace(sourceTagName))
            {
                sourceTagName = historianTag.TagName;
            }

            // These use Add on a fresh tag, so this runs before SetExtendedProperties. Extended
            // properties with the same names later overwrite these values instead of throwing.
            tag.ExtendedProperties.Add("SourceTag", sourceTagName);
            tag.ExtendedProperties.Add("Namespace", historianTag.SourceServer);
        }

        /// <summary>
        /// Gets the type of the tag from tag data.
        /// </summary>
        /// <param name="historianTag">The historian tag.</param>
        /// <returns>
        /// tag type
        /// </returns>
        private static string GetTagTypeFromTagDataType(HistorianTag historianTag)
        {
            switch (historianTag.TagDataType)
            {
                case HistorianDataType.DiscreteType:
                    return "Discrete";

                case HistorianDataType.Int2Type:
                case HistorianDataType.Int4Type:
                case HistorianDataType.Int8Type:
                case HistorianDataType.Real4Type:
                case HistorianDataType.Real8Type:
                case HistorianDataType.UInt2Type:
                    return "Analog";

                case HistorianDataType.StringType:
                case HistorianDataType.WideStringType:
                    return "String";

                case HistorianDataType.BlobType:
                    return "Event";

                // Structure tags are classified by their summary flags.
                case HistorianDataType.StructureType:
                    return GetTagTypeFromStructureType(historianTag);

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Gets the type of the tag from structure.
        /// </summary>
        /// <param name="historianTag">The historian tag.</param>
        /// <returns>Tag Type of a structure</returns>
        private static string GetTagTypeFromStructureType(HistorianTag historianTag)
        {
            // When both flags are set, AnalogSummary wins.
            if (historianTag.AnalogSummaryTag) 
            {
                return "AnalogSummary";                
            }

            if (historianTag.StateSummaryTag)
            {
                return "StateSummary";                
            }

            return "Unknown";
        }
                
        /// <summary>
        /// Gets the tag names.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="query">The query.</param>
        /// <param name="filterParts">The filter parts</param>
        /// <param name="top">The top</param>        
        /// <returns>
        /// Stream of tag Names
        /// </returns>
        private IEnumerable<string> GetTagNames(CancellationToken cancellationToken, string query, string[] filterParts = null, int top = 0)
        {
            if (string.IsNullOrEmpty(query)) 
            {
                yield break;                
            }

            string fqnContains;
            List<string> fqnEquals;
            bool fqnToUpper;
            // FQN criteria come from the same split parts as the description criteria.
            GetFqnFilterParts(filterParts, out fqnContains, out fqnEquals, out fqnToUpper);

            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");
            using (SqlConnection con = new SqlConnection(DatabaseHelper.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    con.Open();
                    cmd.CommandTimeout = 0;
                    int index = 0;
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // top 0 means no cap. index counts only names that pass the FQN checks, so
                        // top limits accepted names, not rows read.
                        while (rdr.Read() && (top == 0 || index < top))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                yield break;                                
                            }

                            string tagNameValue = rdr[0].ToString();

                            // With toupper, the name is upper-cased for comparison but the
                            // original name is returned. The filter text is not upper-cased, so it
                            // must already be upper case to match.
                            string fqn = fqnToUpper ? tagNameValue.ToUpperInvariant() : tagNameValue;

                            // Contains is ordinal and case-sensitive.
                            if (fqnContains != null && !fqn.Contains(fqnContains))
                            {
                                continue;
                            }

                            if (fqnEquals != null && fqnEquals.Count > 0)
                            {
                                // fqnEquals is never null here. Several FQN eq parts act as
                                // alternatives, and a name matching any of them is kept.
                                string valueToBeChecked = fqnEquals.FirstOrDefault(stringToCheck => stringToCheck == fqn);

                                if (string.IsNullOrWhiteSpace(valueToBeChecked))
                                {
                                    continue;
                                }
                            }

                            index++;

                            yield return tagNameValue;
                        }
                    }
                }

                con.Close();
            }
        }

        /// <summary>
        /// Gets the FQN filter parts.
        /// </summary>
        /// <param name="filterParts">The filter parts.</param>
        /// <param name="fqnContains">The FQN contains.</param>
        /// <param name="fqnEquals">The FQN equals.</param>
        /// <param name="fqnToUpper">if set to <c>true</c> [FQN to upper].</param>
        private static void GetFqnFilterParts(string[] filterParts, out string fqnContains, out List<string> fqnEquals, out bool fqnToUpper)
        {
            fqnContains = null;
            fqnEquals = new List<string>();
            fqnToUpper = false;
            if (filterParts != null)
            {
                foreach (string part in filterParts)
                {
                    string[] itemAndRemainder = part.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    // Any part containing the text FQN, case-sensitive, is examined. The offsets
                    // are the lengths of the fixed text: "substringof('" is 13 and "',FQN)" is 6,
                    // so 19 in all; "contains(FQN,'" is 14; "FQN eq '" is 8. Only the last
                    // contains criterion survives, while every eq part is kept.
                    if ((itemAndRemainder.Length >= 3 && itemAndRemainder[0].Contains(FQN)) || (part.Contains(FQN)))
                    {
                        if (part.StartsWith("substringof"))
                        {
                            if (part.Contains("toupper"))
                            {
                                // "',toupper(FQN))" is 15 characters, so 13 + 15 = 28.
                                fqnContains = part.Substring(13, part.Length - 28);
                                fqnToUpper = true;
                            }
                            else
                            {
                                fqnContains = part.Substring(13, part.Length - 19);
                            }
                        }
                        else if (part.StartsWith("contains"))
                        {
                            if (part.Contains("toupper"))
                            {
                                // "contains(toupper(FQN),'" is 23 characters.
                                fqnContains = part.Substring(23, part.Length - 25);
                                fqnToUpper = true;
                            }
                            else
                            {
                                fqnContains = part.Substring(14, part.Length - 16);
                            }
                        }
                        else if (part.StartsWith("toupper(FQN)") || (part.StartsWith("FQN")))
                        {
                            if (part.Contains("toupper"))
                            {
                                // "toupper(FQN) eq '" is 17 characters.
                                fqnEquals.Add(part.Substring(17, part.Length - 18));
                                fqnToUpper = true;
                            }
                            else
                            {
                                fqnEquals.Add(part.Substring(8, part.Length - 9));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts to tags.
        /// </summary>
        /// <param name="cancellationToken">The cancellation Token</param>
        /// <param name="tagBuffer">The tag buffer.</param>
        /// <param name="extendedProperties">extended Properties</param>
        /// <param name="filter">The filter.</param>
        /// <param name="skip">The skip.</param>
        /// <returns>Tags</returns>
        private IEnumerable<Tag> ConvertToTags(CancellationToken cancellationToken, List<HistorianTag> tagBuffer, string descriptionLike, string descriptionEquals, string descriptionContains, bool descriptionToUpper, string tagTypeEquals, int skip, string filter, IEnumerable<Models.TagExtendedProperty> extendedProperties)
        {
            bool applySkip = false;

            // Skip applies here only with a filter; without one, it was already folded into the
            // SQL skip token.
            if (!string.IsNullOrWhiteSpace(filter) && skip >= 0)
            {
                applySkip = true;
            }

            int skipActual = 0;
            foreach (HistorianTag historianTag in tagBuffer)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }

                // Once any description criterion is set, tags without a description are dropped.
                if (historianTag.TagDescription == null && (descriptionLike != null || descriptionEquals != null || descriptionContains != null))
                {
                    continue;
                }

                if (historianTag.TagDescription != null)
                {
                    string description = (descriptionToUpper ? historianTag.TagDescription.ToUpperInvariant() : historianTag.TagDescription);
                    // All criteria must hold together, whatever keyword joined them in the filter,
                    // because SplitFilter drops the keywords. descriptionLike and
                    // descriptionContains are both plain substring checks.
                    if ((descriptionContains != null && !description.Contains(descriptionContains)) || (descriptionLike != null && !description.Contains(descriptionLike)) || (descriptionEquals != null && description != descriptionEquals))
                    {
                        continue;
                    }
                }

                Tag model = this.FromHistorianTag(historianTag);
                if (model == null)
                {
                    continue;
                }

                if (tagTypeEquals != null)
                {
                    // The tag type is compared exactly, so the filter must use the case of the
                    // names GetTagTypeFromTagDataType returns, such as Analog.
                    if (model.TagType != tagTypeEquals)
                    {
                        continue;
                    }
                }
                
                // Skip filtering
                if (applySkip && skipActual < skip)
                {
                    skipActual++;
                    continue;
                }
                
                SetExtendedProperties(extendedProperties, model);

                yield return model;
            }
        }

        /// <summary>
        /// Sets the extended properties.
        /// </summary>
        /// <param name="extendedProperties">The extended properties.</param>
        /// <param name="model">The model.</param>
        private static void SetExtendedProperties(IEnumerable<Models.TagExtendedProperty> extendedProperties, Tag model)
        {
            if (extendedProperties == null)
            {
                return;
            }

            // Properties match tags by FQN, ignoring case. A numeric value is stored as a double,
            // otherwise the text is stored. A property seen twice keeps the last row's value.
            foreach (Models.TagExtendedProperty property in extendedProperties.Where(p => p.FullyQualifiedName.Equals(model.FQN, StringComparison.InvariantCultureIgnoreCase)))
            {
                if (property.Value.HasValue)
                {
                    if (model.ExtendedProperties.ContainsKey(property.PropertyName))
                    {
                        model.ExtendedProperties[property.PropertyName] = property.Value.Value;
                    }
                    else
                    {
                        model.ExtendedProperties.Add(property.PropertyName, property.Value.Value);
                    }
                }
                else
                {
                    if (model.ExtendedProperties.ContainsKey(property.PropertyName))
                    {
                        model.ExtendedProperties[property.PropertyName] = property.Text;
                    }
                    else
                    {
                        model.ExtendedProperties.Add(property.PropertyName, property.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Converts to tags.
        /// </summary>
        /// <param name="cancellationToken">The cancellation Token</param>
        /// <param name="tagBuffer">The tag buffer.</param>
        /// <param name="extendedProperties">extended Properties</param>
        /// <returns>Tags</returns>
        private IEnumerable<Tag> ConvertToTags(CancellationToken cancellationToken, List<HistorianTag> tagBuffer, IEnumerable<Models.TagExtendedProperty> extendedProperties)
        {
            foreach (HistorianTag historianTag in tagBuffer)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }

                Tag model = this.FromHistorianTag(historianTag);
                SetExtendedProperties(extendedProperties, model);

                yield return model;
            }
        }

        /// <summary>
        /// Converts to tags.
        /// </summary>
        /// <param name="cancellationToken">The cancellation Token</param>
        /// <param name="tagNames">The tag names.</param>
        /// <param name="tagIds">The tag Ids.</param>
        /// <returns>Tags</returns>
        private IEnumerable<Tag> ConvertToTags(CancellationToken cancellationToken, StringCollection tagNames, Guid[] tagIds)
        {
            int index = 0;
            foreach (string tagItem in tagNames)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }

                Tag model = new Tag();
                model.FQN = tagItem;
                // Names are paired with ids by position; more names than ids throws
                // IndexOutOfRangeException.
                model.ExtendedProperties.Add("TagId", tagIds[index]);
                index++;

                yield return model;
            }
        }

        /// <summary>
        /// Converts to tags.
        /// </summary>
        /// <param name="cancellationToken">The cancellation Token</param>
        /// <param name="tagIds">The tag Ids.</param>
        /// <param name="fullyQualifiedNames">fullyQualifiedNames</param>
        /// <returns>Tags</returns>
        private IEnumerable<Tag> ConvertToTags(CancellationToken cancellationToken, List<Guid> tagIds, IEnumerable<string> fullyQualifiedNames)
        {
            // A null id list yields no tags.
            if (tagIds == null)
            {
                yield break;                
            }

            int index = 0;
            foreach (Guid guidItem in tagIds)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }

                Tag model = new Tag();
                // A missing name at this position leaves FQN null.
                model.FQN = fullyQualifiedNames.ElementAtOrDefault(index);
                model.ExtendedProperties.Add("TagId", tagIds[index]);
                index++;

                yield return model;
            }
        }

        /// <summary>
        /// Gets the interpolation type.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <returns>Returns interpolation type</returns>
        internal string GetInterpolationType(HistorianTag tag)
        {
            HistorianInterpolationType value;

            // An explicit interpolation type is returned by its enum name.
            if (tag.TagInterpolationType != HistorianInterpolationType.useSystemDefault)
            {
                value = tag.TagInterpolationType;
                return value.ToString();   
            }

            HistorianDataType dataType = tag.TagDataType;
            // For the system default, real and integer types read their default from system
            // parameters. Every other data type reports the name
            // aaHistorianInterpolationTypeCount.
            switch (dataType)
            {
                case HistorianDataType.Real4Type:
                case HistorianDataType.Real8Type:
                    {
                        return this.GetDefaultInterpolationTypeReal();
                    }

                case HistorianDataType.Int2Type:
                case HistorianDataType.Int4Type:
                case HistorianDataType.Int8Type:
                case HistorianDataType.UInt2Type:
                    {
                        return this.GetDefaultInterpolationTypeInteger();
                    }

                default:
                    {
                        value = HistorianInterpolationType.aaHistorianInterpolationTypeCount;
                        return value.ToString();
                    }
            }
        }
        
        /// <summary>
        /// Gets the default interpolation type integer.
        /// </summary>
        /// <returns>The default Interpolation type integer</returns>
        private string GetDefaultInterpolationTypeInteger()
        {
            if (string.IsNullOrWhiteSpace(this._defaultInterpolationTypeInteger))
            {
                // Constructing the repository with -1 sets the static port of every
                // SystemParameterRepository to -1. The parameter row must exist, or .Value fails.
                // Enum.Parse accepts a member name or a number, and ToString turns either into the
                // member name. The result is cached for this instance.
                SystemParameterRepository repository = new SystemParameterRepository(-1);

                this._defaultInterpolationTypeInteger =
                Enum.Parse(typeof(HistorianInterpolationType), repository.GetSystemParameterByNameAsync("InterpolationTypeInteger").Result.Value).ToString();
            }

            return this._defaultInterpolationTypeInteger;
        }

        /// <summary>
        /// Gets the default interpolation type real.
        /// </summary>
        /// <returns>string</returns>
        private string GetDefaultInterpolationTypeReal()
        {
            if (string.IsNullOrWhiteSpace(this._defaultInterpolationTypeReal))
            {
                // The same lookup and caching as the integer default, for the
                // InterpolationTypeReal parameter.
                SystemParameterRepository repository = new SystemParameterRepository(-1);

                this._defaultInterpolationTypeReal =
                Enum.Parse(typeof(HistorianInterpolationType), repository.GetSystemParameterByNameAsync("InterpolationTypeReal").Result.Value).ToString();
            }

            return this._defaultInterpolationTypeReal;
        }
    }
}
