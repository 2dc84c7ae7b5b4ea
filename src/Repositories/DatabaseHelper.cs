using System.Configuration;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Gives the connection to the historian's Runtime database.
    /// </summary>
    internal static class DatabaseHelper
    {
        /// <summary>
        /// Gets the Runtime database connection string from the configuration file.
        /// </summary>
        internal static string ConnectionString => ConfigurationManager.ConnectionStrings["Runtime"]?.ConnectionString;
    }
}
