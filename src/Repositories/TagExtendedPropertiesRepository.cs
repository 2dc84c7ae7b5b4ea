using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// This class handles adding, retrieving, updating and deleting operations
    /// on tag extended properties.
    /// </summary>
    public partial class TagExtendedPropertiesRepository : ITagExtendedPropertiesRepository
    {
	    #region Public Properties

	    /// <summary>
	    /// Gets or sets the repository factory.
	    /// </summary>
	    /// <value>
	    /// The repository factory.
	    /// </value>
	    internal RepositoryFactory RepositoryFactory { get; set; }

	    #endregion
           
        #region Public Methods

        /// <summary>
        /// get tenant level tag extended properties
        /// </summary>
        /// <returns>list of tag extended properties</returns>
        public Task<IEnumerable<TagExtendedProperty>> GetTenantTagExtendedPropertiesAsync()
        {
            var result = new List<TagExtendedProperty>()
            {
                new TagExtendedProperty(){PropertyName="Source",ReadOnly=true, Type = TagExtendedPropertyDataType.String.ToString()}
            };

            return Task.FromResult(result.AsEnumerable());
        }

        #endregion Public Methods
    }
}
