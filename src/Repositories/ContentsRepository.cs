/*
 * Implements create, read, update, duplicate, overwrite and delete of saved contents on top of the
 * SQL data access object, and keeps a search index in step by queuing JSON indexing messages after
 * each write. UpsertAsync chooses one path from the Overwrite, Update and Duplicate flags, and
 * otherwise creates new content; each path converts the content through the SQL adapter, writes it
 * with CreateContent, can push tenant sharing down to dashboard items, then queues a create or
 * update index message. Deletes remove the database row first and then queue an index delete.
 * Reads pick a lookup by URL, name, embed chart, keywords or none, and convert the rows back to
 * content models.
 */
namespace ElleLix.Historian.OData.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Newtonsoft.Json;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.Repositories;

    /// <summary>
    /// Contents repository to provide CRUD for contents
    /// </summary>
    public class ContentsRepository : IContentRepository
    {
        /// <summary>
        /// Clientapp content data access object.
        /// </summary>
        private ContentSqlDataAccess contentDataAccess;

        /// <summary>
        /// Contains the content SQL data adapter.
        /// </summary>
        private ContentSqlDataAdapter contentSqlDataAdapter;

        /// <summary>
        /// Principal supplied by the caller; it is used only for the administrator role check that
        /// guards overwrites.
        /// </summary>
        private IPrincipal userPrincipal;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentsRepository"/>class.
        /// </summary>
        /// <param name="userPrincipal">User principal object</param>
        public ContentsRepository(IPrincipal userPrincipal)
        {
            this.userPrincipal = userPrincipal;
            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");
            // Every database call in this class goes through this one data access object, built
            // from the shared connection string.
            this.contentDataAccess = new ContentSqlDataAccess(DatabaseHelper.ConnectionString);
            this.contentSqlDataAdapter = new ContentSqlDataAdapter();
        }

        /// <summary>
        /// Delete contents based on the url provided
        /// </summary>
        /// <param name="urls">Urls of the contents to delete</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>ContentResponse object</returns>
        public async Task<ContentResponse> DeleteAsync(IEnumerable<string> urls, CancellationToken cancellationToken)
        {
            // Each url is handled on its own, and a failed url does not stop the ones after it;
            // any exception ends the loop and becomes a single 500 failure response.
            try
            {
                var response = ContentHelper.SuccessResponse;
                foreach (var url in urls)
                {
                    var contentResponse = ContentHelper.SuccessResponse;
                    // A null or empty url marks the whole response as a bad request with its
                    // message and never reaches the data layer.
                    if (string.IsNullOrEmpty(url))
                    {
                        response.OperationStatus = ContentStatus.Failure;
                        response.StatusCode = System.Net.HttpStatusCode.BadRequest;
                        response.ErrorMessage = "Content Url is empty";
                    }
                    else
                    {
                        contentResponse = this.DeleteContentByUrl(url);
                    }

                    // A url that fails is recorded in FailedResults with its own status code and
                    // message, and the overall status becomes Failure; urls that succeed add
                    // nothing.
                    if (!contentResponse.OperationStatus.Equals(ContentStatus.Success))
                    {
                        response.OperationStatus = ContentStatus.Failure;
                        response.FailedResults = response.FailedResults ?? new List<ContentResult>();
                        response.FailedResults.Add(new ContentResult() { StatusCode = contentResponse.StatusCode, ErrorMessage = contentResponse.ErrorMessage });
                    }
                }

                // All the work above runs synchronously, so the task returned here has already
                // completed.
                return await Task.FromResult(response);
            }
            catch (Exception e)
            {
                return ContentHelper.GetFailureResponse("Failed to delete content. Encountered an exception '" + e.Message + "'", System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Delete content by url
        /// </summary>
        /// <param name="url">Url to identify content</param>
        /// <returns>Content response</returns>
        private ContentResponse DeleteContentByUrl(string url)
        {
            // Deletes one content in three steps: look it up, delete the row, then queue a
            // search-index delete. The first step that fails returns a 500 failure.
            var response = ContentHelper.SuccessResponse;
            List<ContentSqlDataEntity> contents;

            ContentQueryParameter queryParameter = new ContentQueryParameter() { IncludeLayoutData = false };
            // The lookup passes an empty name and this url, and skips layout data because only the
            // content name is needed. If nothing matches, nothing is deleted.
            if (this.contentDataAccess.GetUserContents(string.Empty, url, queryParameter, true, out contents) != HResult.OK || !contents.Any())
            {
                return ContentHelper.GetFailureResponse("Exception when retrieve content url:'" + url + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            response = this.contentDataAccess.DeleteContent(url);
            if (!response.OperationStatus.Equals(ContentStatus.Success))
            {
                // The name from the lookup row is used in the message because the caller passed
                // only the url.
                return ContentHelper.GetFailureResponse("Error while deleting content url:'" + url + "' Name:'" + contents.FirstOrDefault().ContentName + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            // The search message id is built from the stored name, so the lookup has to run before
            // the row is deleted.
            return this.DeleteContentFromSearch(contents.FirstOrDefault().ContentName, url);
        }

        /// <summary>
        /// Get contents as per the query input
        /// </summary>
        /// <param name="query">Query parameter</param>
        /// <returns>Repository response</returns>
        public async Task<RepositoryResponse<Content>> GetContentsAsync(ContentQueryParameter query)
        {
            // Lookup failures come back from ListContents as HResult codes; only the two exception
            // codes become a thrown exception, and any other non-OK code gives the empty list that
            // ListContents set up.
            try
            {
                List<Content> contentEntityList;
                HResult result = this.ListContents(query, out contentEntityList);
                if (result == HResult.STORAGEEXCEPTION || result == HResult.EXCEPTION)
                {
                    throw new Exception("Failed to get contents. Error: " + result);
                }

                if (contentEntityList == null)
                {
                    return await Task.FromResult(new RepositoryResponse<Content>(new List<Content>(), 0, new System.Collections.Specialized.NameValueCollection()));
                }

                // The total count is the number of converted items, so no paging total is reported
                // apart from what was returned.
                return await Task.FromResult(new RepositoryResponse<Content>(contentEntityList, contentEntityList.Count, new System.Collections.Specialized.NameValueCollection()));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Picks one write path from the request flags, checked in this order: Overwrite, then
        /// Update, then Duplicate (only when a name is given). If none is set, new content is
        /// created. A null request returns a plain success response and writes nothing.
        /// </summary>
        public async Task<ContentResponse> UpsertAsync(Content contentData, CancellationToken cancellationToken)
        {
            var response = ContentHelper.SuccessResponse;
            try
            {
                if (contentData == null)
                {
                    return response;
                }

                if (contentData.Overwrite)
                {
                    return this.OverwriteContent(contentData);
                }
                else if (contentData.Update)
                {
                    return this.UpdateContent(contentData);
                }
                else if (contentData.Duplicate &&
                   !string.IsNullOrEmpty(contentData.Name))
                {
                    return this.DuplicateContent(contentData);
                }

                // Content names arrive URL-encoded twice. For example "My%2520Report" decodes to
                // "My%20Report" and then to "My Report", and this decoded form is what the
                // existence check uses.
                string decodedContentName = HttpUtility.UrlDecode(HttpUtility.UrlDecode(contentData.Name));
                if (!contentData.Update && this.contentDataAccess.IsContentNameExist(decodedContentName))
                {
                    // A name that already exists gives 409 Conflict before anything is written.
                    return ContentHelper.GetFailureResponse("Content Name exist '" + decodedContentName + "', Please select different name", System.Net.HttpStatusCode.Conflict);
                }

                if (contentData.SharedMode == 3
                    || contentData.SharedMode == 3)
                {
                    // Audit entry for content that is created with SharedMode 3, keyed by the
                    // request URL.
                    this.contentDataAccess.InsertAuditLog(contentData.URL, "Shared as Embed Public");
                }

                // A null result from the adapter means the request could not be mapped to a row;
                // this is reported as a 500 and nothing is stored.
                ContentSqlDataEntity contentSqlDataEntity = this.contentSqlDataAdapter.ConvertToContentSqlDataEntity(contentData);
                if (contentSqlDataEntity == null)
                {
                    return ContentHelper.GetFailureResponse("Fail in Convert to Content Sql DataEntity '" + contentData.Name + "'", System.Net.HttpStatusCode.InternalServerError);
                }

                response = this.contentDataAccess.CreateContent(contentSqlDataEntity);
                if (response.OperationStatus != ContentStatus.Success)
                {
                    return ContentHelper.GetFailureResponse("Fail in create content name '" + decodedContentName + " Error: " + response.ErrorMessage + "'", System.Net.HttpStatusCode.InternalServerError);
                }

                // Tenant-shared content also promotes the items listed in its DashboardContents to
                // tenant sharing, so viewers of the dashboard can open its parts.
                if (contentSqlDataEntity.ShareMode == AnalysisShareMode.AnalysisTenantMode && contentSqlDataEntity != null)
                {
                    response = this.SetContentShareModeToTenant(contentSqlDataEntity.DashboardContents, contentSqlDataEntity.LastSharedDate);
                }

                // The search index is only queued when the row write and any tenant propagation
                // both succeeded. On success the status becomes 201 Created and the request
                // content is echoed back in Contents.
                if (response.OperationStatus == ContentStatus.Success)
                {
                    response = this.InsertUpdateSearchIndex(contentData, InsightContentConstant.CREATE);
                    if (response.OperationStatus != ContentStatus.Success)
                    {
                        return ContentHelper.GetFailureResponse("Fail in Insert searchIndex content name '" + decodedContentName + " Error: " + response.ErrorMessage + "'", System.Net.HttpStatusCode.InternalServerError);
                    }

                    response.StatusCode = System.Net.HttpStatusCode.Created;
                    response.Contents.Add(contentData);
                }

                return await Task.FromResult(response);
            }
            catch (Exception e)
            {
                // On the plain create path an exception may leave a half-finished create, so a
                // search delete is queued for the name and URL. The Overwrite, Update and
                // Duplicate paths skip this.
                if (!contentData.Overwrite && !contentData.Update && !contentData.Duplicate)
                {
                    this.DeleteContentFromSearch(contentData.Name, contentData.URL);
                }

                return ContentHelper.GetFailureResponse("Failed to add/update content. Encountered an exception '" + e.Message + "'", System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Queue a search indexing message for the content.
        /// </summary>
        /// <param name="contentData">Content entity</param>
        /// <param name="createUpdate">Search index operation</param>
        /// <returns>status</returns>
        private ContentResponse InsertUpdateSearchIndex(Content contentData, string createUpdate)
        {
            // The same tick value goes into the queue key and into the message id inside the JSON.
            // The key uses the raw name and the JSON uses the decoded name.
            long utcTicks = DateTime.UtcNow.Ticks;
            var jsonData = GetSearchIndexingQueueJsonDataForAddOrUpdate(contentData, contentData.URL, string.Empty, createUpdate, utcTicks);
            // The queue key is name plus "_" plus ticks, so repeated saves of one content produce
            // distinct messages.
            return this.contentDataAccess.InsertSearchIndexingMessage(contentData.Name + "_" + utcTicks, jsonData, InsightContentConstant.SAVEDCONTENT);
        }

        /// <summary>
        /// Update content
        /// </summary>
        /// <param name="contentData">Content entity</param>
        /// <returns>response</returns>
        private ContentResponse UpdateContent(Content contentData)
        {
            // Updates an existing content while keeping its creation time, its audit trail and,
            // for layout content, its stored layout properties.
            ContentResponse response = ContentHelper.SuccessResponse;
            List<ContentSqlDataEntity> contentSqlDataEntityCurrentList;
            ContentQueryParameter queryParameter = new ContentQueryParameter() { IncludeLayoutData = true };
            // The stored record is found by name first; if that finds nothing, it falls back to
            // the request URL. Failing both gives a 500.
            if (this.contentDataAccess.GetUserContents(contentData.Name, string.Empty, queryParameter, true, out contentSqlDataEntityCurrentList) != HResult.OK || !contentSqlDataEntityCurrentList.Any())
            {
                if (this.contentDataAccess.GetUserContents(string.Empty, contentData.URL, queryParameter, true, out contentSqlDataEntityCurrentList) != HResult.OK || !contentSqlDataEntityCurrentList.Any())
                {
                    return ContentHelper.GetFailureResponse("Exception when retriving content url '" + contentData.URL + "'", System.Net.HttpStatusCode.InternalServerError);
                }
            }

            var contentSqlEntityCurrent = contentSqlDataEntityCurrentList.FirstOrDefault();
            var decodedContentName = HttpUtility.UrlDecode(HttpUtility.UrlDecode(contentData.Name));
            // A conflict arises only when the record found has a different URL from the request
            // and the name exists. For example, renaming content at URL "x" to a name stored at
            // URL "y" finds "y" by name, sees that URL differs, and returns 409.
            if (contentData.URL != contentSqlEntityCurrent.URL && this.contentDataAccess.IsContentNameExist(contentData.Name))
            {
                return ContentHelper.GetFailureResponse("Duplicate name already exists. Please use a different content name ", System.Net.HttpStatusCode.Conflict);
            }

            // Carries over the stored creation time so that rewriting the row does not reset it.
            contentData.CreatedDateTime = contentSqlEntityCurrent.CreationDateTime;
            ContentSqlDataEntity contentSqlDataEntity = this.contentSqlDataAdapter.ConvertToContentSqlDataEntity(contentData);
            if (contentSqlDataEntity == null)
            {
                return ContentHelper.GetFailureResponse("Fail to convert content '" + decodedContentName + "' to sql data entity.", System.Net.HttpStatusCode.InternalServerError);
            }

            // SharedMode 1 clears the shared date. Other modes parse SharedDateTime with the
            // invariant culture when it is present and otherwise keep the date the adapter
            // produced.
            if (contentData.SharedMode == 1)
            {
                contentSqlDataEntity.LastSharedDate = null;
            }
            else
            {
                contentSqlDataEntity.LastSharedDate = string.IsNullOrEmpty(Convert.ToString(contentData.SharedDateTime)) ? contentSqlDataEntity.LastSharedDate : DateTime.Parse(Convert.ToString(contentData.SharedDateTime), CultureInfo.InvariantCulture);
            }

            // Worked out against the stored record before the write. An audit entry is only
            // written when the content is going to SharedMode 3 or is already embed-public, which
            // covers revoking as well as sharing.
            string actiondescription = GetActionDescriptionForUpdate(contentData, contentSqlEntityCurrent);
            if (contentData.SharedMode == 3
                || contentSqlEntityCurrent.EmbedShareMode == EmbedShareMode.EmbedPublicMode)
            {
                if (!string.IsNullOrEmpty(actiondescription))
                {
                    this.contentDataAccess.InsertAuditLog(contentData.URL, actiondescription);
                }
            }

            // For this content type the stored layout must exist and hold dynamic properties, or
            // the update fails with a 500. If the request carries no properties, the stored ones
            // are reused so the update does not wipe the layout.
            if (contentSqlDataEntity.ContentType == InsightContentConstant.CTYPE)
            {
                ContentSqlDataEntity contentSqlDataEntityExists = new ContentSqlDataEntity();
                this.contentDataAccess.GetContentLayout(contentSqlDataEntity.URL, ref contentSqlDataEntityExists);
                if (contentSqlDataEntityExists?.DynamicProperties == null || !contentSqlDataEntityExists.DynamicProperties.Any())
                {
                    return ContentHelper.GetFailureResponse("Fail to get content layout '" + decodedContentName + "'", System.Net.HttpStatusCode.InternalServerError);
                }

                if (contentSqlDataEntity.DynamicProperties == null)
                {
                    contentSqlDataEntity.DynamicProperties = contentSqlDataEntityExists.DynamicProperties;
                }
            }

            // Copies the adapter's keywords back onto the request so that the search message built
            // from the request matches what was stored.
            contentData.Keywords = contentSqlDataEntity.Keywords;
            // The update is written through CreateContent, the same call the create path uses.
            response = this.contentDataAccess.CreateContent(contentSqlDataEntity);
            if (response.OperationStatus != ContentStatus.Success)
            {
                return ContentHelper.GetFailureResponse("Fail to create content '" + decodedContentName + "' Error: " + response.ErrorMessage, System.Net.HttpStatusCode.InternalServerError);
            }

            if (contentSqlDataEntity.ShareMode == AnalysisShareMode.AnalysisTenantMode)
            {
                response = this.SetContentShareModeToTenant(contentSqlDataEntity.DashboardContents, contentSqlDataEntity.LastSharedDate);
            }

            if (response.OperationStatus == ContentStatus.Success)
            {
                // Queued as an UPDATE operation. If this fails the row has already been written,
                // but the response is still a 500.
                response = this.InsertUpdateSearchIndex(contentData, InsightContentConstant.UPDATE);
                if (response.OperationStatus != ContentStatus.Success)
                {
                    return ContentHelper.GetFailureResponse("Fail in update searchIndex content name '" + contentSqlDataEntity.ContentName + " Error: " + response.ErrorMessage + "'", System.Net.HttpStatusCode.InternalServerError);
                }

                response.Contents.Add(contentData);
            }

            return response;
        }

        /// <summary>
        /// Duplicate content
        /// </summary>
        /// <param name="contentData">Content entity</param>
        /// <returns>Response</returns>
        private ContentResponse DuplicateContent(Content contentData)
        {
            // Copies stored content under a new name and a new URL. The copy starts fully private,
            // whatever the source's sharing was.
            ContentResponse response = ContentHelper.SuccessResponse;
            // The new name must be unused, and this is checked before the source is loaded.
            if (this.contentDataAccess.IsContentNameExist(contentData.Name))
            {
                return ContentHelper.GetFailureResponse("Duplicate name already exists. Please use a different content name' ", System.Net.HttpStatusCode.Conflict);
            }

            List<ContentSqlDataEntity> contentSqlDataEntityCurrentList;
            ContentQueryParameter queryParameter = new ContentQueryParameter() { IncludeLayoutData = true };
            // The source is found by the request URL; at this point contentData.URL still holds
            // the source's URL.
            if (this.contentDataAccess.GetUserContents(string.Empty, contentData.URL, queryParameter, true, out contentSqlDataEntityCurrentList) != HResult.OK || !contentSqlDataEntityCurrentList.Any())
            {
                return ContentHelper.GetFailureResponse("Exception when retriving content url '" + contentData.URL + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            var contentSqlDataEntityCurrent = contentSqlDataEntityCurrentList.FirstOrDefault();
            // A new short GUID replaces the URL on both the row and the request, so the audit log,
            // the search message and the response all use the copy's URL.
            contentSqlDataEntityCurrent.URL = contentData.URL = ContentHelper.GenerateShortGuid();
            contentSqlDataEntityCurrent.ContentName = contentData.Name;
            contentSqlDataEntityCurrent.ContentType = contentSqlDataEntityCurrent.ContentType;
            // The copy's creation time comes from the request's LastModifiedDateTime, not from the
            // source's creation time.
            contentSqlDataEntityCurrent.CreationDateTime = contentData.LastModifiedDateTime;
            // Worked out before sharing is reset, so it compares against the source's name and
            // sharing modes.
            var actiondescription = GetActionDescriptionForUpdate(contentData, contentSqlDataEntityCurrent);
            if (contentData.SharedMode == 3
                || contentSqlDataEntityCurrent.EmbedShareMode == EmbedShareMode.EmbedPublicMode)
            {
                if (!string.IsNullOrEmpty(actiondescription))
                {
                    this.contentDataAccess.InsertAuditLog(contentData.URL, actiondescription);
                }
            }

            // Analysis, embed and mobile sharing are all reset to private, so a copy never
            // inherits public or tenant access.
            contentSqlDataEntityCurrent.ShareMode = AnalysisShareMode.AnalysisPrivateMode;
            contentSqlDataEntityCurrent.EmbedShareMode = EmbedShareMode.EmbedPrivateMode;
            contentSqlDataEntityCurrent.MobileShareMode = MobileShareMode.MobilePrivateMode;
            contentData.Keywords = contentSqlDataEntityCurrent.Keywords;
            response = this.contentDataAccess.CreateContent(contentSqlDataEntityCurrent);
            if (response.OperationStatus != ContentStatus.Success)
            {
                return ContentHelper.GetFailureResponse("Fail to create content '" + contentData.Name + "' Error: " + response.ErrorMessage, System.Net.HttpStatusCode.InternalServerError);
            }

            if (response.OperationStatus == ContentStatus.Success)
            {
                // Indexed as a CREATE because the copy is a new document under its new URL.
                response = this.InsertUpdateSearchIndex(contentData, InsightContentConstant.CREATE);
                if (response.OperationStatus != ContentStatus.Success)
                {
                    return ContentHelper.GetFailureResponse("Fail to update search index '" + contentData.Name + "' Error: " + response.ErrorMessage, System.Net.HttpStatusCode.InternalServerError);
                }

                response.StatusCode = System.Net.HttpStatusCode.Created;
                response.Contents.Add(contentData);
            }

            return response;
        }

        /// <summary>
        /// Get status description string.
        /// </summary>
        /// <param name="contentData">Content entity</param>
        /// <param name="contentSqlDataEntityCurrent">Content Sql Data Entity Current</param>
        /// <returns>status string</returns>
        private static string GetActionDescriptionForUpdate(Content contentData, ContentSqlDataEntity contentSqlDataEntityCurrent)
        {
            // Picks one audit description. The checks run in order and the first match wins; each
            // branch pairs SharedMode 3 with the public analysis mode. For example, stored name
            // "A", requested name "B" and SharedMode 3 gives RENAMED even if the sharing also
            // changed. A stored public record requested with SharedMode 2 gives REVOKEDFROMPUBLIC.
            // When nothing else matches the result is UPDATED, so it is never empty.
            string statusDescription = string.Empty;
            if (contentSqlDataEntityCurrent.ContentName != contentData.Name && contentData.SharedMode == 3)
            {
                statusDescription = InsightContentConstant.RENAMED;
            }
            else if (contentSqlDataEntityCurrent.ShareMode != AnalysisShareMode.AnalysisPublicMode && contentData.SharedMode == 3)
            {
                statusDescription = InsightContentConstant.SHAREDTOPUBLIC;
            }
            else if (contentSqlDataEntityCurrent.ShareMode == AnalysisShareMode.AnalysisPublicMode && contentData.SharedMode != 3)
            {
                statusDescription = InsightContentConstant.REVOKEDFROMPUBLIC;
            }
            else
            {
                statusDescription = InsightContentConstant.UPDATED;
            }

            return statusDescription;
        }

        /// <summary>
        /// Builds a delete message: the id is the decoded name plus the ticks, and a single body
        /// entry carries the URL and the operation, with no keywords or fields.
        /// </summary>
        private static string GetSearchIndexingQueueJsonDataForDelete(string inputContentName, string url, string tenantId, string operation, long utcTicks)
        {
            string contentName = HttpUtility.UrlDecode(HttpUtility.UrlDecode(inputContentName));

            SearchIndexQueuingInfo searchIndexQueuingInfo = new SearchIndexQueuingInfo();
            searchIndexQueuingInfo._messageid = contentName + "_" + utcTicks;
            searchIndexQueuingInfo._tenantid = tenantId;

            SearchIndexQueuingInfoBody searchIndexQueuingInfoBody = new SearchIndexQueuingInfoBody();
            searchIndexQueuingInfoBody._id = url;
            searchIndexQueuingInfoBody._operation = operation;

            searchIndexQueuingInfo._body = new SearchIndexQueuingInfoBody[] { searchIndexQueuingInfoBody };

            return JsonConvert.SerializeObject(searchIndexQueuingInfo);
        }

        /// <summary>
        /// Queues a "Delete" indexing message with an empty tenant id. The key follows the same
        /// name-plus-ticks pattern as create and update messages.
        /// </summary>
        private ContentResponse DeleteContentFromSearch(string contentName, string url)
        {
            long utcTicks = DateTime.UtcNow.Ticks;
            var jsonData = GetSearchIndexingQueueJsonDataForDelete(contentName, url, string.Empty, "Delete", utcTicks);
            return this.contentDataAccess.InsertSearchIndexingMessage(contentName + "_" + utcTicks, jsonData, InsightContentConstant.SAVEDCONTENT);
        }

        /// <summary>
        /// Share contents to tenant.
        /// </summary>
        /// <param name="chartConfigurationUrls">chart config urls</param>
        /// <param name="sharedDate">Shared date</param>
        /// <returns>Status</returns>
        private ContentResponse SetContentShareModeToTenant(List<DashboardContentSqlEntity> chartConfigurationUrls, DateTime? sharedDate)
        {
            // Moves the dashboard's items to tenant sharing one at a time. A null list returns
            // success right away.
            ContentResponse response = ContentHelper.SuccessResponse;
            try
            {
                if (chartConfigurationUrls == null)
                {
                    return response;
                }

                List<ContentSqlDataEntity> contents;
                foreach (var chartConfigUrl in chartConfigurationUrls)
                {
                    ContentQueryParameter queryParameter = new ContentQueryParameter();
                    queryParameter.IncludeLayoutData = true;
                    // Every listed item must resolve by its chart configuration URL. The first one
                    // that does not ends the loop with a 500, and items already promoted stay
                    // promoted.
                    if (this.contentDataAccess.GetUserContents(string.Empty, chartConfigUrl.ChartConfigurationUrl, queryParameter, true, out contents) != HResult.OK || !contents.Any())
                    {
                        return ContentHelper.GetFailureResponse("Exception when retriving content url: '" + chartConfigUrl.ChartConfigurationUrl + "'", System.Net.HttpStatusCode.InternalServerError);
                    }

                    var contentSqlEntityCurrent = contents.FirstOrDefault();
                    // Only private items are promoted. Items that are already public or
                    // tenant-shared are left alone, so public access is never narrowed here.
                    if (contentSqlEntityCurrent.ShareMode != AnalysisShareMode.AnalysisPublicMode && contentSqlEntityCurrent.ShareMode != AnalysisShareMode.AnalysisTenantMode)
                    {
                        contentSqlEntityCurrent.ShareMode = AnalysisShareMode.AnalysisTenantMode;
                        // The dashboard's shared date, or null when it has none, is copied onto
                        // the item.
                        contentSqlEntityCurrent.LastSharedDate = !sharedDate.HasValue ? (DateTime?)null : Convert.ToDateTime(sharedDate, CultureInfo.InvariantCulture);

                        ContentSqlDataEntity contentSqlDataEntity = new ContentSqlDataEntity();

                        // Loads the item's layout into a fresh entity. The item is only rewritten
                        // and reindexed when that entity is non-null after the call.
                        this.contentDataAccess.GetContentLayout(contentSqlEntityCurrent.URL, ref contentSqlDataEntity);

                        if (contentSqlDataEntity != null)
                        {
                            response = this.contentDataAccess.CreateContent(contentSqlEntityCurrent);
                            if (response.OperationStatus == ContentStatus.Success)
                            {
                                Content content = this.contentSqlDataAdapter.ConvertToContentEntity(contentSqlEntityCurrent, true);
                                response = this.InsertUpdateSearchIndex(content, InsightContentConstant.CREATE);
                            }

                            // A failed write or a failed reindex stops the loop and returns that
                            // failure. Otherwise the result of the last processed item, or the
                            // initial success, is returned.
                            if (response.OperationStatus != ContentStatus.Success)
                            {
                                return response;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return ContentHelper.GetFailureResponse("Sharing of content failed with exception " + e.Message, System.Net.HttpStatusCode.InternalServerError);
            }

            return response;
        }

        /// <summary>
        /// Function to form the JSON with inputs
        /// </summary>
        /// <param name="content">Content entity</param>
        /// <param name="url">Url</param>
        /// <param name="tenantId">tenantId</param>
        /// <param name="operation">operation</param>
        /// <param name="utcTicks">Tick counts to make json unique</param>
        /// <returns>Final formatted string</returns>
        private static string GetSearchIndexingQueueJsonDataForAddOrUpdate(Content content, string url, string tenantId, string operation, long utcTicks)
        {
            // Builds a create or update message: the id is the decoded name plus the ticks, and
            // one body entry holds the URL, the decoded keywords, the operation and one field with
            // the content name.
            string contentName = HttpUtility.UrlDecode(HttpUtility.UrlDecode(content.Name));

            SearchIndexQueuingInfo searchIndexQueuingInfo = new SearchIndexQueuingInfo();
            searchIndexQueuingInfo._messageid = contentName + "_" + utcTicks;
            searchIndexQueuingInfo._tenantid = tenantId;

            SearchIndexQueuingInfoBodyForAddOrUpdate searchIndexQueuingInfoBody = new SearchIndexQueuingInfoBodyForAddOrUpdate();
            searchIndexQueuingInfoBody._id = url;
            // Keywords are double-decoded like names. A null Keywords collection makes Select
            // throw, which the callers' exception handling catches.
            IEnumerable<string> decodedKeywords = content.Keywords.Select(t => HttpUtility.UrlDecode(HttpUtility.UrlDecode(t)));
            searchIndexQueuingInfoBody._keywords = decodedKeywords.ToArray();
            searchIndexQueuingInfoBody._operation = operation;

            SearchIndexQueuingInfoField searchIndexQueuingInfoField = new SearchIndexQueuingInfoField();
            searchIndexQueuingInfoField.ContentName = contentName;
            searchIndexQueuingInfoBody._fields = new SearchIndexQueuingInfoField[] { searchIndexQueuingInfoField };

            searchIndexQueuingInfo._body = new SearchIndexQueuingInfoBody[] { searchIndexQueuingInfoBody };

            return JsonConvert.SerializeObject(searchIndexQueuingInfo);
        }

        /// <summary>
        /// Get data from content by name.
        /// </summary>
        private void GetContentByName(ContentQueryParameter query, ref List<ContentSqlDataEntity> contentSqlEntityList, ref HResult result)
        {
            // Collects rows for each requested name into a new list. The result reference is
            // overwritten by every lookup, so only the last name's outcome reaches the caller. For
            // example, names ["a","b"] where "b" fails yields a failure even though rows for "a"
            // were added.
            List<ContentSqlDataEntity> contentSqlDataEntityList = null;
            contentSqlEntityList = new List<ContentSqlDataEntity>();

            foreach (var contentName in query.Name)
            {
                result = this.contentDataAccess.GetUserContents(contentName, string.Empty, query, true, out contentSqlDataEntityList);
                if (result == HResult.OK)
                {
                    string url = string.Empty;
                    foreach (ContentSqlDataEntity contentSqlEntity in contentSqlDataEntityList)
                    {
                        contentSqlEntityList.Add(contentSqlEntity);
                        // Keeps the URL of the last row returned for this name. That URL is what
                        // gets recorded as last accessed, or an empty string if the name matched
                        // no rows.
                        url = contentSqlEntity.URL;
                    }

                    if (query.UpdateLookup)
                    {
                        this.contentDataAccess.CreateOrUpdateUserLastAccessedContents(url);
                    }
                }
            }
        }

        /// <summary>
        /// Get data from content by url.
        /// </summary>
        private void GetContentByUrl(ContentQueryParameter query, ref List<ContentSqlDataEntity> contentSqlEntityList, ref HResult result)
        {
            // Like the name lookup, but with one lookup per URL. A null URL list leaves the list
            // empty and the result unchanged.
            List<ContentSqlDataEntity> contentSqlDataEntityList = null;
            contentSqlEntityList = new List<ContentSqlDataEntity>();

            if (query.URL != null)
            {
                foreach (var contentUrl in query.URL)
                {
                    result = this.contentDataAccess.GetUserContents(string.Empty, contentUrl, query, true, out contentSqlDataEntityList);
                    if (result == HResult.OK)
                    {
                        foreach (ContentSqlDataEntity contentSqlEntity in contentSqlDataEntityList)
                        {
                            contentSqlEntityList.Add(contentSqlEntity);
                        }

                        if (query.UpdateLookup)
                        {
                            // With UpdateLookup set, each URL that looked up successfully is
                            // recorded as last accessed, even if it matched no rows.
                            this.contentDataAccess.CreateOrUpdateUserLastAccessedContents(contentUrl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get data from content by keyword.
        /// </summary>
        private void GetContentByKeywords(ContentQueryParameter query, ref List<ContentSqlDataEntity> contentSqlEntityList, ref HResult result)
        {
            // Resolves the keywords to content URLs first, then loads each URL. If the keyword
            // lookup fails, the method returns early with that result and an empty list.
            List<string> contentUrl = null;
            List<ContentSqlDataEntity> contentSqlDataEntityList = null;
            contentSqlEntityList = new List<ContentSqlDataEntity>();

            if (query.Keywords != null)
            {
                List<string> keywords = query.Keywords.ToList();
                result = this.contentDataAccess.GetContentUrlForKeywords(keywords, out contentUrl);
            }

            if (result != HResult.OK)
            {
                return;
            }

            // An empty URL list leaves the keyword lookup's OK result in place, so the caller gets
            // an empty list. Otherwise the last URL lookup decides the result.
            if (contentUrl.Count != 0)
            {
                foreach (var url in contentUrl)
                {
                    result = this.contentDataAccess.GetUserContents(string.Empty, url, query, true, out contentSqlDataEntityList);
                    if (result == HResult.OK)
                    {
                        foreach (ContentSqlDataEntity contentSqlEntity in contentSqlDataEntityList)
                        {
                            contentSqlEntityList.Add(contentSqlEntity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Access repository to get contents from database
        /// </summary>
        /// <param name="query">QueryContent</param>
        /// <param name="contentEntityList">List of contents from data base</param>
        /// <returns>HResult of database result</returns>
        private HResult ListContents(ContentQueryParameter query, out List<Content> contentEntityList)
        {
            // Starts from an empty output list, so any non-OK return leaves the caller an empty,
            // non-null list.
            List<ContentSqlDataEntity> contentSqlEntityList = null;
            contentEntityList = new List<Content>();
            List<Content> contentList = new List<Content>();

            try
            {
                // Stays UNKNOWN when a helper makes no lookup at all, for example when the name
                // list is empty; the caller then treats it as a non-OK result.
                HResult result = HResult.UNKNOWN;

                // Only one filter applies, chosen in this order: URLs when not embedding, then
                // names, then a single embed chart URL, then keywords, then all of the user's
                // contents. Names win over keywords when both are given without URLs.
                if (query.URL != null && !query.IsEmbedChart)
                {
                    this.GetContentByUrl(query, ref contentSqlEntityList, ref result);
                }
                else if ((query.URL == null) && (query.Name != null))
                {
                    this.GetContentByName(query, ref contentSqlEntityList, ref result);
                }
                else if (query.URL != null && query.IsEmbedChart)
                {
                    // The embed-chart case uses only the first URL and passes false where every
                    // other lookup passes true.
                    result = this.contentDataAccess.GetUserContents(string.Empty, query.URL.FirstOrDefault(), query, false, out contentSqlEntityList);
                }
                else if ((query.URL == null) && (query.Keywords != null))
                {
                    this.GetContentByKeywords(query, ref contentSqlEntityList, ref result);
                }
                else
                {
                    result = this.contentDataAccess.GetUserContents(string.Empty, string.Empty, query, true, out contentSqlEntityList);
                }

                if (result != HResult.OK)
                {
                    return result;
                }

                // Layout data is included in the converted models only when the query asked for
                // it.
                contentSqlEntityList.ForEach(f => contentList.Add(this.contentSqlDataAdapter.ConvertToContentEntity(f, query.IncludeLayoutData)));
                contentEntityList = contentList;
            }
            catch (Exception e)
            {
                throw e;
            }

            return HResult.OK;
        }

        /// <summary>
        /// Access repository to overwrite content
        /// </summary>
        /// <param name="contentData">Content Data</param>
        /// <returns>Repository response</returns>
        private ContentResponse OverwriteContent(Content contentData)
        {
            // Replaces content that has the same name. The caller must be in the administrator
            // role; otherwise the result is 401 and nothing changes.
            ContentResponse response = ContentHelper.SuccessResponse;
            if (!this.IsUserHasValidRole())
            {
                return ContentHelper.GetFailureResponse("You don’t have permission to overwrite the existing content (not in aaAdministrator group)", System.Net.HttpStatusCode.Unauthorized);
            }

            List<ContentSqlDataEntity> contentsToDelete;
            var queryContent = new ContentQueryParameter() { IncludeLayoutData = true };
            // The existing content is found by the request's name. If it is missing, the result is
            // a 500 rather than a fall-through to a create.
            if (this.contentDataAccess.GetUserContents(contentData.Name, string.Empty, queryContent, true, out contentsToDelete) != HResult.OK || !contentsToDelete.Any())
            {
                return ContentHelper.GetFailureResponse("Exception when retriving content url '" + contentData.Name + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            // The conversion runs before the delete, so a request that cannot be mapped leaves the
            // existing content untouched.
            ContentSqlDataEntity contentSqlDataEntity = this.contentSqlDataAdapter.ConvertToContentSqlDataEntity(contentData);
            if (contentSqlDataEntity == null)
            {
                return ContentHelper.GetFailureResponse("Fail in Convert to Content Sql DataEntity '" + contentData.Name + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            // The delete goes through DeleteContentByUrl, so the existing content's search entry
            // is also queued for deletion.
            response = this.DeleteContentByUrl(contentsToDelete.FirstOrDefault().URL);
            if (!response.OperationStatus.Equals(ContentStatus.Success))
            {
                return ContentHelper.GetFailureResponse("Exception when deleting content url '" + contentData.Name + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            response = this.contentDataAccess.CreateContent(contentSqlDataEntity);
            if (response.OperationStatus != ContentStatus.Success)
            {
                // Put the overwritten content back: it is already deleted.
                this.contentDataAccess.CreateContent(contentsToDelete.FirstOrDefault());
                // Also queues a CREATE index message for the restored content, since the delete
                // above queued its search entry for removal.
                this.InsertUpdateSearchIndex(this.contentSqlDataAdapter.ConvertToContentEntity(contentsToDelete.FirstOrDefault(), true), InsightContentConstant.CREATE);
                return ContentHelper.GetFailureResponse("Fail in create content name '" + contentData.Name + " Error: " + response.ErrorMessage + "'", System.Net.HttpStatusCode.InternalServerError);
            }

            // From here on the path matches a plain create: tenant propagation, then indexing,
            // then 201 Created with the request echoed back.
            if (contentSqlDataEntity.ShareMode == AnalysisShareMode.AnalysisTenantMode && contentSqlDataEntity != null)
            {
                response = this.SetContentShareModeToTenant(contentSqlDataEntity.DashboardContents, contentSqlDataEntity.LastSharedDate);
            }

            if (response.OperationStatus == ContentStatus.Success)
            {
                response = this.InsertUpdateSearchIndex(contentData, InsightContentConstant.CREATE);
                if (response.OperationStatus != ContentStatus.Success)
                {
                    return ContentHelper.GetFailureResponse("Fail in Insert searchIndex content name '" + contentData.Name + " Error: " + response.ErrorMessage + "'", System.Net.HttpStatusCode.InternalServerError);
                }

                response.StatusCode = System.Net.HttpStatusCode.Created;
                response.Contents.Add(contentData);
            }

            return response;
        }

        /// <summary>
        /// Util function to check if user is in aaAdministrator group
        /// </summary>
        /// <returns>bool</returns>
        private bool IsUserHasValidRole()
        {
            // The role name is checked against the principal passed to the constructor, which has
            // to be non-null for this call.
            bool isUserHasValidRole = false;

            if (this.userPrincipal.IsInRole("aaAdministrators"))
            {
                isUserHasValidRole = true;
            }

            return isUserHasValidRole;
        }
    }
}
