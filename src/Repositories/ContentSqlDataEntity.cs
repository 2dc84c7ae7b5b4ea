using System;
using System.Collections.Generic;



namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Represents the content data Entity
    /// </summary>
    public class ContentSqlDataEntity
    {
        /// <summary>
        /// Gets or sets the Content Name
        /// </summary>
        public string ContentName { get; set; }

        /// <summary>
        /// Gets or sets the URL
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Gets or sets the Content Type
        /// </summary>
        public int ContentType { get; set; }

        /// <summary>
        /// Gets or sets the OwnerId
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// Gets or sets the OwnerName
        /// </summary>
        public string OwnerName { get; set; }

        /// <summary>
        /// Gets or sets the Keywords
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// Gets or sets the ShareMode
        /// </summary>
        public AnalysisShareMode ShareMode { get; set; }

        /// <summary>
        /// Gets or sets the EmbedShareMode
        /// </summary>
        public EmbedShareMode EmbedShareMode { get; set; }

        /// <summary>
        /// Gets or sets the MobileShareMode
        /// </summary>
        public MobileShareMode MobileShareMode { get; set; }

        /// <summary>
        /// Gets or sets the List of Dashboard
        /// </summary>
        public List<DashboardContentSqlEntity> DashboardContents { get; set; }

        /// <summary>
        /// Gets or sets the Chart Type
        /// </summary>
        public string ChartType { get; set; }

        /// <summary>
        /// Gets or sets the Time Preset
        /// </summary>
        public string TimePreset { get; set; }

        /// <summary>
        /// Gets or sets the Time Aggregate
        /// </summary>
        public string TimeAggregate { get; set; }

        /// <summary>
        /// Gets or sets the CreationDateTime
        /// </summary>
        public DateTimeOffset CreationDateTime { get; set; }

        /// <summary>
        /// Gets or sets the List of properties
        /// </summary>
        public List<ContentLayoutPropertySqlEntity> Properties { get; set; }

        /// <summary>
        /// Gets or sets the List of tags
        /// </summary>
        public List<ContentTagSqlEntity> Tags { get; set; }

        /// <summary>
        /// Gets or sets the DateTime when the content has been last accessed
        /// </summary>
        public Nullable<DateTime> LastAccessDate { get; set; }

        /// <summary>
        /// Gets or sets the DateTime when the content has been last shared
        /// </summary>
        public Nullable<DateTime> LastSharedDate { get; set; }

        /// <summary>
        /// Gets or sets the Content Key
        /// </summary>
        public int ContentKey { get; set; }

        /// <summary>
        /// Gets or sets Dynamic Properties
        /// </summary>
        public Dictionary<string, object> DynamicProperties { get; set; }
    }
}
