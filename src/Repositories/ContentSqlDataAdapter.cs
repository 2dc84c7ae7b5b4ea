/*
 * Converts saved content between the Content model and the ContentSqlDataEntity used for SQL
 * storage. Going to SQL, the combined ShareMode flags are split into separate analysis, embed and
 * mobile share modes. The time aggregate and time preset are read from the LayoutInfo dynamic
 * property, and any dashboard member list stored there as JSON becomes DashboardContentSqlEntity
 * items. Coming back, GetContentShareMode folds the three stored modes into one ShareMode value
 * again, which is the inverse of UpdateShareModeForContentSqlEntityFromFavorite. Dates are carried
 * over as they are, or parsed from their string form.
 */
using ElleLix.Historian.ContentCommon.Models;
using ElleLix.Historian.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// The content sql entity data adapter.
    /// </summary>
    public class ContentSqlDataAdapter
    {
        #region Private variables

        private Dictionary<String, String> layoutProperties;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ContentSqlDataAdapter class
        /// </summary>
        public ContentSqlDataAdapter()
        {
            layoutProperties = new Dictionary<String, String>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Converts the specified Content sql Data Entity to Content Entity
        /// </summary>
        /// <param name="contentSqlEntity">
        /// The content Sql Entity
        /// </param>
        /// <returns>
        /// converted Content Model
        /// </returns>
        public Content ConvertToContentEntity(ContentSqlDataEntity contentSqlEntity, bool includeLayoutFlag)
        {
            // The owner name fills both UserID and CreatedUserFirstName, and LastModifiedDateTime
            // reuses the creation time, because the entity carries no modified time of its own.
            Content content = new Content()
            {
                Name = contentSqlEntity.ContentName,
                UserID = contentSqlEntity.OwnerName,
                CreatedUserFirstName = contentSqlEntity.OwnerName,
                CreatedDateTime = contentSqlEntity.CreationDateTime,
                URL = contentSqlEntity.URL,
                ContentType = contentSqlEntity.ContentType,
                SharedDateTime = contentSqlEntity.LastSharedDate,
                LastAccessedDateTime = contentSqlEntity.LastAccessDate,
                Keywords = contentSqlEntity.Keywords,
                SharedMode = (int)GetContentShareMode(contentSqlEntity.ShareMode,
                                                     contentSqlEntity.EmbedShareMode,
                                                     contentSqlEntity.MobileShareMode),
                ChartType = contentSqlEntity.ChartType,
                LastModifiedDateTime = contentSqlEntity.CreationDateTime,
                DynamicProperties = new Dictionary<string, object>()
            };

            // Replaces the empty dictionary from the initializer with the entity's own dictionary
            // object, so the Content and the entity share one instance and a change made through
            // either is seen by both.
            content.DynamicProperties = contentSqlEntity.DynamicProperties;

            return content;
        }

        /// <summary>
        /// Converts the specified Content Entity to Content Sql Data Entity
        /// </summary>
        /// <param name="contentData">
        /// converted content data
        /// </param>
        /// <returns>
        /// The converted Content Sql Data Entity
        /// </returns>
        public ContentSqlDataEntity ConvertToContentSqlDataEntity(Content contentData)
        {
            // The content must carry a LayoutInfo dynamic property. The indexer throws
            // KeyNotFoundException when it is missing, and the as cast yields null when the value
            // is not a Dictionary<string, object>.
            Dictionary<string, object> layoutInfo = contentData.DynamicProperties[InsightContentConstant.LAYOUTINFO] as Dictionary<string, object>;

            // LayoutInfo must hold both the TimeAggregate and TimePreset keys with non-null
            // values. FirstOrDefault on a missing key returns a default pair whose Value is null,
            // and calling ToString on it throws NullReferenceException. Keywords are copied into a
            // new list.
            ContentSqlDataEntity contentSqlEntity = new ContentSqlDataEntity()
            {
                ContentName = contentData.Name,
                URL = contentData.URL,
                ChartType = contentData.ChartType,
                ContentType = (int)contentData.ContentType,
                TimeAggregate = layoutInfo
                                        .Where(timeAgg => timeAgg.Key == InsightContentConstant.TIMEAGGREGATE)
                                        .FirstOrDefault().Value.ToString(),
                TimePreset = layoutInfo
                                        .Where(timePreset => timePreset.Key == InsightContentConstant.TIMEPRESET)
                                        .FirstOrDefault().Value.ToString(),
                Keywords = contentData.Keywords.ToList()
            };

            // Each share mode flag set in SharedMode is written to its matching analysis, embed or
            // mobile field; a field whose group has no flag set keeps its default.
            UpdateShareModeForContentSqlEntityFromFavorite(contentSqlEntity, (ShareMode)contentData.SharedMode);
            contentSqlEntity.CreationDateTime = contentData.CreatedDateTime;
            // The date goes through its string form and is parsed under the current culture; null
            // or an empty string gives null.
            contentSqlEntity.LastSharedDate = (!string.IsNullOrEmpty(Convert.ToString(contentData.SharedDateTime)))
                                                        ? DateTime.Parse(Convert.ToString(contentData.SharedDateTime))
                                                        : (DateTime?)null;
            contentSqlEntity.LastAccessDate = (!string.IsNullOrEmpty(Convert.ToString(contentData.LastAccessedDateTime)))
                                                        ? DateTime.Parse(Convert.ToString(contentData.LastAccessedDateTime))
                                                        : (DateTime?)null;
            contentSqlEntity.DynamicProperties = contentData.DynamicProperties;

            // DashboardContents holds a JSON array of objects, and each object becomes one entity.
            // An empty object adds a null entry, and an empty array leaves DashboardContents null.
            if (layoutInfo.ContainsKey(InsightContentConstant.DASHBOARDCONTENTS))
            {
                List<Dictionary<string, object>> dashboardDetails = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Convert.ToString(layoutInfo[InsightContentConstant.DASHBOARDCONTENTS]));

                if (dashboardDetails.Any())
                {
                    contentSqlEntity.DashboardContents = new List<DashboardContentSqlEntity>();
                    foreach (Dictionary<string, object> dashboardContentDetails in dashboardDetails)
                    {
                        contentSqlEntity.DashboardContents.Add(this.CreateDashboardSqlDataEntity(dashboardContentDetails));
                    }
                }
            }

            return contentSqlEntity;
        }

        /// <summary>
        /// A Guid key becomes the chart configuration URL, and Position is parsed as an integer. An
        /// unparseable position stores 0, and absent keys leave the defaults.
        /// </summary>
        private DashboardContentSqlEntity CreateDashboardSqlDataEntity(Dictionary<string, object> dashboardContentDetails)
        {
            if (!dashboardContentDetails.Any())
            {
                return null;
            }

            DashboardContentSqlEntity dashboardContentSqlEntity = new DashboardContentSqlEntity();

            if (dashboardContentDetails.ContainsKey("Guid"))
            {
                dashboardContentSqlEntity.ChartConfigurationUrl = Convert.ToString(dashboardContentDetails["Guid"]);
            }

            if (dashboardContentDetails.ContainsKey(InsightContentConstant.POSITION))
            {
                int.TryParse(Convert.ToString(dashboardContentDetails[InsightContentConstant.POSITION]), out int position);
                dashboardContentSqlEntity.ChartConfigurationPosition = position;
            }

            return dashboardContentSqlEntity;
        }

        /// <summary>
        /// Updates the share mode for content SQL entity from the given favorite share mode.
        /// For every share mode contained in the favorite share mode, the analysis share mode,
        /// the embed share mode or the mobile share mode is set accordingly.
        /// </summary>
        /// <param name="contentSqlDataEntity">Analysis Sql Data entity</param>
        /// <param name="contentShareMode">SharedMode of the favorite</param>
        private static void UpdateShareModeForContentSqlEntityFromFavorite(ContentSqlDataEntity contentSqlDataEntity,
                                                                         ShareMode contentShareMode)
        {
            // The test (mode | flag) == mode holds when every bit of flag is already set in mode.
            // Enum.GetValues yields the members in ascending value order, so if two flags of one
            // group are both set, the higher-valued one is written last and wins. For example,
            // tenantAnalysis | publicEmbed sets ShareMode to AnalysisTenantMode and EmbedShareMode
            // to the public level.
            foreach (ShareMode shareModeEnum in Enum.GetValues(typeof(ShareMode)))
            {
                if ((contentShareMode | shareModeEnum) == contentShareMode)
                {
                    int shareModeEnumvalue = GetSqlEntityShareModeValue(shareModeEnum);
                    UpdateShareMode(contentSqlDataEntity, shareModeEnum, shareModeEnumvalue);
                }
            }
        }

        /// <summary>
        /// Reduces a ShareMode flag to its level alone (private, tenant or public), expressed as an
        /// AnalysisShareMode number; any other value counts as private.
        /// </summary>
        private static int GetSqlEntityShareModeValue(ShareMode favoriteShareMode)
        {
            int shareModeSqlEnumValue = 0;
            switch (favoriteShareMode)
            {
                case ShareMode.privateAnalysis:
                case ShareMode.privateEmbed:
                case ShareMode.privateMobile:
                    shareModeSqlEnumValue = (int)AnalysisShareMode.AnalysisPrivateMode;
                    break;
                case ShareMode.tenantAnalysis:
                case ShareMode.tenantEmbed:
                case ShareMode.tenantMobile:
                    shareModeSqlEnumValue = (int)AnalysisShareMode.AnalysisTenantMode;
                    break;
                case ShareMode.publicAnalysis:
                case ShareMode.publicEmbed:
                case ShareMode.publicMobile:
                    shareModeSqlEnumValue = (int)AnalysisShareMode.AnalysisPublicMode;
                    break;
                default:
                    shareModeSqlEnumValue = (int)AnalysisShareMode.AnalysisPrivateMode;
                    break;
            }

            return shareModeSqlEnumValue;
        }

        /// <summary>
        /// The level number from GetSqlEntityShareModeValue is also cast into EmbedShareMode and
        /// MobileShareMode, so those enums are read by the AnalysisShareMode numbers. Flags outside
        /// the nine listed leave the entity unchanged.
        /// </summary>
        private static void UpdateShareMode(ContentSqlDataEntity favoriteSqlDataEntity,
                                        ShareMode favoriteShareMode,
                                        int favoriteShareModevalue)
        {
            switch (favoriteShareMode)
            {
                case ShareMode.privateAnalysis:
                case ShareMode.tenantAnalysis:
                case ShareMode.publicAnalysis:
                    favoriteSqlDataEntity.ShareMode = (AnalysisShareMode)favoriteShareModevalue;
                    break;

                case ShareMode.privateEmbed:
                case ShareMode.tenantEmbed:
                case ShareMode.publicEmbed:
                    favoriteSqlDataEntity.EmbedShareMode = (EmbedShareMode)favoriteShareModevalue;
                    break;

                case ShareMode.privateMobile:
                case ShareMode.tenantMobile:
                case ShareMode.publicMobile:
                    favoriteSqlDataEntity.MobileShareMode = (MobileShareMode)favoriteShareModevalue;
                    break;
            }
        }

        /// <summary>
        /// Each stored level maps to the flag of the same level in its own group, with unknown
        /// values treated as private, and the three flags are OR-combined. For example, tenant
        /// analysis, public embed and an unknown mobile value give tenantAnalysis | publicEmbed |
        /// privateMobile.
        /// </summary>
        private static ShareMode GetContentShareMode(AnalysisShareMode sqlAnalysisShareMode,
                                                     EmbedShareMode embedShareMode,
                                                     MobileShareMode mobileShareMode)
        {
            ShareMode analysisShareMode;
            switch (sqlAnalysisShareMode)
            {
                case AnalysisShareMode.AnalysisPrivateMode:
                    analysisShareMode = ShareMode.privateAnalysis;
                    break;
                case AnalysisShareMode.AnalysisTenantMode:
                    analysisShareMode = ShareMode.tenantAnalysis;
                    break;
                case AnalysisShareMode.AnalysisPublicMode:
                    analysisShareMode = ShareMode.publicAnalysis;
                    break;
                default:
                    analysisShareMode = ShareMode.privateAnalysis;
                    break;
            }

            ShareMode embedAnalysisShareMode;
            switch (embedShareMode)
            {
                case EmbedShareMode.EmbedPrivateMode:
                    embedAnalysisShareMode = ShareMode.privateEmbed;
                    break;
                case EmbedShareMode.EmbedTenantMode:
                    embedAnalysisShareMode = ShareMode.tenantEmbed;
                    break;
                case EmbedShareMode.EmbedPublicMode:
                    embedAnalysisShareMode = ShareMode.publicEmbed;
                    break;
                default:
                    embedAnalysisShareMode = ShareMode.privateEmbed;
                    break;
            }

            ShareMode mobileAnalysisShareMode;
            switch (mobileShareMode)
            {
                case MobileShareMode.MobilePrivateMode:
                    mobileAnalysisShareMode = ShareMode.privateMobile;
                    break;
                case MobileShareMode.MobileTenantMode:
                    mobileAnalysisShareMode = ShareMode.tenantMobile;
                    break;
                case MobileShareMode.MobilePublicMode:
                    mobileAnalysisShareMode = ShareMode.publicMobile;
                    break;
                default:
                    mobileAnalysisShareMode = ShareMode.privateMobile;
                    break;
            }

            return analysisShareMode | embedAnalysisShareMode | mobileAnalysisShareMode;
        }

        private static object GetValue(string value)
        {
            if (bool.TryParse(value, out bool boolResult))
            {
                return boolResult;
            }
            else if (int.TryParse(value, out int intResult))
            {
                return intResult;
            }

            return value;
        }

        #endregion
    }
}
