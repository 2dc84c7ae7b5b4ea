/*
 * Runs a fixed set of SQL Server stored procedures that save, look up, search, audit and delete
 * chart-configuration content, plus a few helper calls for search-indexing messages and the
 * caller's user key. Each public method opens its own SqlConnection from the stored connection
 * string, runs one procedure, and closes the connection through using blocks, so the connection
 * string is the only shared state and calls can come in any order. Failures come back in three
 * styles: HResult codes, ContentResponse objects from ContentHelper, or rethrown exceptions from
 * IsContentNameExist and GetUserKey. GetUserContents calls GetUserKey when it filters results.
 */
using ElleLix.Historian.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;

namespace ElleLix.Historian.OData.Repositories
{
   /// <summary>
   ///     Content data Access class
   /// </summary>
   public class ContentSqlDataAccess
   {
      /// <summary>
      ///     The connection string
      /// </summary>
      private string connectionString;

      /// <summary>
      ///     Initializes a new instance of the <see cref="ContentSqlDataAccess" /> class.
      /// </summary>
      /// <param name="connectionString">The connection string.</param>
      public ContentSqlDataAccess(string connectionString)
      {
         // Stored without checks. A missing or malformed value only shows up when a method builds
         // or opens its connection inside its try block. There it becomes that method's failure
         // result, or an exception for the two methods that rethrow.
         this.connectionString = connectionString;
      }

      /// <summary>
      ///     Updates the user last accessed contents to database.
      /// </summary>
      /// <param name="contentUrl">URL of the content.</param>
      /// <returns>OK on success, STORAGEEXCEPTION on a database error, EXCEPTION on any other error</returns>
      public HResult CreateOrUpdateUserLastAccessedContents(string contentUrl)
      {
         // Building the connection, opening it and running the procedure all sit in the try block,
         // so each failure becomes a code instead of an exception. SqlException is caught first
         // because it also derives from Exception and would otherwise be reported as EXCEPTION.
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaUpdateChartConfigurationStatistics", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = contentUrl;
                  connection.Open();
                  command.ExecuteNonQuery();
               }
            }
         }
         catch (SqlException)
         {
            return HResult.STORAGEEXCEPTION;
         }
         catch (Exception)
         {
            return HResult.EXCEPTION;
         }

         return HResult.OK;
      }

      /// <summary>
      ///     create information about the shared Content to database.
      /// </summary>
      /// <param name="contentSqlDataEntity">The content to save.</param>
      /// <returns>ContentResponse</returns>
      public ContentResponse CreateContent(ContentSqlDataEntity contentSqlDataEntity)
      {
         try
         {
            // DynamicProperties goes to @LayoutInfo as JSON. GetContentLayout and GetUserContents
            // parse that column back as Dictionary<string, object>, so any change to this shape
            // must be made in all three places.
            var layoutData = JsonConvert.SerializeObject(contentSqlDataEntity.DynamicProperties);

            // Builds the table-valued argument for @ChartConfigurationKeyword: one column named
            // Keyword and one row per keyword, in list order, with duplicates kept. A null
            // Keywords list throws here and is reported through the failure response below.
            DataTable dtChartConfigKeywordsList = new DataTable();
            dtChartConfigKeywordsList.Locale = CultureInfo.InvariantCulture;
            dtChartConfigKeywordsList.Columns.Add("Keyword");

            foreach (var item in contentSqlDataEntity.Keywords)
            {
               dtChartConfigKeywordsList.Rows.Add(new object[] { item });
            }

            int timeAggregateInt;
            // Only the success flag is used. The string itself, not the parsed int, is what goes
            // to @TimeAggregate. For example, "5" is sent as "5", while "five", an empty string or
            // null is sent as DBNull.
            var validTimeAggregate = int.TryParse(contentSqlDataEntity.TimeAggregate, out timeAggregateInt);

            // The preset is sent only when the content type is not 2 and a preset is present. For
            // example, type 1 with preset "x" sends "x", but type 2 with the same preset sends
            // DBNull.
            var workbookSetPreset = contentSqlDataEntity.ContentType != 2  &&
                                    !string.IsNullOrEmpty(contentSqlDataEntity.TimePreset);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaSaveChartConfiguration", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationName", SqlDbType.NVarChar).Value = contentSqlDataEntity.ContentName;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = contentSqlDataEntity.URL;
                  command.Parameters.Add("@ChartConfigurationType", SqlDbType.TinyInt).Value = contentSqlDataEntity.ContentType;
                  command.Parameters.Add("@ChartConfigurationShareMode", SqlDbType.Int).Value = contentSqlDataEntity.ShareMode;
                  // A null date becomes DBNull. Any other date goes through ToUniversalTime, so
                  // Local and Unspecified kinds are shifted to UTC and Utc values are left
                  // unchanged.
                  command.Parameters.Add("@LastSharedDateTimeUtc", SqlDbType.DateTime2).Value = contentSqlDataEntity.LastSharedDate?.ToUniversalTime() ?? (object)DBNull.Value;
                  command.Parameters.Add("@TimeAggregate", SqlDbType.TinyInt).Value = validTimeAggregate ? contentSqlDataEntity.TimeAggregate: (object)DBNull.Value;
                  command.Parameters.Add("@TimePreset", SqlDbType.NVarChar).Value = workbookSetPreset ? contentSqlDataEntity.TimePreset : (object)DBNull.Value;
                  // A null or empty ChartType is stored as DBNull rather than an empty string.
                  command.Parameters.Add("@ChartType", SqlDbType.NVarChar).Value = string.IsNullOrEmpty(contentSqlDataEntity.ChartType) ? DBNull.Value:(object)contentSqlDataEntity.ChartType;
                  command.Parameters.Add("@MobileShareMode", SqlDbType.TinyInt).Value = contentSqlDataEntity.MobileShareMode;
                  command.Parameters.Add("@EmbedShareMode", SqlDbType.TinyInt).Value = contentSqlDataEntity.EmbedShareMode;
                  command.Parameters.Add("@LastAccessDateTimeUtc", SqlDbType.DateTime2).Value= contentSqlDataEntity.LastAccessDate?.ToUniversalTime() ?? (object)DBNull.Value;
                  command.Parameters.Add("@LayoutInfo", SqlDbType.NVarChar).Value = layoutData;
                  command.Parameters.Add("@ChartConfigurationKeyword", SqlDbType.Structured).Value = dtChartConfigKeywordsList;
                  connection.Open();
                  command.ExecuteNonQuery();
               }
            }
         }
         catch (Exception ex)
         {
            // Every failure, whether from SQL, JSON or a null input, gets HTTP 500 and a message
            // built from the URL, name, owner and the exception message.
            return ContentHelper.GetFailureResponse("Creation of content '" + contentSqlDataEntity.URL + "' content name '" + contentSqlDataEntity.ContentName + "' is failed for User Name: " + contentSqlDataEntity.OwnerId + ". Error: '" + ex.Message + "' ", HttpStatusCode.InternalServerError);
         }

         return ContentHelper.SuccessResponse;
      }

      /// <summary>
      /// Forwards the three strings unchanged to a single insert procedure and returns the shared
      /// success response or a 500 failure response.
      /// </summary>
      public ContentResponse InsertSearchIndexingMessage(string jobId, string indexingMessage, string documentType)
      {
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaSearchMessageInsert", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@JobId", SqlDbType.NVarChar).Value = jobId;
                  command.Parameters.Add("@IndexingMessage", SqlDbType.NVarChar).Value = indexingMessage;
                  command.Parameters.Add("@DocumentType", SqlDbType.NVarChar).Value = documentType;
                  connection.Open();
                  command.ExecuteNonQuery();
               }
            }
         }
         catch (SqlException sqlException)
         {
            // Both catch branches build the same message text and status. Only the kind of
            // exception caught differs.
            return ContentHelper.GetFailureResponse("Insert search indexing message falied with exception " + sqlException.Message + "' ", HttpStatusCode.InternalServerError);
         }
         catch (Exception exception)
         {
            return ContentHelper.GetFailureResponse("Insert search indexing message falied with exception " + exception.Message + "' ", HttpStatusCode.InternalServerError);
         }

         return ContentHelper.SuccessResponse;
      }

      /// <summary>
      /// Asks the procedure whether a content name is already used and reads its scalar result.
      /// Zero means false and any other integer means true. Unlike most methods here, errors are
      /// not turned into a result value.
      /// </summary>
      public bool IsContentNameExist(string contentName)
      {
         int isExist = 0;
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaCheckChartConfigurationNameExists", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationName", SqlDbType.NVarChar).Value = contentName;
                  connection.Open();
                  // The unboxing cast needs the scalar to be a boxed int. A null result (no rows)
                  // or another numeric type throws, and that exception reaches the caller.
                  isExist = (int)command.ExecuteScalar();
               }
            }
         }
         catch (Exception)
         {
            // Rethrows the exception unchanged with its stack trace, so callers must handle SQL
            // and cast errors themselves.
            throw;
         }

         return Convert.ToBoolean(isExist);
      }

      /// <summary>
      ///     Gets the content layout by URL.
      /// </summary>
      /// <param name="contentUrl">URL of the content.</param>
      /// <param name="contentSqlDataEntity">content entity which holds the result of content with layout.</param>
      /// <returns>
      ///     OK on success,
      ///     STORAGEEXCEPTION on a database error,
      ///     EXCEPTION on any other error
      /// </returns>
      public HResult GetContentLayout(string contentUrl, ref ContentSqlDataEntity contentSqlDataEntity)
      {
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaGetChartConfigurationLayout", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = contentUrl;

                  connection.Open();

                  using (SqlDataReader reader = command.ExecuteReader())
                  {
                     // Fills the caller's entity in place. Each row overwrites ChartType and
                     // DynamicProperties, so with several rows the last one wins. With no rows the
                     // entity is left as it was and OK is still returned. A null entity throws
                     // only once a row arrives, and is reported as EXCEPTION.
                     while (reader.Read())
                     {
                        contentSqlDataEntity.ChartType = Convert.ToString(reader["ChartType"], CultureInfo.InvariantCulture);
                        // Reverses the JSON serialization done in CreateContent.
                        contentSqlDataEntity.DynamicProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(Convert.ToString(reader["LayoutInfo"]));
                     }
                  }
               }
            }
         }
         catch (SqlException)
         {
            return HResult.STORAGEEXCEPTION;
         }
         catch (Exception)
         {
            return HResult.EXCEPTION;
         }

         return HResult.OK;
      }

      /// <summary>
      ///     Gets the content by name or url.
      /// </summary>
      /// <param name="contentName">content name</param>
      /// <param name="url">content url</param>
      /// <returns>
      ///     OK on success,
      ///     STORAGEEXCEPTION on a database error,
      ///     EXCEPTION on any other error
      /// </returns>
      public HResult GetUserContents(string contentName, string url, ContentQueryParameter query, bool filterEmbedShare, out List<ContentSqlDataEntity> contentSqlDataEntityList)
      {
         // Assigned before the try so the out parameter is always set. If a failure happens
         // midway, the list can still hold the rows read before it, unfiltered.
         contentSqlDataEntityList = new List<ContentSqlDataEntity>();
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaGetChartConfigurations", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationName", SqlDbType.NVarChar).Value = contentName;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = url;
                  // The same IncludeLayoutData flag is sent to the procedure and also decides
                  // below whether the LayoutInfo column is read, so the two uses must change
                  // together.
                  command.Parameters.Add("@LayoutDisplayInfo", SqlDbType.Bit).Value = query.IncludeLayoutData;
                  connection.Open();

                  using (SqlDataReader reader = command.ExecuteReader())
                  {
                     while (reader.Read())
                     {
                        // Read once into a local because this column may be DBNull and is checked
                        // before conversion.
                        var lastSharedDate = reader["LastSharedDateTimeUtc"];

                        // Apart from LastSharedDate, TimeAggregate and TimePreset, columns are
                        // converted directly. A DBNull in any other date or integer column throws
                        // InvalidCastException and the method returns EXCEPTION. Keywords starts
                        // empty and is filled from the second result set.
                        var contentSqlDataEntity = new ContentSqlDataEntity
                        {
                           ContentKey = Convert.ToInt32(reader["ChartConfigurationKey"], CultureInfo.InvariantCulture),
                           ContentName = Convert.ToString(reader["ChartConfigurationName"], CultureInfo.InvariantCulture),
                           URL = Convert.ToString(reader["ChartConfigurationUrl"], CultureInfo.InvariantCulture),
                           OwnerId = Convert.ToString(reader[InsightContentConstant.OWNERKEY], CultureInfo.InvariantCulture),
                           OwnerName = Convert.ToString(reader["ChartConfigurationOwnerName"], CultureInfo.InvariantCulture),
                           ChartType = Convert.ToString(reader["ChartType"], CultureInfo.InvariantCulture),
                           ContentType = Convert.ToInt32(reader["ChartConfigurationType"], CultureInfo.InvariantCulture),
                           CreationDateTime = Convert.ToDateTime(reader["CreationDateTimeUtc"], CultureInfo.InvariantCulture),
                           LastAccessDate = Convert.ToDateTime(reader["LastAccessDateTimeUtc"], CultureInfo.InvariantCulture),
                           LastSharedDate = lastSharedDate == DBNull.Value? null : (DateTime?)Convert.ToDateTime(lastSharedDate, CultureInfo.InvariantCulture),
                           EmbedShareMode = (EmbedShareMode)Convert.ToInt32(reader["EmbedShareMode"], CultureInfo.InvariantCulture),
                           MobileShareMode = (MobileShareMode)Convert.ToInt32(reader["MobileShareMode"], CultureInfo.InvariantCulture),
                           ShareMode = (AnalysisShareMode)Convert.ToInt32(reader["ChartConfigurationShareMode"], CultureInfo.InvariantCulture),
                           Keywords = new List<string>(),
                           DynamicProperties = new Dictionary<string, object>()
                        };

                        // Nullable text columns become null rather than an empty string.
                        contentSqlDataEntity.TimeAggregate = (reader["TimeAggregate"] != DBNull.Value) ? Convert.ToString(reader["TimeAggregate"], CultureInfo.InvariantCulture) : null;
                        contentSqlDataEntity.TimePreset = (reader["TimePreset"] != DBNull.Value) ? Convert.ToString(reader["TimePreset"], CultureInfo.InvariantCulture) : null;

                        // Without the flag, DynamicProperties stays the empty dictionary set
                        // above.
                        if (query.IncludeLayoutData)
                        {
                           contentSqlDataEntity.DynamicProperties = JsonConvert.DeserializeObject<Dictionary<string, object>>(Convert.ToString(reader["LayoutInfo"]));
                        }

                        contentSqlDataEntityList.Add(contentSqlDataEntity);
                     }

                     // The procedure's second result set holds keyword rows, each linked to a
                     // content by ChartConfigurationKey.
                     reader.NextResult();
                     while (reader.Read())
                     {
                        // The unboxing cast requires the key column to be an int.
                        var chartConfigKey = (int)reader["ChartConfigurationKey"];

                        // Scans the list for the first entity with this key and adds the keyword
                        // only to it. For example, rows (7, "flow") and (7, "temp") both go to
                        // content 7. Keys with no matching content are skipped.
                        foreach (var chartConfigEntity in
                            contentSqlDataEntityList.Where(
                            contentSqlEntity => contentSqlEntity.ContentKey == chartConfigKey))
                        {
                           chartConfigEntity.Keywords.Add(Convert.ToString(reader["Keyword"], CultureInfo.InvariantCulture));

                           break;
                        }
                     }
                  }
               }
            }

            // Filtering runs after the first connection has been closed.
            if (filterEmbedShare)
            {
               // GetUserKey opens its own connection. An exception there is caught below and
               // returned as STORAGEEXCEPTION or EXCEPTION.
               var userKey = this.GetUserKey();
               // Keeps the caller's own contents plus tenant-mode shares. For example, with user
               // key 12, owner "12" is kept and owner "30" is kept only in AnalysisTenantMode. A
               // non-numeric owner such as "" throws FormatException, returned as EXCEPTION.
               contentSqlDataEntityList = contentSqlDataEntityList.Where(entity => userKey == Convert.ToInt32(entity.OwnerId) || entity.ShareMode == AnalysisShareMode.AnalysisTenantMode).ToList();
            }
         }
         catch (SqlException)
         {
            return HResult.STORAGEEXCEPTION;
         }
         catch (Exception)
         {
            return HResult.EXCEPTION;
         }

         return HResult.OK;
      }

      /// <summary>
      ///     Gets the user key of the current user.
      /// </summary>
      /// <returns>User key of user.</returns>
      public int GetUserKey()
      {
         // Runs a parameterless procedure and takes its integer return value as the key. Every
         // error propagates to the caller.
         int userKey = 0;

         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaGetUserKey", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;

                  // A ReturnValue-direction parameter captures the procedure's RETURN value
                  // instead of a result set. Its name has no bearing on which value it receives.
                  SqlParameter returnValue = new SqlParameter();
                  returnValue.ParameterName = "@return";
                  returnValue.Direction = ParameterDirection.ReturnValue;

                  command.Parameters.Add(returnValue);
                  connection.Open();
                  command.ExecuteNonQuery();

                  // The return value is filled in only after execution, so this read must follow
                  // ExecuteNonQuery.
                  userKey = (int)returnValue.Value;
               }
            }
         }
         catch (Exception)
         {
            throw;
         }

         return userKey;
      }

      /// <summary>
      ///     Gets the content URLs for keywords.
      /// </summary>
      /// <param name="listOfKeywordsForSearch">The list of keywords for search.</param>
      /// <param name="contentsUrl">The content URLs output parameter.</param>
      /// <returns></returns>
      public HResult GetContentUrlForKeywords(List<string> listOfKeywordsForSearch, out List<string> contentsUrl)
      {
         // Created before the try so the out parameter is set even when the method fails. It can
         // be partly filled if the failure happens while rows are being copied.
         contentsUrl = new List<string>();
         DataTable dtChartConfigKeywordsList = null;
         DataTable dtResultTable = null;
         try
         {
            dtChartConfigKeywordsList = new DataTable();
            dtChartConfigKeywordsList.Locale = CultureInfo.InvariantCulture;
            dtChartConfigKeywordsList.Columns.Add("Keyword");

            // Each search keyword becomes one row of the table-valued @Keyword argument. An empty
            // list sends an empty table, and a null list throws and returns EXCEPTION.
            foreach (var item in listOfKeywordsForSearch)
            {
               dtChartConfigKeywordsList.Rows.Add(new object[] { item });
            }

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaGetChartConfigurationsForKeywords", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@Keyword", SqlDbType.Structured).Value = dtChartConfigKeywordsList;

                  connection.Open();

                  // DataTable.Load reads the whole result set into memory before the URLs are
                  // copied out.
                  SqlDataReader reader = command.ExecuteReader();
                  dtResultTable = new DataTable();
                  dtResultTable.Locale = CultureInfo.InvariantCulture;
                  dtResultTable.Load(reader);

                  foreach (DataRow row in dtResultTable.Rows)
                  {
                     // Only the first column of each row is used. A DBNull value fails the string
                     // cast and the method returns EXCEPTION.
                     contentsUrl.Add((string)row[0]);
                  }
               }
            }
         }
         catch (SqlException)
         {
            return HResult.STORAGEEXCEPTION;
         }
         catch (Exception)
         {
            return HResult.EXCEPTION;
         }
         finally
         {
            // The finally block runs after the catch returns too, so both tables are disposed on
            // every exit path once they exist.
            if (dtChartConfigKeywordsList != null)
            {
               dtChartConfigKeywordsList.Dispose();
            }

            if (dtResultTable != null)
            {
               dtResultTable.Dispose();
            }
         }

         return HResult.OK;
      }

      /// <summary>
      ///     Inserts the audit log to database.
      /// </summary>
      /// <param name="url">URL of the content.</param>
      /// <param name="actionDescription">Description of the audited action.</param>
      /// <returns>ContentResponse</returns>
      public ContentResponse InsertAuditLog(string url, string actionDescription)
      {
         // Writes one audit entry for a content URL through a procedure and returns the shared
         // success response or a 500 failure response.
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaInsertChartConfigurationAuditLog", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = url;
                  command.Parameters.Add("@AuditLogDescription", SqlDbType.NVarChar).Value = actionDescription;
                  connection.Open();
                  command.ExecuteNonQuery();
               }
            }
         }
         catch (SqlException sqlException)
         {
            return ContentHelper.GetFailureResponse("Insert audit log failed with exception " + sqlException.Message + "' ", HttpStatusCode.InternalServerError);
         }
         catch (Exception exception)
         {
            return ContentHelper.GetFailureResponse("Insert audit log failed with exception " + exception.Message + "' ", HttpStatusCode.InternalServerError);
         }

         return ContentHelper.SuccessResponse;
      }

      /// <summary>
      ///     Deletes the content.
      /// </summary>
      /// <param name="contentUrl">The content URL which need to be deleted</param>
      /// <returns>ContentResponse</returns>
      public ContentResponse DeleteContent(string contentUrl)
      {
         // Removes the content with this URL through a procedure. Both SQL and other errors come
         // back as HTTP 500 with the exception message.
         try
         {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
               using (SqlCommand command = new SqlCommand("aaDeleteChartConfiguration", connection))
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.Parameters.Add("@ChartConfigurationUrl", SqlDbType.NVarChar).Value = contentUrl;
                  connection.Open();
                  command.ExecuteNonQuery();
               }
            }
         }
         catch (SqlException ex)
         {
            return ContentHelper.GetFailureResponse("Exception while deleting content " + ex.Message, HttpStatusCode.InternalServerError);
         }
         catch (Exception ex)
         {
            return ContentHelper.GetFailureResponse("Exception while deleting content " + ex.Message, HttpStatusCode.InternalServerError);
         }

         return ContentHelper.SuccessResponse;
      }
   }
}
