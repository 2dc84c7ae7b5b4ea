using System;
using System.Collections.Generic;
using System.Linq;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.Models;
using System.Data.SqlClient;
using System.Threading;
using System.Configuration;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Repositories
{
    /// <summary>
    /// Provides system parameter functionality from a shared (SQL) data store.
    /// </summary>
    public class SystemParameterRepository : ISystemParameterRepository, IRepository<SystemParameter>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemParameterRepository"/> class.
        /// </summary>
        /// <param name="port">The SQL connection port number</param>
        internal SystemParameterRepository(int port)
        {
            // _port is static, so every construction overwrites the port used by all instances and
            // the last constructor call wins; the -1 passed by TagRepository selects the URL form
            // without a port.
            SystemParameterRepository._port = port;
        }

        /// <summary>
        /// Gets or sets the repository factory.
        /// </summary>
        /// <value>The repository factory.</value>
        internal RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// The SQL Connection-Port.
        /// </summary>
        private static int _port;

        /// <summary>
        /// Used to detect whether the class has been disposed.
        /// </summary>
        private bool _disposed;

        #region IRepository<SystemParameter> Implementation

        /// <summary>
        /// Finalizes an instance of the <see cref="SystemParameterRepository"/> class.
        /// </summary>
        ~SystemParameterRepository()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets the system parameter count.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>Count of System Parameters</returns>
        public Task<int> GetSystemParameterCountAsync(string filter = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the system parameter count.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>Count of System Parameters</returns>
        public Task<int> GetSystemParameterCountAsync(CancellationToken cancellationToken, string filter = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the system parameter by Name.
        /// </summary>
        /// <param name="systemParameterName">Name of the system parameter.</param>
        /// <returns>The SystemParameter of the given name</returns>
        public Task<SystemParameter> GetSystemParameterByNameAsync(
            string systemParameterName)
        {
            // Nothing cancels this source, so the lookup runs until a row is found or the rows run
            // out.
            var cancellationTokenSource = new CancellationTokenSource();

            // Single quotes are doubled so the name stays inside the SQL string literal, e.g.
            // Line'A becomes Line''A; a null name is formatted as an empty string.
            string query = String.Format(Properties.Resources.SelectByNameQuery, systemParameterName?.Replace("'", "''"));

            // The query runs before the task is returned. FirstOrDefault reads only the first row
            // and then disposes the iterator, which closes the connection; it yields null when no
            // row matches.
            return Task.FromResult(
                ExecuteQuery(
                    cancellationTokenSource.Token,
                    query).FirstOrDefault());
        }

        /// <summary>
        /// Returns an IEnumerable containing the System Parameters in the system.
        /// </summary>
        /// <param name="filter">Unused.</param>
        /// <param name="skipToken">Unused.</param>
        /// <returns>All System Parameters</returns>
        public IEnumerable<SystemParameter> GetAll(string filter = null, string skipToken = null)
        {
            // This source is never cancelled either, so the sequence is read in full unless the
            // caller stops enumerating.
            CancellationTokenSource cts = new CancellationTokenSource();
            return GetAll(cts.Token, filter, skipToken);
        }

        /// <summary>
        /// Returns an IEnumerable containing the System Parameters in the system.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="filter">Unused.</param>
        /// <param name="skipToken">Unused.</param>
        /// <returns>All System Parameters</returns>
        public IEnumerable<SystemParameter> GetAll(CancellationToken cancellationToken, string filter = null, string skipToken = null)
        {
            // The sequence is lazy: the connection opens when enumeration starts and closes when
            // it ends or the enumerator is disposed.
            return ExecuteQuery(cancellationToken, Properties.Resources.SelectAllQuery);
        }

        /// <summary>Creates a new System Parameter in the shared data store.</summary>
        /// <param name="entity">This parameter is not used.</param>
        /// <returns>
        ///   <c>true</c> if successful.
        /// </returns>
        public Task<bool> CreateAsync(SystemParameter entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>Updates the System Parameters in the shared data store.</summary>
        /// <param name="entity">This parameter is not used.</param>
        /// <returns>
        ///   <c>true</c> if successful.
        /// </returns>
        public Task<bool> UpdateAsync(SystemParameter entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>Deletes a System Parameters in the shared data store.</summary>
        /// <param name="entity">This parameter is not used.</param>
        /// <returns>
        ///   <c>true</c> if successful.
        /// </returns>
        public Task<bool> DeleteAsync(SystemParameter entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Creates a System Parameter repository.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if successful.
        /// </returns>
        public Task<bool> CreateRepositoryAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>Merges properties into a System Parameter.</summary>
        /// <param name="partitionKey">This parameter is not used.</param>
        /// <param name="rowKey">This parameter is not used.</param>
        /// <param name="propertyValues">This parameter is not used.</param>
        /// <returns>
        ///   <c>true</c> if successful.
        /// </returns>
        public Task<bool> MergeAsync(string partitionKey, string rowKey, Dictionary<string, object> propertyValues)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Releases all resources used by this <see cref="T:ElleLix.Historian.OData.Repositories.SystemParameterRepository" />.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region Protected Implementation
        /// <summary>
        /// Dispose API
        /// </summary>
        /// <param name="disposing">Boolean to determine whether to release unmanaged resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // The class holds no connection or other resource between calls, so disposal only
            // records the state; the finalizer path does the same.
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
        /// <param name="query">The actual query to be executed..</param>
        /// <returns>Collection of <see cref="SystemParameter"/></returns>
        private static IEnumerable<SystemParameter> ExecuteQuery(CancellationToken cancellationToken, string query)
        {
            // Work-around to have the configuration file refreshed 
            // Get section makes sure the configuration file is re-read in whenever a new connection is made
            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

            // A fresh connection is made for every enumeration and released by the using block,
            // also when the caller stops early.
            using (SqlConnection db = new SqlConnection(DatabaseHelper.ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, db))
                {
                    db.Open();
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Cancellation is checked after each row; a cancelled token ends the
                            // sequence quietly instead of throwing.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                yield break;
                            }

                            // Columns are read by position: 0 is the name, 1 the value. A NULL
                            // column becomes an empty string through DBNull.ToString.
                            string name = rdr[0].ToString().Trim();
                            string value = rdr[1].ToString().Trim();

                            // The name is trimmed before this match, so trailing spaces in the
                            // stored name do not prevent it.
                            value = ParseHistorianPartner(name, value);

                            // The second Trim also removes leading or trailing spaces produced by
                            // the URL format strings.
                            yield return new SystemParameter { Name = name.Trim(), Value = value.Trim() };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// If name matches the historian partner parameter, the value is converted to the partner's URL,
        /// with the port when one is configured.
        /// 
        /// Otherwise, no change.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter to change.</param>
        /// <returns>The proper value for the given parameter</returns>
        private static string ParseHistorianPartner(string name, string value)
        {
            // The name compare ignores case through ToUpperInvariant; blank values are returned
            // unchanged, so no URL is built around an empty value.
            if (name.ToUpperInvariant() == Properties.Resources.HistorianPartnerColumnName.ToUpperInvariant() &&
                !string.IsNullOrWhiteSpace(value))
            {
                // -1 means no port. Value srv with port 8080 fills {0}=srv and {1}=8080 of the
                // with-port format; with -1, only {0}=srv goes into the default format.
                value = _port != -1 ?
                    string.Format(
                        Properties.Resources.HistorianPartnerUrlWithPort,
                        value,
                        _port) :
                    string.Format(
                        Properties.Resources.HistorianPartnerDefaultUrl,
                        value);
            }

            return value;
        }
    }
}
