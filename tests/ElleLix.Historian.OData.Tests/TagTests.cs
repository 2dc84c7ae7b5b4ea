/*
 * Seeds the shared test database once with eight T3-prefixed tags, two older versions of one tag,
 * extended properties, and public and private group trees, then reads them back through the tag,
 * tag-group and system-parameter repositories. Every seeded name carries the T3 prefix, so
 * assertions can drop rows that other test classes write to the same database. The helpers make
 * the given user the thread principal before fetching a repository, so which private groups are
 * seen depends on the user passed. The assertions pin down filtering, paging, group keys, tag
 * versions and how the partner parameter is turned into a URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    public class TagTests
    {
        /// <summary>
        /// Real is the current TagId of T3Pump.PV; Old1 and Old2 go into TagVersion under the same
        /// name, so lookups by a retired id and listing every version can be tested.
        /// </summary>
        private const string Real = "11111111-3333-4000-a000-000000000001";
        private const string Old1 = "11111111-3333-4000-a000-0000000000a1";
        private const string Old2 = "11111111-3333-4000-a000-0000000000a2";

        /// <summary>
        /// Runs once before the first test of the class. The group-tag inserts select NameKey from
        /// Tag by name, so the Tag insert must come first. Public and private groups reuse keys 31
        /// to 33 and differ only by table; private group 33 belongs to a different user than
        /// private groups 31 and 32.
        /// </summary>
        static TagTests()
        {
            TestHost.Sql(@"
INSERT INTO Tag (TagName, TagId, Description, DataType, InterpolationType, AnalogSummary, StateSummary, SourceServer) VALUES
 ('T3Pump.PV', '" + Real + @"', 'Pump flow', 'Real8Type', 'useSystemDefault', 0, 0, 'T3hist'),
 ('T3Pump.Count', '11111111-3333-4000-a000-000000000002', 'Pump starts', 'Int4Type', 'useSystemDefault', 0, 0, 'T3hist'),
 ('T3Pump.Run', '11111111-3333-4000-a000-000000000003', 'pump running', 'DiscreteType', 'useSystemDefault', 0, 0, 'T3hist'),
 ('T3Pump.Mode', '11111111-3333-4000-a000-000000000004', 'Operating mode', 'WideStringType', 'useSystemDefault', 0, 0, 'T3hist'),
 ('T3Pump.Alarm', '11111111-3333-4000-a000-000000000005', NULL, 'BlobType', 'useSystemDefault', 0, 0, 'T3hist'),
 ('T3Pump.Avg', '11111111-3333-4000-a000-000000000006', 'Flow summary', 'StructureType', 'useSystemDefault', 1, 0, 'T3hist'),
 ('T3Pump.States', '11111111-3333-4000-a000-000000000007', 'Run states', 'StructureType', 'useSystemDefault', 0, 1, 'T3hist'),
 ('T3Tank.Level', '11111111-3333-4000-a000-000000000008', 'Tank level', 'Real4Type', 'StairStep', 0, 0, 'T3hist');
INSERT INTO TagVersion (TagName, TagId) VALUES ('T3Pump.PV', '" + Old1 + @"'), ('T3Pump.PV', '" + Old2 + @"');
INSERT INTO TagExtendedProperty (TagName, PropertyName, PropertyValue) VALUES ('T3Pump.PV', 'Area', 'North'), ('T3Pump.PV', 'Capacity', '42.5');
INSERT INTO PublicGroup (GroupKey, GroupName, GroupType, ParentKey) VALUES (31, 'T3Area', 'Group', NULL), (32, 'T3Pumps', 'Group', 31), (33, 'T3Tanks', 'Folder', 31);
INSERT INTO PublicGroupTag (GroupKey, NameKey) SELECT 32, NameKey FROM Tag WHERE TagName LIKE 'T3Pump.%';
INSERT INTO PublicGroupTag (GroupKey, NameKey) SELECT 33, NameKey FROM Tag WHERE TagName = 'T3Tank.Level';
INSERT INTO PrivateGroup (GroupKey, GroupName, GroupType, ParentKey, UserName) VALUES (31, 'T3Mine', 'Group', NULL, 'T3alice'), (32, 'T3Watch', 'Group', 31, 'T3alice'), (33, 'T3Bobs', 'Group', NULL, 'T3bob');
INSERT INTO PrivateGroupTag (GroupKey, NameKey) SELECT 32, NameKey FROM Tag WHERE TagName IN ('T3Pump.PV', 'T3Tank.Level');
INSERT INTO PrivateGroupTag (GroupKey, NameKey) SELECT 33, NameKey FROM Tag WHERE TagName = 'T3Pump.Run';");
        }

        /// <summary>
        /// Each call fetches a new repository for the given user and blocks on it with Result; the
        /// default user owns private groups 31 and 32.
        /// </summary>
        private static ITagRepository Tags(string user = "T3alice") => TestHost.Factory.GetTagRepositoryAsync(TestHost.As(user)).Result;

        private static ITagGroupRepository Groups(string user = "T3alice") => TestHost.Factory.GetTagGroupRepositoryAsync(TestHost.As(user)).Result;

        private static string[] Names(IEnumerable<Tag> tags) => tags.Select(t => t.FQN).ToArray();

        /// <summary>
        /// Gives the FQNs of one GetAllTags page for the request, as seen by the given user.
        /// </summary>
        private static string[] List(TagRepositoryRequest request, string user = "T3alice") => Names(Tags(user).GetAllTags(request).Items);

        /// <summary>
        /// The eight seeded tags in the order listings are expected to return them, sorted by name;
        /// Alarm comes before Avg because 'l' sorts before 'v'.
        /// </summary>
        private static readonly string[] All = { "T3Pump.Alarm", "T3Pump.Avg", "T3Pump.Count", "T3Pump.Mode", "T3Pump.PV", "T3Pump.Run", "T3Pump.States", "T3Tank.Level" };

        [Fact]
        public void TagsListsEveryTagWhenNoTopIsGivenAndCountsThem()
        {
            ITagRepository tags = Tags();

            // GetAll also returns other classes' tags, so only T3 names are kept; with no Top set,
            // the filtered list holds all eight, the same number GetTagCountAsync reports.
            Assert.Equal(All, Names(tags.GetAll()).Where(n => n.StartsWith("T3")));
            Assert.Equal(All, List(new TagRepositoryRequest { Filter = "startswith(TagName,'T3')" }));
            Assert.Equal(8, tags.GetTagCountAsync("startswith(TagName,'T3')").Result);
            // Without a filter, the count must match the full unpaged GetAll.
            Assert.Equal(tags.GetAll().Count(), tags.GetTagCountAsync().Result);
        }

        [Fact]
        public void TagFieldsComeFromTheMetadataAndTheSystemDefaultInterpolation()
        {
            Tag[] tags = Tags().GetAllTags(new TagRepositoryRequest { FullyQualifiedNames = All }).Items.ToArray();

            Assert.Equal(All, Names(tags));
            // TagType follows DataType and the summary flags: BlobType gives Event, StructureType
            // gives AnalogSummary or StateSummary by whichever flag is 1, Real8, Real4 and Int4
            // give Analog, WideStringType gives String and DiscreteType gives Discrete.
            Assert.Equal(new[] { "Event", "AnalogSummary", "Analog", "String", "Analog", "Discrete", "StateSummary", "Analog" }, tags.Select(t => t.TagType));
            // Index 4 is T3Pump.PV and index 2 is T3Pump.Count. Both are stored as
            // useSystemDefault, yet they resolve differently by data type (Real8 to Linear, Int4
            // to StairStep), while T3Tank.Level keeps its explicit StairStep.
            Assert.Equal("Linear", tags[4].InterpolationType);
            Assert.Equal("StairStep", tags[2].InterpolationType);
            Assert.Equal("StairStep", tags[7].InterpolationType);
            // Index 5 is the discrete T3Pump.Run, whose system-default interpolation is expected
            // back as this name.
            Assert.Equal("aaHistorianInterpolationTypeCount", tags[5].InterpolationType);
            Assert.Equal("Pump flow", tags[4].Description);
            // Namespace carries the SourceServer column and SourceTag the tag name, even without
            // IncludeExtendedProperties.
            Assert.Equal("T3hist", tags[4].ExtendedProperties["Namespace"]);
            Assert.Equal("T3Pump.PV", tags[4].ExtendedProperties["SourceTag"]);
        }

        [Fact]
        public void FiltersOnTagNameFullyQualifiedNameDescriptionAndTagType()
        {
            // Property names in filters ignore case, so tagname works like TagName.
            Assert.Equal(new[] { "T3Pump.PV" }, List(new TagRepositoryRequest { Filter = "tagname eq 'T3Pump.PV'" }));
            Assert.Equal(new[] { "T3Tank.Level" }, List(new TagRepositoryRequest { Filter = "startswith(FQN,'T3Tank')" }));
            // startswith on Description ignores case, so 'pump running' matches. contains is
            // case-sensitive and drops T3Pump.Run, and toupper brings it back; T3Pump.Alarm has a
            // NULL description and matches none of these.
            Assert.Equal(new[] { "T3Pump.Count", "T3Pump.PV", "T3Pump.Run" }, List(new TagRepositoryRequest { Filter = "startswith(Description,'pump')" }).Where(n => n.StartsWith("T3")));
            Assert.Equal(new[] { "T3Pump.Count", "T3Pump.PV" }, List(new TagRepositoryRequest { Filter = "contains(Description,'Pump')" }).Where(n => n.StartsWith("T3")));
            Assert.Equal(new[] { "T3Pump.Count", "T3Pump.PV", "T3Pump.Run" }, List(new TagRepositoryRequest { Filter = "contains(toupper(Description),'PUMP')" }).Where(n => n.StartsWith("T3")));
            // substringof takes the search text first, the reverse of contains; only 'Flow
            // summary' contains 'summ'.
            Assert.Equal(new[] { "T3Pump.Avg" }, List(new TagRepositoryRequest { Filter = "substringof('summ',Description)" }).Where(n => n.StartsWith("T3")));
            Assert.Equal(new[] { "T3Pump.Count", "T3Pump.PV", "T3Pump.Run" }, List(new TagRepositoryRequest { Filter = "substringof('PUMP',toupper(Description))" }).Where(n => n.StartsWith("T3")));
            // FQN filters need no T3 post-filter because the searched text already holds the
            // prefix.
            Assert.Equal(new[] { "T3Pump.Count" }, List(new TagRepositoryRequest { Filter = "contains(FQN,'T3Pump.C')" }));
            Assert.Equal(new[] { "T3Pump.Count" }, List(new TagRepositoryRequest { Filter = "contains(toupper(FQN),'T3PUMP.C')" }));
            Assert.Equal(new[] { "T3Tank.Level" }, List(new TagRepositoryRequest { Filter = "substringof('T3Tank',FQN)" }));
            Assert.Equal(new[] { "T3Tank.Level" }, List(new TagRepositoryRequest { Filter = "substringof('T3TANK',toupper(FQN))" }));
            // The TagType filter uses the derived type, so Int4 T3Pump.Count and Real4
            // T3Tank.Level match along with T3Pump.PV.
            Tag[] analog = Tags().GetAllTags(new TagRepositoryRequest { Filter = "TagType eq 'Analog'" }).Items.ToArray();
            Assert.All(analog, t => Assert.Equal("Analog", t.TagType));
            Assert.Equal(new[] { "T3Pump.Count", "T3Pump.PV", "T3Tank.Level" }, Names(analog).Where(n => n.StartsWith("T3")));
        }

        [Fact]
        public void PagesBySkipWithAndWithoutFilterAndBySkipToken()
        {
            string[] everything = Names(Tags().GetAll());

            // Skip 6 over the eight filtered tags leaves the last two, and a SkipToken of "6" is
            // expected to do the same.
            Assert.Equal(new[] { "T3Pump.States", "T3Tank.Level" }, List(new TagRepositoryRequest { Filter = "startswith(TagName,'T3')", Skip = 6 }));
            Assert.Equal(new[] { "T3Pump.States", "T3Tank.Level" }, List(new TagRepositoryRequest { Filter = "startswith(TagName,'T3')", SkipToken = "6" }));
            Assert.Equal(everything.Skip(3), List(new TagRepositoryRequest { Skip = 3 }));
            // Skip and SkipToken add up: 2 plus 3 skips five rows of the unfiltered list.
            Assert.Equal(everything.Skip(5), List(new TagRepositoryRequest { Skip = 2, SkipToken = "3" }));
            Assert.Equal(everything.Take(2), List(new TagRepositoryRequest { Top = 2 }));
        }

        [Fact]
        public void GroupKeysGivePublicGroupTagsAndOnlyTheCallersPrivateGroupTags()
        {
            // A key is a prefix, a dash and a group key; 1000 selects public group 32, which holds
            // the seven T3Pump tags, so All.Take(7) leaves out only T3Tank.Level. The filter on
            // the next line narrows within that group.
            Assert.Equal(All.Take(7), List(new TagRepositoryRequest { Key = "1000-32" }));
            Assert.Equal(new[] { "T3Pump.PV" }, List(new TagRepositoryRequest { Key = "1000-32", Filter = "startswith(TagName,'T3Pump.P')" }));
            // Prefix 2000 selects one of the caller's private groups: the default user's group 32
            // holds PV and Level, while T3bob gets nothing under that key and sees only his own
            // group 33.
            Assert.Equal(new[] { "T3Pump.PV", "T3Tank.Level" }, List(new TagRepositoryRequest { Key = "2000-32" }));
            Assert.Empty(List(new TagRepositoryRequest { Key = "2000-32" }, "T3bob"));
            Assert.Equal(new[] { "T3Pump.Run" }, List(new TagRepositoryRequest { Key = "2000-33" }, "T3bob"));
            // An unknown prefix, or a key without a dash, gives an empty list rather than an
            // error.
            Assert.Empty(List(new TagRepositoryRequest { Key = "3000-32" }));
            Assert.Empty(List(new TagRepositoryRequest { Key = "100032" }));
        }

        [Fact]
        public void TagsByNamesWithExtendedPropertiesByIdsAndEveryVersion()
        {
            // Names match regardless of case, and the result keeps the stored casing.
            // IncludeExtendedProperties adds the TagExtendedProperty rows, with Capacity coming
            // back as the number 42.5 rather than text.
            Tag pv = Tags().GetAllTags(new TagRepositoryRequest { FullyQualifiedNames = new[] { "t3pump.pv" }, IncludeExtendedProperties = true }).Items.Single();
            Assert.Equal("T3Pump.PV", pv.FQN);
            Assert.Equal("North", pv.ExtendedProperties["Area"]);
            Assert.Equal(42.5, pv.ExtendedProperties["Capacity"]);
            // Without IncludeExtendedProperties, the stored Area property is absent.
            Assert.False(Tags().GetAllTags(new TagRepositoryRequest { FullyQualifiedNames = new[] { "T3Pump.PV" } }).Items.Single().ExtendedProperties.ContainsKey("Area"));

            // Results follow the order of the ids given. A retired id resolves to its current
            // name, T3Pump.PV, and the matched id is exposed as a Guid under TagId.
            Tag[] byIds = Tags().GetAllTags(new TagRepositoryRequest { TagIds = new[] { "11111111-3333-4000-a000-000000000008", Old1 } }).Items.ToArray();
            Assert.Equal(new[] { "T3Tank.Level", "T3Pump.PV" }, Names(byIds));
            Assert.Equal(Guid.Parse(Old1), byIds[1].ExtendedProperties["TagId"]);
            // An id matching no tag or version throws instead of giving an empty list.
            Assert.Throws<InvalidOperationException>(() => Tags().GetAllTags(new TagRepositoryRequest { TagIds = new[] { "11111111-3333-4000-a000-0000000000ff" } }));

            // AllVersions gives one row per id: PV's two TagVersion ids, then its current id, then
            // Level's only id. The Cast to object lets the Guids be compared with the object-typed
            // property values.
            Tag[] versions = Tags().GetAllTags(new TagRepositoryRequest { FullyQualifiedNames = new[] { "T3Pump.PV", "T3Tank.Level" }, AllVersions = true }).Items.ToArray();
            Assert.Equal(new[] { Old1, Old2, Real, "11111111-3333-4000-a000-000000000008" }.Select(Guid.Parse).Cast<object>(), versions.Select(t => t.ExtendedProperties["TagId"]));
            Assert.Equal(new[] { "T3Pump.PV", "T3Pump.PV", "T3Pump.PV", "T3Tank.Level" }, Names(versions));
        }

        [Fact]
        public void TagGroupsListsPublicAndTheCallersGroupsTheirChildrenAndOneById()
        {
            // Groups from both scopes come back sorted by name, public ids prefixed 1000 and
            // private ids 2000; another user's private groups are left out.
            Assert.Equal(new[] { "1000-31:T3Area", "2000-31:T3Mine", "1000-32:T3Pumps", "1000-33:T3Tanks", "2000-32:T3Watch" }, Groups().GetAll().Where(g => g.GroupName.StartsWith("T3")).Select(g => g.GroupID + ":" + g.GroupName));
            Assert.DoesNotContain(Groups("T3bob").GetAll(), g => g.GroupName == "T3Mine");

            // GetAll with a group id lists that group's direct children; ParentID is the bare key,
            // without a prefix.
            TagGroup[] children = Groups().GetAll("1000-31").ToArray();
            Assert.Equal(new[] { "1000-32", "1000-33" }, children.Select(g => g.GroupID));
            Assert.Equal(new[] { "31", "31" }, children.Select(g => g.ParentID));
            Assert.Equal(new[] { "Group", "Folder" }, children.Select(g => g.Type));
            Assert.Equal("Private", Groups().GetAll("2000-31").Single().Scope);
            // A user gets no children from a private group owned by someone else.
            Assert.Empty(Groups("T3bob").GetAll("2000-31"));

            TagGroup tanks = Groups().GetTagGroupByIdAsync("1000-33").Result;
            Assert.Equal("T3Tanks", tanks.GroupName);
            Assert.Equal("Public", tanks.Scope);
            Assert.Equal("T3Bobs", Groups("T3bob").GetTagGroupByIdAsync("2000-33").Result.GroupName);
            // GetTagGroupByIdAsync gives null for another user's private group, an id without a
            // dash, or an unknown prefix.
            Assert.Null(Groups().GetTagGroupByIdAsync("2000-33").Result);
            Assert.Null(Groups().GetTagGroupByIdAsync("1000").Result);
            Assert.Null(Groups().GetTagGroupByIdAsync("3000-33").Result);
            Assert.Empty(Groups().GetAll("3000-31"));
            Assert.Empty(Groups().GetAll("100031"));
        }

        [Fact]
        public void SystemParametersListsAndFindsByNameWithThePartnerAsAnODataUrl()
        {
            // The partner parameter is set only for this test and emptied in finally, because
            // later tests share the database.
            TestHost.Sql("UPDATE SystemParameter SET Value = 'T3host' WHERE Name = 'HistorianPartner'");
            try
            {
                ISystemParameterRepository parameters = TestHost.Factory.GetSystemParameterRepositoryAsync(TestHost.As("T3alice")).Result;
                SystemParameter[] all = parameters.GetAll().ToArray();
                Assert.Equal("1", all.Single(p => p.Name == "InterpolationTypeReal").Value);
                // The stored host name comes back as an HTTPS OData URL built around it.
                Assert.Equal("https://T3host/odata/", all.Single(p => p.Name == "HistorianPartner").Value);
                Assert.Equal("0", parameters.GetSystemParameterByNameAsync("InterpolationTypeInteger").Result.Value);
                Assert.Null(parameters.GetSystemParameterByNameAsync("T3None").Result);

                // A port given to the factory goes into the URL, and the name lookup ignores case.
                ISystemParameterRepository withPort = TestHost.Factory.GetSystemParameterRepositoryAsync(TestHost.As("T3alice"), 8080).Result;
                Assert.Equal("https://T3host:8080/odata/", withPort.GetSystemParameterByNameAsync("historianpartner").Result.Value);

                // Trailing spaces in the stored host are trimmed before the URL is built.
                TestHost.Sql("UPDATE SystemParameter SET Value = 'T3host  ' WHERE Name = 'HistorianPartner'");
                Assert.Equal("https://T3host/odata/", TestHost.Factory.GetSystemParameterRepositoryAsync(TestHost.As("T3alice")).Result.GetSystemParameterByNameAsync("HistorianPartner").Result.Value);
            }
            finally
            {
                TestHost.Sql("UPDATE SystemParameter SET Value = '' WHERE Name = 'HistorianPartner'");
            }

            // An empty value yields an empty string, not a URL.
            Assert.Equal(string.Empty, TestHost.Factory.GetSystemParameterRepositoryAsync(TestHost.As("T3alice")).Result.GetSystemParameterByNameAsync("HistorianPartner").Result.Value);
        }
    }
}
