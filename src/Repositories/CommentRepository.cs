/*
 * Saves, reads and deletes comment rows in a SQL database for one user and reports per-item
 * outcomes in a CommentResponse. An upsert splits its input on the Update flag. Updates look up
 * each stored comment by id, check that the caller owns it, and call the aaSaveComment procedure
 * with the comment's key. Creates call the same procedure and read back a generated key. Deletes
 * send ids through the same lookup and ownership check, then run one command over the ids that
 * pass. Reads turn rows into Comment objects through two helpers, one for fixed columns and one
 * for type-specific properties. A failure on one item is appended to FailedResults and marks the
 * response PartialSuccess; an exception around a whole batch marks it Failed.
 */
namespace ElleLix.Historian.OData.Repositories
{
    using ElleLix.Historian.Models;
    using ElleLix.Historian.OData.Properties;
    using ElleLix.Historian.Query;
    using ElleLix.Historian.Repositories;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;

    /// <summary>
    ///  Comment Data Repository.
    /// </summary>
    public class CommentRepository : ICommentRepository
    {
        #region Private Properties

        /// <summary>
        /// Its Identity.Name is compared case-insensitively with a stored comment's CreatedUserId
        /// before an update or delete is allowed; "Alice" matches "alice".
        /// </summary>
        private IPrincipal userPrincipal;

        #endregion Private Properties

        /// <summary>
        ///  Initializes a new instance of the <see cref="CommentRepository"/> class.
        /// </summary>
        /// <param name="userPrincipal">User identity.</param>
        internal CommentRepository(IPrincipal userPrincipal)
        {
            // The principal is stored as given; the ownership checks later dereference its
            // Identity.
            this.userPrincipal = userPrincipal;
        }

        /// <inheritdoc />
        internal RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// Upserts the list of comment(either adds or updates).
        /// </summary>
        /// <param name="comments">The comments.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>CommentResponse object.</returns>
        public async Task<CommentResponse> UpsertAsync(IEnumerable<Comment> comments, CancellationToken cancellationToken)
        {
            var localStopWatch = new System.Diagnostics.Stopwatch();

            try
            {
                // UpdateComments and CreateComments both change this one object. A failure in
                // either lowers it to PartialSuccess or Failed, and entries already added to
                // FailedResults are kept.
                var response = GetSuccessResponse();

                // Null or empty input returns the OK response without touching the database.
                if (comments == null || !comments.Any())
                {
                    return response;
                }

                // Both sequences are lazy, so comments is enumerated again by each Any and
                // foreach. Except returns distinct elements under Comment's equality, so a comment
                // listed twice is created once.
                var toUpdateComments = comments.Where(x => x.Update);
                var createComments = comments.Except(toUpdateComments);

                // Updating the comments.
                if (toUpdateComments.Any())
                {
                    // Updates are awaited and finish before creates start, so create failures are
                    // recorded after update failures.
                    await this.UpdateComments(toUpdateComments, response);
                }

                // Adding the comments.
                if (createComments.Any())
                {
                    this.CreateComments(createComments, response);
                }

                return response;
            }
            catch (Exception ex)
            {
                // Both helpers catch their own exceptions, so this catch sees exceptions from the
                // split or the Any checks. It returns a new Failed response in place of the one
                // built so far.
                return GetFailureResponse(string.Format("Encountered an exception: {0} , while Updating/Adding comment", ex.Message), HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// For each comment, looks up the stored row by Id and rejects missing ids with 404 and
        /// other users' comments with 401. It then calls aaSaveComment with the stored FQN,
        /// DateTime and type plus the new text, share mode and key. After a successful save it
        /// copies DateCreated and, for ProcessValue comments, the stored FQN and DateTime back onto
        /// the input object.
        /// </summary>
        private async Task UpdateComments(IEnumerable<Comment> updateComments, CommentResponse result)
        {
            try
            {
                ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

                // All save commands in the loop share this connection; each GetCommentByIdAsync
                // lookup opens its own.
                using (SqlConnection dbConnection = new SqlConnection(DatabaseHelper.ConnectionString))
                {
                    // Open the connection.
                    dbConnection.Open();

                    // iterate comments and handle each one.
                    foreach (var comment in updateComments)
                    {
                        string documentID = comment.Id;

                        // Retrieve the comment
                        var existingComment = await this.GetCommentByIdAsync(documentID, default(CancellationToken));
                        // GetCommentByIdAsync returns null for blank, non-integer or unknown ids,
                        // and all of these are reported as NotFound.
                        if (existingComment == null)
                        {
                            UpdateFailedResults(documentID, string.Format("Failure in updating comment: Document id '{0}' do not exist.", documentID), HttpStatusCode.NotFound, result);
                            continue;
                        }

                        // CreatedUserId comes from the row's UserName column, filled in
                        // PopulateFixedCommentProperties.
                        if (!existingComment.CreatedUserId.Equals(this.userPrincipal.Identity.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            UpdateFailedResults(documentID, string.Format("Failure in updating comment: Document id '{0}' is created by other user '{1}' and you don't have permission to update it.", documentID, this.userPrincipal.Identity.Name), HttpStatusCode.Unauthorized, result);
                            continue;
                        }

                        using (SqlCommand cmd = new SqlCommand("aaSaveComment", dbConnection))
                        {
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            // FQN and DateTime come from the stored comment, not the input, so an
                            // update cannot move a comment. The dictionary holds FQN only for
                            // ProcessValue rows. For any other stored type this indexer throws
                            // outside the inner try, and the outer catch marks the whole response
                            // Failed and skips the remaining updates.
                            cmd.Parameters.Add("@FQN", System.Data.SqlDbType.NVarChar).Value = existingComment.DynamicProperties["FQN"].ToString();

                            var sqlParameterLocalDateTime = cmd.Parameters.Add("@DateTime", System.Data.SqlDbType.DateTime2);
                            // ToLocalTime converts to the server's zone and .DateTime drops the
                            // offset; on a UTC+2 server, 12:00+00:00 becomes 14:00.
                            sqlParameterLocalDateTime.Value = ((DateTimeOffset)existingComment.DynamicProperties["DateTime"]).ToLocalTime().DateTime;

                            var sqlParameterUtcDateTime = cmd.Parameters.Add("@DateTimeUtc", System.Data.SqlDbType.DateTime2);
                            // The stored DateTime was built with a zero offset in
                            // PopulateDynamicProperties, so .DateTime here is the UTC clock time.
                            sqlParameterUtcDateTime.Value = ((DateTimeOffset)existingComment.DynamicProperties["DateTime"]).DateTime;

                            cmd.Parameters.Add("@CommentsType", System.Data.SqlDbType.NVarChar).Value = existingComment.Type;
                            // Only the text, share mode and shared time come from the caller's
                            // comment.
                            cmd.Parameters.Add("@Content", System.Data.SqlDbType.NVarChar).Value = comment.Text;
                            try
                            {
                                // Enum.Parse is case-sensitive and throws on null or unknown
                                // names. The inner catch records that failure for this comment
                                // only and moves to the next one.
                                var sharedModeEnum = Enum.Parse(typeof(CommentSharedMode), comment.SharedMode);
                                cmd.Parameters.Add("@CommentsShareMode", System.Data.SqlDbType.Int).Value = Convert.ToInt32(sharedModeEnum);

                                // When SharedTime is null, neither shared-time parameter is added
                                // to the command.
                                if (comment.SharedTime.HasValue)
                                {
                                    var sqlParameterSharedTimeSharedMode = cmd.Parameters.Add("@LastSharedDateTimeUtc", System.Data.SqlDbType.DateTime2);
                                    sqlParameterSharedTimeSharedMode.Value = comment.SharedTime.Value.UtcDateTime;

                                    var sqlParameterSharedTimeForSharedModeLocal = cmd.Parameters.Add("@LastSharedDateTime", System.Data.SqlDbType.DateTime2);
                                    sqlParameterSharedTimeForSharedModeLocal.Value = comment.SharedTime.Value.ToLocalTime().DateTime;
                                }

                                // This cannot fail to convert here, because the lookup already
                                // parsed the same Id with int.TryParse.
                                cmd.Parameters.Add("@CommentsKey", System.Data.SqlDbType.Int).Value = Convert.ToInt32(comment.Id);

                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                // Append the failureResult to the Response object
                                UpdateFailedResults(existingComment, ex.Message, HttpStatusCode.InternalServerError, result);
                                // Skipping ahead leaves the caller's comment unchanged after a
                                // failed save. The entry recorded above names the comment by its
                                // dynamic property pairs, not by its id.
                                continue;
                            }
                        }

                        // DateCreated is not sent to the procedure, so it is copied from the
                        // stored row to keep the returned object consistent.
                        comment.DateCreated = existingComment.DateCreated;

                        // The input's Type is checked here, not the stored one.
                        if (comment.Type.Equals(CommentType.ProcessValue.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            comment.DynamicProperties["FQN"] = existingComment.DynamicProperties["FQN"].ToString();
                            comment.DynamicProperties["DateTime"] = (DateTimeOffset)existingComment.DynamicProperties["DateTime"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches connection failures and anything thrown outside the inner try. The loop
                // stops at that point, so later comments are not saved. SetFailureResponse
                // overwrites the status but keeps FailedResults already collected.
                SetFailureResponse(string.Format("Encountered an exception: {0} while updating comments", ex.Message), HttpStatusCode.InternalServerError, result);
            }
        }

        /// <summary>
        /// Saves each new comment with aaSaveComment over one shared connection, taking FQN and
        /// DateTime from its dynamic properties. It writes the key returned in the output parameter
        /// into comment.Id. A failure on one comment is recorded and the loop continues.
        /// </summary>
        private void CreateComments(IEnumerable<Comment> createComments, CommentResponse result)
        {
            try
            {
                ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

                using (SqlConnection dbConnection = new SqlConnection(DatabaseHelper.ConnectionString))
                {
                    // Open the connection.
                    dbConnection.Open();

                    // Iterate comments and handle each one.
                    foreach (var comment in createComments)
                    {
                        // Null comments and those with no dynamic properties are skipped without
                        // any FailedResults entry. A null DynamicProperties throws here, outside
                        // the inner try.
                        if (comment == null || comment.DynamicProperties.Count == 0)
                        {
                            continue;
                        }

                        try
                        {
                            using (SqlCommand cmd = new SqlCommand("aaSaveComment", dbConnection))
                            {
                                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                                // A missing FQN or DateTime key, or a DateTime value that is not a
                                // DateTimeOffset, throws inside the inner try and is recorded for
                                // this comment only.
                                cmd.Parameters.Add("@FQN", System.Data.SqlDbType.NVarChar).Value = comment.DynamicProperties["FQN"].ToString();

                                var sqlParameterLocalDateTime = cmd.Parameters.Add("@DateTime", System.Data.SqlDbType.DateTime2);
                                sqlParameterLocalDateTime.Value = ((DateTimeOffset)comment.DynamicProperties["DateTime"]).ToLocalTime().DateTime;

                                var sqlParameterUtcDateTime = cmd.Parameters.Add("@DateTimeUtc", System.Data.SqlDbType.DateTime2);
                                // UtcDateTime applies the offset, so 10:00+02:00 is sent as 08:00.
                                sqlParameterUtcDateTime.Value = ((DateTimeOffset)comment.DynamicProperties["DateTime"]).UtcDateTime;

                                cmd.Parameters.Add("@Content", System.Data.SqlDbType.NVarChar).Value = comment.Text;
                                cmd.Parameters.Add("@CommentsType", System.Data.SqlDbType.NVarChar).Value = comment.Type;

                                // Same parse rule as the update path: exact enum name or number,
                                // otherwise this comment fails.
                                cmd.Parameters.Add("@CommentsShareMode", System.Data.SqlDbType.Int).Value = Convert.ToInt32(Enum.Parse(typeof(CommentSharedMode), comment.SharedMode));
                                if (comment.SharedTime.HasValue)
                                {
                                    var sqlParameterSharedTimeSharedMode = cmd.Parameters.Add("@LastSharedDateTimeUtc", System.Data.SqlDbType.DateTime2);
                                    sqlParameterSharedTimeSharedMode.Value = comment.SharedTime.Value.UtcDateTime;

                                    var sqlParameterSharedTimeForSharedModeLocal = cmd.Parameters.Add("@LastSharedDateTime", System.Data.SqlDbType.DateTime2);
                                    sqlParameterSharedTimeForSharedModeLocal.Value = comment.SharedTime.Value.ToLocalTime().DateTime;
                                }

                                // No input value is given; after execution this parameter holds
                                // the key the procedure returned.
                                var sqlParameterOut = new SqlParameter("@CommentsKey", System.Data.SqlDbType.Int);
                                sqlParameterOut.Direction = System.Data.ParameterDirection.Output;
                                cmd.Parameters.Add(sqlParameterOut);

                                cmd.ExecuteNonQuery();

                                // An int key such as 42 becomes "42", the string form that
                                // GetCommentByIdAsync parses. A DBNull value becomes an empty
                                // string.
                                comment.Id = sqlParameterOut.Value.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            // No id exists yet, so the entry is keyed by the property pairs, for
                            // example "FQN:x;DateTime:y;".
                            UpdateFailedResults(comment, ex.Message, HttpStatusCode.InternalServerError, result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SetFailureResponse(string.Format("Encountered an exception: {0} while creating comments", ex.Message), HttpStatusCode.InternalServerError, result);
            }
        }

        /// <summary>
        /// DELETE service method for the entities of type list.
        /// </summary>
        /// <param name="ids">Comment Id used for delete operation.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>CommentResponse object.</returns>
        public async Task<CommentResponse> DeleteCommentsAsync(IEnumerable<string> ids, CancellationToken cancellationToken)
        {
            // Unlike the upsert path, nothing in this method catches exceptions, so lookup or
            // database errors propagate to the caller.
            var response = GetSuccessResponse();
            // Each id is looked up and ownership-checked one at a time. Rejected ids are recorded
            // here, so the response can be PartialSuccess even when the delete runs.
            var validDocIds = await RetrieveValidCommentIds(ids, response);

            if (!validDocIds.Any())
            {
                return response;
            }

            // For example, ["3","7"] becomes "3,7" and fills placeholder {0} of the DeleteComments
            // resource. Every id has already passed int.TryParse in the lookup.
            string docIds = string.Join(",", validDocIds);
            var query = string.Format(Resources.DeleteComments, docIds);

            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

            using (SqlConnection dbConnection = new SqlConnection(DatabaseHelper.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand(query, dbConnection))
                {
                    dbConnection.Open();
                    // A timeout of 0 means the command may run without a time limit.
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }
            }

            // This is the same object that RetrieveValidCommentIds filled with any rejections.
            return response;
        }

        /// <inheritdoc/>
        public async Task<Comment> GetCommentByIdAsync(string id, CancellationToken cancellationToken)
        {
            // A blank id yields null rather than an exception, so callers treat it like an unknown
            // id.
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            int commentKey;
            // An id such as "12a" fails to parse and returns null.
            if (!int.TryParse(id, out commentKey))
            {
                return null;
            }

            Comment fetchedComment = null;
            // The parsed integer, not the raw string, is formatted into the query text.
            string query = string.Format(Resources.CommentsQueryById, commentKey);

            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

            using (SqlConnection dbConnection = new SqlConnection(DatabaseHelper.ConnectionString))
            {
                dbConnection.Open();
                using (SqlCommand command = new SqlCommand(query, dbConnection))
                {
                    command.CommandTimeout = 0;
                    using (SqlDataReader rdr = command.ExecuteReader())
                    {
                        if (rdr != null && rdr.HasRows)
                        {
                            // If several rows match, the last one read is returned.
                            while (rdr.Read())
                            {
                                fetchedComment = this.PopulateFixedCommentProperties(rdr);
                                // This can be null if reading the type-specific columns fails.
                                fetchedComment.DynamicProperties = this.PopulateDynamicProperties(fetchedComment.Type, rdr);
                            }
                        }
                        else
                        {
                            // No rows gives the same null as an unparseable id.
                            return null;
                        }
                    }
                }
            }

            return fetchedComment;
        }

        /// <summary>
        /// Gets the comment count from database.
        /// </summary>
        /// <param name="cancellationToken">The <paramref name="cancellationToken"/> is used to cancel operation.</param>
        /// <returns>Comment count.</returns>
        public async Task<int> GetCommentCountAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            // Always responds with 405 Method Not Allowed, so callers receive an
            // HttpResponseException and never a count.
            throw new HttpResponseException(HttpStatusCode.MethodNotAllowed);
        }

        /// <summary>
        /// Gets the comments.
        /// </summary>
        /// <param name="query">Comment Query parameters.</param>
        public async Task<RepositoryResponse<Comment>> GetComments(CommentQueryParameter query)
        {
            // metaData is never filled and is returned empty.
            List<Comment> comments = new List<Comment>();
            NameValueCollection metaData = new NameValueCollection();

            try
            {
                // A null query skips the database and returns an empty list with count 0.
                if (query != null)
                {
                    var sqlQuery = BuildCommentSQLQuery(query);

                    ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

                    using (SqlConnection dbConnection = new SqlConnection(DatabaseHelper.ConnectionString))
                    {
                        dbConnection.Open();

                        using (SqlCommand command = new SqlCommand(sqlQuery, dbConnection))
                        {
                            command.CommandTimeout = 0;

                            using (SqlDataReader rdr = command.ExecuteReader())
                            {
                                if (rdr != null && rdr.HasRows)
                                {
                                    while (rdr.Read())
                                    {
                                        var comment = this.PopulateFixedCommentProperties(rdr);
                                        comment.DynamicProperties = this.PopulateDynamicProperties(comment.Type, rdr);
                                        comments.Add(comment);
                                    }
                                }
                                else
                                {
                                    // A query with no matching rows returns null instead of an
                                    // empty response, so callers must handle both null and an
                                    // empty result.
                                    return null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged; connection, query-build and reader errors reach the caller.
                throw;
            }

            // The count always equals the list length.
            return await Task.FromResult(new RepositoryResponse<Comment>(comments, comments.Count(), metaData));
        }

        /// <summary>
        /// Populate dynamic properties
        /// </summary>
        /// <param name="type"></param>
        /// <param name="rdr"></param>
        private Dictionary<string, object> PopulateDynamicProperties(string type, SqlDataReader rdr)
        {
            // Only ProcessValue rows, matched case-insensitively, get FQN and DateTime; every
            // other type gets an empty dictionary.
            Dictionary<string, object> dynamicProperties = new Dictionary<string, object>();
            try
            {
                if (type.Equals("ProcessValue", StringComparison.InvariantCultureIgnoreCase))
                {
                    dynamicProperties.Add("FQN", rdr["FQN"].ToString());
                    // The DateTimeUtc column is marked as Utc, so a stored 08:00 becomes
                    // 08:00+00:00. The update path relies on this zero offset.
                    dynamicProperties.Add("DateTime", new DateTimeOffset(DateTime.SpecifyKind(((DateTime)rdr["DateTimeUtc"]), DateTimeKind.Utc)));
                }
            }
            catch (Exception)
            {
                // Any read or cast failure, such as DBNull in DateTimeUtc, returns null rather
                // than a partly filled dictionary.
                dynamicProperties = null;
            }

            return dynamicProperties;
        }

        /// <summary>
        /// Populate Fixed Comment properties
        /// </summary>
        /// <param name="rdr"></param>
        private Comment PopulateFixedCommentProperties(SqlDataReader rdr)
        {
            Comment comment = null;
            try
            {
                DateTime createdDtUtc;
                DateTime? sharedDtUtc = null;

                DateTime modifiedDtUtc;

                comment = new Comment();

                // The integer key is cast to CommentType and stored by name. An undefined value
                // keeps its number as text, so 99 becomes "99".
                comment.Type = ((CommentType)Convert.ToInt32(rdr["CommentsTypeKey"])).ToString();
                comment.Id = rdr["CommentsKey"].ToString();
                comment.Text = rdr["Content"].ToString();
                comment.SharedMode = ((CommentSharedMode)Convert.ToInt32(rdr["CommentsShareMode"])).ToString();

                // UserName fills both fields, and it is the value the ownership checks compare
                // with Identity.Name.
                comment.CreatedUserId = comment.CreatedUserGivenName = rdr["UserName"].ToString();

                // A direct cast throws on DBNull; the catch below rethrows it and aborts the
                // reader loop.
                createdDtUtc = (DateTime)rdr["CreationDateTimeUtc"];
                comment.DateCreated = new DateTimeOffset(DateTime.SpecifyKind(createdDtUtc, DateTimeKind.Utc));

                modifiedDtUtc = (DateTime)rdr["ModifiedDateTimeUtc"];
                comment.DateModified = new DateTimeOffset(DateTime.SpecifyKind(modifiedDtUtc, DateTimeKind.Utc));

                // DBNull.ToString() is empty, so a null shared time leaves SharedTime unset.
                if (!string.IsNullOrWhiteSpace(rdr["LastSharedDateTimeUtc"].ToString()))
                {
                    sharedDtUtc = (DateTime)rdr["LastSharedDateTimeUtc"];

                    comment.SharedTime = new DateTimeOffset(DateTime.SpecifyKind(sharedDtUtc.Value, DateTimeKind.Utc));
                }
            }
            catch (Exception)
            {
                throw;
            }

            return comment;
        }

        private static string BuildCommentSQLQuery(CommentQueryParameter queryParameter)
        {
            // Single quotes in each FQN are doubled and the list is joined with "','". For
            // example, ["A","B'C"] becomes "A','B''C". The outer quotes are not added here.
            var fqnString = string.Join("','", queryParameter.FQN.Select(s => s.Contains("'") ? s.Replace("'", "''") : s));
            // Type must be an exact enum name or number, otherwise this throws.
            var commentsTypeKey = Convert.ToInt32(Enum.Parse(typeof(CommentType), queryParameter.Type));

            // Format slots 0 to 4 are type key, start, end, FQN list and Top. The "o" round-trip
            // format keeps the offset, and .Value throws if a date is missing.
            string sqlQuery = string.Format(
                Resources.CommentsQuery,
                commentsTypeKey,
                queryParameter.StartDateTime.Value.ToString("o"),
                queryParameter.EndDateTime.Value.ToString("o"),
                fqnString,
                queryParameter.Top);

            // The share filter is appended before the ordering so that "Order By" ends the text.
            sqlQuery = AppendSharedModeInfoInQuery(queryParameter, sqlQuery);

            sqlQuery += " Order By C.DateTimeUtc";

            return sqlQuery;
        }

        /// <summary>
        /// Appends a WHERE fragment by share mode. Private and a null mode restrict rows to the
        /// logged-in user's own comments, Public restricts them to the public share mode, and All
        /// allows either. Any other value adds no clause.
        /// </summary>
        private static string AppendSharedModeInfoInQuery(CommentQueryParameter queryParameter, string sqlQuery)
        {
            if (queryParameter.SharedMode != null)
            {
                if (queryParameter.SharedMode.Equals(CommentSharedMode.Private.ToString(), StringComparison.InvariantCultureIgnoreCase)
                    && !string.IsNullOrEmpty(sqlQuery))
                {
                    sqlQuery += " and C.CommentsOwnerKey = @loggedInUserKey";
                }
                else if (queryParameter.SharedMode.Equals(CommentSharedMode.Public.ToString(), StringComparison.CurrentCultureIgnoreCase)
                    && !string.IsNullOrEmpty(sqlQuery))
                {
                    // Public is matched with the current culture; the appended value is the enum's
                    // integer, not its name.
                    sqlQuery += string.Format(" and C.CommentsShareMode = {0}", Convert.ToInt32(CommentSharedMode.Public));
                }
                else if (queryParameter.SharedMode.Equals(CommentSharedMode.All.ToString(), StringComparison.InvariantCultureIgnoreCase)
                   && !string.IsNullOrEmpty(sqlQuery))
                {
                    sqlQuery += string.Format(" and (C.CommentsOwnerKey = @loggedInUserKey or C.CommentsShareMode =  {0})", Convert.ToInt32(CommentSharedMode.Public));
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(sqlQuery))
                {
                    sqlQuery += " and C.CommentsOwnerKey = @loggedInUserKey";
                }
            }

            return sqlQuery;
        }

        private async Task<List<string>> RetrieveValidCommentIds(IEnumerable<string> ids, CommentResponse result)
        {
            // Retrieving the valid comments
            List<string> validDocIds = new List<string>();
            // A null ids throws here. A repeated id passes each time and appears in the list once
            // per occurrence.
            foreach (var id in ids)
            {
                var comment = await this.GetCommentByIdAsync(id, default(CancellationToken));
                if (comment == null)
                {
                    UpdateFailedResults(id, string.Format("Document id: '{0}' doesn't exist.", id), HttpStatusCode.NotFound, result);
                    continue;
                }

                // Same case-insensitive owner check as updates; deletes are rejected with 401.
                if (!comment.CreatedUserId.Equals(this.userPrincipal.Identity.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    UpdateFailedResults(id, string.Format("Document id: '{0}' is created by other user: you doesn't have permission to delete it.", id), HttpStatusCode.Unauthorized, result);
                    continue;
                }

                validDocIds.Add(id);
            }

            return validDocIds;
        }

        private static CommentResponse GetSuccessResponse()
        {
            // Every operation starts from this OK response and lowers it as failures occur.
            return new CommentResponse() { StatusCode = HttpStatusCode.OK, OperationStatus = CommentStatus.Success, ErrorMessage = string.Empty };
        }

        /// <summary>
        /// Records a failure keyed by document id and creates the list on first use.
        /// </summary>
        private void UpdateFailedResults(string docId, string errorMessage, HttpStatusCode statusCode, CommentResponse result)
        {
            if (result.FailedResults == null)
            {
                result.FailedResults = new List<CommentResult>();
            }

            // The overall status becomes the latest failure's code, so 404 followed by 401 leaves
            // 401.
            result.StatusCode = statusCode;
            result.FailedResults.Add(new CommentResult() { Id = docId, StatusCode = statusCode, ErrorMessage = errorMessage });
            // Set to PartialSuccess even when every item has failed.
            result.OperationStatus = CommentStatus.PartialSuccess;
        }

        /// <summary>
        /// Same as the id overload, but the key is built from the comment's dynamic properties
        /// because no usable id exists.
        /// </summary>
        private void UpdateFailedResults(Comment errorComment, string errorMessage, HttpStatusCode statusCode, CommentResponse result)
        {
            if (result.FailedResults == null)
            {
                result.FailedResults = new List<CommentResult>();
            }

            string reference = string.Empty;

            // A null DynamicProperties or a null value throws here. When this is called from a
            // catch block, that exception escapes to the enclosing batch catch.
            foreach (var keyValue in errorComment.DynamicProperties)
            {
                reference += keyValue.Key + ":" + keyValue.Value.ToString() + ";";
            }

            result.StatusCode = statusCode;
            result.FailedResults.Add(new CommentResult() { Id = reference, StatusCode = statusCode, ErrorMessage = errorMessage });
            result.OperationStatus = CommentStatus.PartialSuccess;
        }

        private static CommentResponse GetFailureResponse(string errMessage, HttpStatusCode statusCode)
        {
            // Used only by UpsertAsync, where it replaces the partly built response.
            return new CommentResponse() { StatusCode = statusCode, OperationStatus = CommentStatus.Failed, ErrorMessage = errMessage };
        }

        /// <summary>
        /// Changes an existing response in place, so FailedResults entries recorded earlier are
        /// kept alongside the failure message.
        /// </summary>
        private static void SetFailureResponse(string errMessage, HttpStatusCode statusCode, CommentResponse commentResponse)
        {
            commentResponse.StatusCode = statusCode;
            commentResponse.OperationStatus = CommentStatus.Failed;
            commentResponse.ErrorMessage = errMessage;
        }
    }
}
