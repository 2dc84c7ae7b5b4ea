using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Http;
using ElleLix.Historian.Models;
using ElleLix.Historian.Query;
using ElleLix.Historian.Repositories;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class CommentContentTests
    {
        /// <summary>
        /// Each call asks the factory for a new repository as the given user and blocks on it, so a
        /// test can switch users from one line to the next.
        /// </summary>
        private static ICommentRepository Comments(string user) => TestHost.Factory.GetCommentRepositoryAsync(TestHost.As(user)).Result;

        private static IContentRepository Contents(string user, bool administrator = false) => TestHost.Factory.GetContentRepositoryAsync(TestHost.As(user, administrator)).Result;

        private static Comment NewComment(string fqn, string text, string sharedMode, DateTimeOffset time)
        {
            return new Comment { Text = text, Type = "ProcessValue", SharedMode = sharedMode, DynamicProperties = new Dictionary<string, object> { ["FQN"] = fqn, ["DateTime"] = time } };
        }

        private static List<Comment> Create(string user, params Comment[] comments)
        {
            Assert.Equal(HttpStatusCode.OK, Comments(user).UpsertAsync(comments, CancellationToken.None).Result.StatusCode);
            return comments.ToList();
        }

        private static List<Comment> List(string user, string fqn, string sharedMode, int top = 10)
        {
            // Only comments from 09:00 to 12:00 UTC on the fixed day are listed. The 13:00 comment
            // in the listing test therefore never appears.
            var query = new CommentQueryParameter { FQN = new[] { fqn }, Type = "ProcessValue", StartDateTime = At(9), EndDateTime = At(12), Top = top, SharedMode = sharedMode };
            // A null result counts as no comments, so an FQN with no comments asserts empty
            // instead of throwing.
            return Comments(user).GetComments(query).Result?.Items.ToList() ?? new List<Comment>();
        }

        /// <summary>
        /// Offset zero keeps these values equal to the stored UTC times they are compared with.
        /// </summary>
        private static DateTimeOffset At(int hour, int minute = 0) => new DateTimeOffset(2024, 5, 1, hour, minute, 0, TimeSpan.Zero);

        /// <summary>
        /// Clearing DynamicProperties, which drops LayoutInfo, is how the tests below make an
        /// upsert fail with 500.
        /// </summary>
        private static Content NewContent(string name, string url, int sharedMode = 73, params string[] keywords)
        {
            return new Content
            {
                Name = name,
                URL = url,
                ContentType = 1,
                SharedMode = sharedMode,
                ChartType = "Trend",
                LastAccessedDateTime = At(10),
                Keywords = keywords.ToList(),
                DynamicProperties = new Dictionary<string, object> { ["LayoutInfo"] = new Dictionary<string, object> { ["TimeAggregate"] = 2, ["TimePreset"] = "Last1Hour" } }
            };
        }

        private static ContentResponse Upsert(string user, Content content, bool administrator = false) => Contents(user, administrator).UpsertAsync(content, CancellationToken.None).Result;

        private static List<Content> ListContents(string user, ContentQueryParameter query) => Contents(user).GetContentsAsync(query).Result.Items.ToList();

        private static List<string> Messages(string url)
        {
            var messages = new List<string>();
            // Reads the queued search messages straight from the table, matched on their "_id"
            // text and kept in queue order.
            using (var connection = new SqlConnection("Data Source=tests.db"))
            using (var command = new SqlCommand("SELECT IndexingMessage FROM SearchMessage WHERE IndexingMessage LIKE '%\"_id\":\"" + url + "\"%' ORDER BY MessageKey", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        messages.Add((string)reader[0]);
                    }
                }
            }

            return messages;
        }

        [Fact]
        public void CommentsAreCreatedReadUpdatedListedAndDeletedByTheirOwner()
        {
            var created = Create("c5ann", NewComment("C5.Job.Flow", "C5 first", "Private", At(10)), NewComment("C5.Job.Flow", "C5 second", "Public", At(11)));
            Assert.All(created, c => Assert.True(int.TryParse(c.Id, out _)));
            Assert.NotEqual(created[0].Id, created[1].Id);

            // The update carries no FQN or DateTime. The read below shows both are kept from the
            // create.
            var update = new Comment { Id = created[0].Id, Update = true, Text = "C5 first, edited", Type = "ProcessValue", SharedMode = "Public" };
            Assert.Equal(HttpStatusCode.OK, Comments("c5ann").UpsertAsync(new[] { update }, CancellationToken.None).Result.StatusCode);

            Comment read = Comments("c5ann").GetCommentByIdAsync(created[0].Id, CancellationToken.None).Result;
            Assert.Equal("C5 first, edited", read.Text);
            Assert.Equal("Public", read.SharedMode);
            Assert.Equal("c5ann", read.CreatedUserId);
            Assert.Equal("C5.Job.Flow", read.DynamicProperties["FQN"]);
            Assert.Equal(At(10), (DateTimeOffset)read.DynamicProperties["DateTime"]);

            // Bea sees both comments because the first became Public through the update. They come
            // in time order, 10:00 then 11:00.
            Assert.Equal(new[] { "C5 first, edited", "C5 second" }, List("c5bea", "C5.Job.Flow", "Public").Select(c => c.Text));

            CommentResponse deleted = Comments("c5ann").DeleteCommentsAsync(new[] { created[0].Id }, CancellationToken.None).Result;
            Assert.Equal(CommentStatus.Success, deleted.OperationStatus);
            Assert.Null(Comments("c5ann").GetCommentByIdAsync(created[0].Id, CancellationToken.None).Result);
        }

        [Fact]
        public void AnotherUsersCommentIsUnauthorizedAndAnUnknownOneNotFoundForUpdateAndDelete()
        {
            var own = Create("c5ann", NewComment("C5.Deny.Flow", "C5 ann's", "Public", At(10)))[0];
            var other = new Comment { Id = own.Id, Update = true, Text = "C5 taken", Type = "ProcessValue", SharedMode = "Public" };
            var unknown = new Comment { Id = "987654", Update = true, Text = "C5 none", Type = "ProcessValue", SharedMode = "Public" };

            CommentResponse updated = Comments("c5bea").UpsertAsync(new[] { other, unknown }, CancellationToken.None).Result;
            Assert.Equal(CommentStatus.PartialSuccess, updated.OperationStatus);
            // Failed results follow the order of the batch: the other user's comment first, then
            // the unknown id.
            Assert.Equal(new[] { HttpStatusCode.Unauthorized, HttpStatusCode.NotFound }, updated.FailedResults.Select(r => r.StatusCode));

            CommentResponse deleted = Comments("c5bea").DeleteCommentsAsync(new[] { own.Id, "987654" }, CancellationToken.None).Result;
            Assert.Equal(new[] { HttpStatusCode.Unauthorized, HttpStatusCode.NotFound }, deleted.FailedResults.Select(r => r.StatusCode));
            // Neither the refused update nor the refused delete changed ann's comment.
            Assert.Equal("C5 ann's", Comments("c5ann").GetCommentByIdAsync(own.Id, CancellationToken.None).Result.Text);

            // A comment without a shared mode fails alone: the rest of the batch is still updated.
            var noMode = new Comment { Id = own.Id, Update = true, Text = "C5 no mode", Type = "ProcessValue" };
            var edited = new Comment { Id = own.Id, Update = true, Text = "C5 ann's, edited", Type = "ProcessValue", SharedMode = "Public" };
            CommentResponse partly = Comments("c5ann").UpsertAsync(new[] { noMode, edited }, CancellationToken.None).Result;
            // The comment with no shared mode fails alone, and the later entry in the same batch
            // is still applied.
            Assert.Equal(CommentStatus.PartialSuccess, partly.OperationStatus);
            Assert.Single(partly.FailedResults);
            Assert.Equal("C5 ann's, edited", Comments("c5ann").GetCommentByIdAsync(own.Id, CancellationToken.None).Result.Text);
        }

        [Fact]
        public void ListingKeepsTheCallersSharedModeTimeRangeAndTop()
        {
            Create("c5ann", NewComment("C5.Mode.Flow", "C5 ann private", "Private", At(10)), NewComment("C5.Mode.Flow", "C5 ann public", "Public", At(10, 30)));
            Create("c5bea", NewComment("C5.Mode.Flow", "C5 bea private", "Private", At(10, 15)), NewComment("C5.Mode.Flow", "C5 bea late", "Public", At(13)));

            // Bea's listings, worked through. Private gives only her own comment. Public gives
            // ann's public one, since "C5 bea late" at 13:00 is outside the window. All gives her
            // private one (10:15) and then ann's public one (10:30).
            Assert.Equal(new[] { "C5 bea private" }, List("c5bea", "C5.Mode.Flow", "Private").Select(c => c.Text));
            Assert.Equal(new[] { "C5 ann public" }, List("c5bea", "C5.Mode.Flow", "Public").Select(c => c.Text));
            Assert.Equal(new[] { "C5 bea private", "C5 ann public" }, List("c5bea", "C5.Mode.Flow", "All").Select(c => c.Text));
            // With top 1, only the earliest of ann's comments (10:00) is returned.
            Assert.Equal(new[] { "C5 ann private" }, List("c5ann", "C5.Mode.Flow", "All", 1).Select(c => c.Text));
            Assert.Empty(List("c5bea", "C5.Mode.None", "All"));
        }

        [Fact]
        public void CommentTimesGivenWithAnOffsetAreStoredAtTheirUtcTime()
        {
            // 12:00+02:00 is stored as 10:00 UTC, and the shared time 13:30+02:00 as 11:30 UTC.
            var comment = NewComment("C5.Offset.Flow", "C5 offset", "Public", new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(2)));
            comment.SharedTime = new DateTimeOffset(2024, 5, 1, 13, 30, 0, TimeSpan.FromHours(2));
            string id = Create("c5ann", comment)[0].Id;
            Assert.Equal(At(11, 30), Comments("c5ann").GetCommentByIdAsync(id, CancellationToken.None).Result.SharedTime);

            // 14:00+02:00 becomes 12:00 UTC. The update gives no DateTime, so the comment time
            // stays at 10:00.
            var update = new Comment { Id = id, Update = true, Text = "C5 offset", Type = "ProcessValue", SharedMode = "Public", SharedTime = new DateTimeOffset(2024, 5, 1, 14, 0, 0, TimeSpan.FromHours(2)) };
            Comments("c5ann").UpsertAsync(new[] { update }, CancellationToken.None).Wait();

            Comment read = Comments("c5ann").GetCommentByIdAsync(id, CancellationToken.None).Result;
            Assert.Equal(At(10), (DateTimeOffset)read.DynamicProperties["DateTime"]);
            Assert.Equal(At(12), read.SharedTime);
        }

        [Fact]
        public void CommentCountIsNotAllowed()
        {
            var ex = Assert.Throws<AggregateException>(() => Comments("c5ann").GetCommentCountAsync().Result);
            // .Result wraps the failure in an AggregateException. Its inner HttpResponseException
            // carries the 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Assert.IsType<HttpResponseException>(ex.InnerException).Response.StatusCode);
        }

        [Fact]
        public void ContentsAreCreatedUpdatedListedAndDeletedWithTheirSearchMessages()
        {
            ContentResponse created = Upsert("c5ann", NewContent("C5 Job trend", "c5-job", 73, "c5job"));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var unopened = NewContent("C5 Unopened", "c5-unopened");
            // A content never opened, with no LastAccessedDateTime, is still created.
            unopened.LastAccessedDateTime = null;
            Assert.Equal(HttpStatusCode.Created, Upsert("c5ann", unopened).StatusCode);

            var update = NewContent("C5 Job trend renamed", "c5-job", 73, "c5job", "c5renamed");
            update.Update = true;
            Assert.Equal(HttpStatusCode.OK, Upsert("c5ann", update).StatusCode);

            // An update that fails keeps the content in the search index.
            var noLayout = NewContent("C5 Job trend renamed", "c5-job");
            noLayout.Update = true;
            noLayout.DynamicProperties.Clear();
            // This failed update must leave the name and keywords from the previous update in
            // place, as the listing below checks.
            Assert.Equal(HttpStatusCode.InternalServerError, Upsert("c5ann", noLayout).StatusCode);

            Content listed = Assert.Single(ListContents("c5ann", new ContentQueryParameter { URL = new[] { "c5-job" }, IncludeLayoutData = true }));
            Assert.Equal("C5 Job trend renamed", listed.Name);
            Assert.Equal("c5ann", listed.UserID);
            Assert.Equal(73, listed.SharedMode);
            Assert.Equal(new[] { "c5job", "c5renamed" }, listed.Keywords.OrderBy(k => k));
            // With IncludeLayoutData the layout comes back as a JObject.
            Assert.Equal("Last1Hour", ((Newtonsoft.Json.Linq.JObject)listed.DynamicProperties["LayoutInfo"])["TimePreset"].ToString());

            Assert.Equal(ContentStatus.Success, Contents("c5ann").DeleteAsync(new[] { "c5-job" }, CancellationToken.None).Result.OperationStatus);
            Assert.Empty(ListContents("c5ann", new ContentQueryParameter { URL = new[] { "c5-job" } }));
            // Exactly three messages are expected: the failed update queued none. A message is
            // counted as Create or Update by its text, and as Delete otherwise.
            Assert.Equal(new[] { "Create", "Update", "Delete" }, Messages("c5-job").Select(m => m.Contains("\"Create\"") ? "Create" : m.Contains("\"Update\"") ? "Update" : "Delete"));
        }

        [Fact]
        public void ATakenNameConflictsAndADuplicateGetsANewPrivateUrl()
        {
            Assert.Equal(HttpStatusCode.Created, Upsert("c5ann", NewContent("C5 Dup source", "c5-dup", 74, "c5dup")).StatusCode);
            // The same name at another URL by another user conflicts.
            Assert.Equal(HttpStatusCode.Conflict, Upsert("c5bea", NewContent("C5 Dup source", "c5-dup-2")).StatusCode);

            var duplicate = NewContent("C5 Dup copy", "c5-dup", 74);
            duplicate.Duplicate = true;
            ContentResponse copied = Upsert("c5bea", duplicate);
            Assert.Equal(HttpStatusCode.Created, copied.StatusCode);
            // A duplicate of an existing URL gets a new URL for the copy.
            Assert.NotEqual("c5-dup", copied.Contents[0].URL);

            Content copy = Assert.Single(ListContents("c5bea", new ContentQueryParameter { URL = new[] { copied.Contents[0].URL } }));
            Assert.Equal("C5 Dup copy", copy.Name);
            Assert.Equal("c5bea", copy.UserID);
            // The copy is stored with shared mode 73 even though 74 was passed, and it takes its
            // keywords from the source because none were given.
            Assert.Equal(73, copy.SharedMode);
            Assert.Equal(new[] { "c5dup" }, copy.Keywords);
            // A second duplicate conflicts because the name "C5 Dup copy" is now taken.
            Assert.Equal(HttpStatusCode.Conflict, Upsert("c5bea", duplicate).StatusCode);
        }

        [Fact]
        public void OnlyAnAdministratorOverwritesAContentOfTheSameName()
        {
            Upsert("c5ann", NewContent("C5 Over", "c5-over", 74));
            var overwrite = NewContent("C5 Over", "c5-over-bea");
            overwrite.Overwrite = true;

            // A non-administrator overwrite is refused, and the existing content stays at its URL.
            Assert.Equal(HttpStatusCode.Unauthorized, Upsert("c5bea", overwrite).StatusCode);
            Assert.Single(ListContents("c5bea", new ContentQueryParameter { URL = new[] { "c5-over" } }));

            // An overwrite whose content cannot be stored leaves the existing one in place.
            var noLayout = NewContent("C5 Over", "c5-over-bea");
            noLayout.Overwrite = true;
            noLayout.DynamicProperties.Clear();
            // An administrator overwrite that fails to store leaves the original content in place.
            Assert.Equal(HttpStatusCode.InternalServerError, Upsert("c5bea", noLayout, true).StatusCode);
            Assert.Single(ListContents("c5bea", new ContentQueryParameter { URL = new[] { "c5-over" } }));

            Assert.Equal(HttpStatusCode.Created, Upsert("c5bea", overwrite, true).StatusCode);
            // A successful overwrite removes the old URL. The name then belongs to the overwriting
            // user at the new URL.
            Assert.Empty(ListContents("c5bea", new ContentQueryParameter { URL = new[] { "c5-over" } }));
            Assert.Equal("c5bea", Assert.Single(ListContents("c5bea", new ContentQueryParameter { Name = new[] { "C5 Over" } })).UserID);
        }

        [Fact]
        public void AUserSeesOwnAndTenantSharedContentsByNameUrlAndKeywords()
        {
            Upsert("c5ann", NewContent("C5 See private", "c5-see-private", 73, "c5see"));
            Upsert("c5ann", NewContent("C5 See tenant", "c5-see-tenant", 74, "c5see"));
            Upsert("c5bea", NewContent("C5 See bea", "c5-see-bea", 73, "c5other"));

            // Only names from this test are kept and ordered, so contents created by other tests
            // do not change the expected lists.
            Func<ContentQueryParameter, IEnumerable<string>> seen = q => ListContents("c5bea", q).Select(c => c.Name).Where(n => n.StartsWith("C5 See")).OrderBy(n => n);
            Assert.Equal(new[] { "C5 See bea", "C5 See tenant" }, seen(new ContentQueryParameter()));
            // Asking by name does not reveal another user's content with shared mode 73.
            Assert.Empty(seen(new ContentQueryParameter { Name = new[] { "C5 See private" } }));
            Assert.Equal(new[] { "C5 See tenant" }, seen(new ContentQueryParameter { URL = new[] { "c5-see-tenant" } }));
            // Several keywords list contents matching any one of them.
            Assert.Equal(new[] { "C5 See bea", "C5 See tenant" }, seen(new ContentQueryParameter { Keywords = new[] { "c5see", "c5other" } }));
            // Without IncludeLayoutData, listed contents carry no dynamic properties.
            Assert.All(ListContents("c5bea", new ContentQueryParameter()), c => Assert.Empty(c.DynamicProperties));
        }

        [Fact]
        public void DeletingAnEmptyUrlIsABadRequest()
        {
            ContentResponse response = Contents("c5ann").DeleteAsync(new[] { string.Empty }, CancellationToken.None).Result;
            // An empty URL fails the whole delete with 400.
            Assert.Equal(ContentStatus.Failure, response.OperationStatus);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);

            // An empty URL keeps the failures of the URLs before it.
            response = Contents("c5ann").DeleteAsync(new[] { "c5-none", string.Empty }, CancellationToken.None).Result;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The unknown URL before the empty one still reports its own failure (500) while the
            // response as a whole is 400.
            Assert.Equal(HttpStatusCode.InternalServerError, Assert.Single(response.FailedResults).StatusCode);
        }
    }
}
