namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// The content tag sql entity.
    /// </summary>
    public class ContentTagSqlEntity
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the ActiveGroupTag
        /// </summary>
        public bool ActiveGroupTag { get; set; }

        /// <summary>
        /// Gets or sets the Color
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Gets or sets the FQN
        /// </summary>
        public string FQN { get; set; }

        /// <summary>
        /// Gets or sets the LayoutIndex
        /// </summary>
        public int LayoutIndex { get; set; }

        /// <summary>
        /// Gets or sets the Selected
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Gets or sets the SelectedOrder
        /// </summary>
        public int? SelectedOrder { get; set; }

        /// <summary>
        /// Gets or sets the TagType
        /// </summary>
        public string TagType { get; set; }

        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        public string Name { get; set; }

        #endregion
    }

    /// <summary>
    /// The dashboard content sql entity.
    /// </summary>
    public class DashboardContentSqlEntity
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the ChartConfigURL
        /// </summary>
        public string ChartConfigurationUrl { get; set; }

        /// <summary>
        /// Gets or sets the ChartConfigurationPosition
        /// </summary>
        public int ChartConfigurationPosition { get; set; }

        #endregion
    }
}
