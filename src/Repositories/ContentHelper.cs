using System;
using System.Collections.Generic;
using System.Net;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Column names, query-option keys, filter texts and limits shared by the content repository.
    /// The strings must match the stored procedures' result columns and parameter names exactly.
    /// For example, GetUserContents reads the owner column through OWNERKEY, so changing that value
    /// breaks the read. SHAREDMODE and CHARTCONFIGSHAREMODE hold the same column name. Members
    /// declared const are copied into calling code when it is compiled, so a changed value reaches
    /// other assemblies only after they are rebuilt. The members declared static, such as OWNERKEY,
    /// PRIVATESHAREDMODE and CTYPE, are read at run time, so any assignment to them changes the
    /// value for every caller in the process.
    /// </summary>
    public static class InsightContentConstant
    {
        /// <summary>
        /// All contents before 5.7 have a default content time range type
        /// </summary>
        public const int DEFAULTCONTENTTYPE = 1;

        /// <summary>
        /// Max number of contents a tenant can save and share
        /// </summary>
        public const int MAXCONTENTCOUNT = 10000;

        /// <summary>
        /// InSight Constant
        /// </summary>
        public const string INSIGHT = "InSight";

        /// <summary>
        /// The Id
        /// </summary>
        public const string ID = "id";

        /// <summary>
        /// The duplicate
        /// </summary>
        public const string DUPLICATE = "DUPLICATE";

        /// <summary>
        /// The overwrite option
        /// </summary>
        public const string OVERWRITEOPTION = "OVERWRITE";

        /// <summary>
        /// The layout
        /// </summary>
        public const string LAYOUT = "Layout";

        /// <summary>
        /// The layout index
        /// </summary>
        public const string LAYOUTINDEX = "LayoutIndex";

        /// <summary>
        /// The tag details
        /// </summary>
        public const string TAGDETAILS = "TagDetails";

        /// <summary>
        /// The selected
        /// </summary>
        public const string SELECTED = "SELECTED";

        /// <summary>
        /// The active group tag
        /// </summary>
        public const string ACTIVEGROUPTAG = "ActiveGroupTag";

        /// <summary>
        /// The selected order
        /// </summary>
        public const string SELECTEDORDER = "SelectedOrder";

        /// <summary>
        /// The position
        /// </summary>
        public const string POSITION = "Position";
        /// <summary>
        /// The color
        /// </summary>
        public const string COLOR = "Color";

        /// <summary>
        /// The fqn
        /// </summary>
        public const string FQN = "FQN";

        /// <summary>
        /// Embed Chart option from InsightContentOption
        /// </summary>
        public const string EMBEDCHARTOPTION = "ISEMBEDCHART";

        /// <summary>
        /// The include Content Layout from InsightContentOption
        /// </summary>
        public const string INCLUDELAYOUTDATA = "INCLUDELAYOUTDATA";

        /// <summary>
        /// Special Query Parameter to update last accessed datetime and last shared datetime
        /// </summary>
        public const string UPDATELOOKUP = "UPDATELOOKUP";

        /// <summary>
        /// The look up last accessed contents
        /// </summary>
        public const string LOOKUPLASTACCESSEDCONTENTS = "LOOKUPLASTACCESSEDCONTENTS";

        /// <summary>
        /// The key
        /// </summary>
        public const string KEY = "ChartConfigurationKey";

        /// <summary>
        /// The name
        /// </summary>
        public const string NAME = "ChartConfigurationName";

        /// <summary>
        /// The url
        /// </summary>
        public const string URL = "ChartConfigurationUrl";

        /// <summary>
        /// The content type
        /// </summary>
        public const string CONTENTTYPE = "ChartConfigurationType";

        /// <summary>
        /// The owner key
        /// </summary>
        public static string OWNERKEY = "ChartConfigurationOwnerKey";

        /// <summary>
        /// The owner name
        /// </summary>
        public const string OWNERNAME = "ChartConfigurationOwnerName";

        /// <summary>
        /// The user id
        /// </summary>
        public const string USERID = "UserID";

        /// <summary>
        /// The user last accessed
        /// </summary>
        public const string USERLASTACCESSED = "UserLastAccessed";

        /// <summary>
        /// The created date time
        /// </summary>
        public const string CREATEDDATETIME = "CreationDateTimeUtc";

        /// <summary>
        /// The created user first name
        /// </summary>
        public const string CREATEDUSERFIRSTNAME = "CreatedUserFirstName";

        /// <summary>
        /// The created user last name
        /// </summary>
        public const string CREATEDUSERLASTNAME = "CreatedUserLastName";

        /// <summary>
        /// The shared mode
        /// </summary>
        public const string SHAREDMODE = "ChartConfigurationShareMode";

        /// <summary>
        /// The last accessed date time
        /// </summary>
        public const string LASTACCESSEDDATETIME = "LastAccessDateTimeUtc";

        /// <summary>
        /// The last modified date time
        /// </summary>
        public const string LASTMODIFIEDDATETIME = "LastModifiedDateTime";

        /// <summary>
        /// The shared date time
        /// </summary>
        public const string SHAREDDATETIME = "SharedDateTime";

        /// <summary>
        /// The last shared date time UTC
        /// </summary>
        public const string LASTSHAREDDATETIMEUTC = "LastSharedDateTimeUtc";

        /// <summary>
        /// The chart configuration share mode.
        /// </summary>
        public const string CHARTCONFIGSHAREMODE = "ChartConfigurationShareMode";

        /// <summary>
        /// The Embed share mode.
        /// </summary>
        public const string EMBEDSHAREMODE = "EmbedShareMode";

        /// <summary>
        /// The mobile share mode.
        /// </summary>
        public const string MOBILESHAREMODE = "MobileShareMode";

        /// <summary>
        /// The dashboard config key
        /// </summary>
        public const string DASHBOARDCONFIGKEY = "DashboardConfigurationKey";

        /// <summary>
        /// The dashboard contents
        /// </summary>
        public const string DASHBOARDCONTENTS = "DashboardContents";

        /// <summary>
        /// The chart configuration property key
        /// </summary>
        public const string CHARTCONFIGPROPERTYKEY = "ChartConfigurationPropertyKey";

        /// <summary>
        /// The chart configuration property value
        /// </summary>
        public const string CHARTCONFIGPROPERTYVALUE = "ChartConfigurationPropertyValue";

        /// <summary>
        /// The layout info
        /// </summary>
        public const string LAYOUTINFO = "LayoutInfo";

        /// <summary>
        /// The product name
        /// </summary>
        public const string PRODUCTNAME = "ProductName";

        /// <summary>
        /// The location
        /// </summary>
        public const string LOCATION = "Location";

        /// <summary>
        /// The type
        /// </summary>
        public const string DOCTYPE = "DocType";

        /// <summary>
        /// The keywords
        /// </summary>
        public const string KEYWORDS = "Keyword";

        /// <summary>
        /// The private shared mode.
        /// </summary>
        public static int PRIVATESHAREDMODE = 73;

        /// <summary>
        /// The saved content.
        /// </summary>
        public const string SAVEDCONTENT = "SavedContent";

        /// <summary>
        /// The insight layout C type.
        /// </summary>
        public static int CTYPE = 1;

        /// <summary>
        /// The parameter for chart type for only chart lookup
        /// </summary>
        public const string CHARTTYPE = "ChartType";

        /// <summary>
        /// The is selected column
        /// </summary>
        public static string ISSELECTED = "IsSelected";

        /// <summary>
        /// The name column
        /// </summary>
        public static string COLUMNNAME = "Name";

        /// <summary>
        /// The is active group column
        /// </summary>
        public static string ISACTIVEGROUP = "IsActiveGroup";

        /// <summary>
        /// The time aggregate
        /// </summary>
        public const string TIMEAGGREGATE = "TimeAggregate";

        /// <summary>
        /// The time preset
        /// </summary>
        public const string TIMEPRESET = "TimePreset";

        /// <summary>
        ///  The parameter is selected for renamed filter
        /// </summary>
        public static string RENAMED = "Renamed";

        /// <summary>
        /// The parameter is selected for shared filter
        /// </summary>
        public static string SHAREDTOPUBLIC = "Shared to Public";

        /// <summary>
        /// The parameter is selected for revoke filter
        /// </summary>
        public static string REVOKEDFROMPUBLIC = "Revoked from Public";

        /// <summary>
        /// The parameter is selected for Updated filter
        /// </summary>
        public static string UPDATED = "Updated";

        /// <summary>
        /// The parameter is selected for Update operation filter
        /// </summary>
        public static string UPDATE = "Update";

        /// <summary>
        /// The parameter is selected for Create operation filter
        /// </summary>
        public static string CREATE = "Create";

        /// <summary>
        /// The tag name
        /// </summary>
        public static string TAGNAME = "TagName";

        /// <summary>
        /// The color index
        /// </summary>
        public static string COLORINDEX = "ColorIndex";

        /// <summary>
        /// The page size
        /// </summary>
        public const int CONTENTPAGESIZE = 500;

        /// <summary>
        /// The max length allowed for saved content name.
        /// </summary>
        public const int MAXCONTENTNAMELENGTH = 100;

        /// <summary>
        /// The max length allowed for keywords count
        /// </summary>
        public const int MAXKEYWORDSCOUNT = 20;

        /// <summary>
        /// The query order column
        /// </summary>
        public static string ORDER = "Order";
    }

    /// <summary>
    /// Builds the responses and URLs of content operations.
    /// </summary>
    public static class ContentHelper
    {
        /// <summary>
        /// Gets a new successful response.
        /// </summary>
        public static ContentResponse SuccessResponse => new ContentResponse
        {
            OperationStatus = ContentStatus.Success,
            StatusCode = HttpStatusCode.OK,
            Contents = new List<Content>()
        };

        /// <summary>
        /// Gets a failed response.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="statusCode">The status code.</param>
        /// <returns>The response.</returns>
        public static ContentResponse GetFailureResponse(string errorMessage, HttpStatusCode statusCode)
        {
            // Contents is set to an empty list, never null, so callers can enumerate the result of
            // either response without a null check. The message and status code are taken as
            // given; nothing here checks that the code is an error status. SuccessResponse has an
            // expression body and builds a new object on every read, and this method does the
            // same, so one caller filling Contents never affects another.
            return new ContentResponse
            {
                OperationStatus = ContentStatus.Failure,
                StatusCode = statusCode,
                ErrorMessage = errorMessage,
                Contents = new List<Content>()
            };
        }

        /// <summary>
        /// Generates a new content URL: a GUID in 22 URL-safe characters.
        /// </summary>
        /// <returns>The URL.</returns>
        public static string GenerateShortGuid()
        {
            // A GUID is 16 bytes. Base64 encodes them as 24 characters: 5 full 3-byte groups give
            // 20 characters, and the last byte gives 2 more plus "==" padding. Keeping the first
            // 22 characters drops only the padding and still carries all 128 bits. Replacing '/'
            // with '_' and '+' with '-' leaves only letters, digits, '-' and '_', so the value can
            // sit in a URL path or query without escaping. ToByteArray uses the GUID's internal
            // byte order, so the result is not a re-encoding of the hex digits in the GUID's
            // string form. Uniqueness rests entirely on Guid.NewGuid.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 22).Replace('/', '_').Replace('+', '-');
        }
    }
}
