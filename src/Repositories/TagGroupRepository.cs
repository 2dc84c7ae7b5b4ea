/*
 * Reads tag groups from a SQL database for the OData service; every write operation and both
 * GetAllWithDeleted overloads throw NotImplementedException. A group key is two dash-separated
 * parts: a prefix choosing public or private scope, and an id. Each key is turned into SQL text
 * from resource templates, with single quotes escaped. ExecuteQuery runs that text lazily and maps
 * each row to a TagGroup, rebuilding the prefixed id from the row's scope. A key that cannot be
 * parsed yields a null query, which ExecuteQuery treats as an empty result.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Historian.OData.Repositories
{
    public class TagGroupRepository : ITagGroupRepository
    {
        private bool _disposed;

        internal RepositoryFactory RepositoryFactory { get; set; }

        /// <summary>
        /// FirstOrDefault forces the lazy query to run before the token source is disposed; an
        /// invalid id gives null. The source is never cancelled.
        /// </summary>
        public Task<TagGroup> GetTagGroupByIdAsync(string tagGroupId)
        {
            using (var cts = new CancellationTokenSource())
            {
                string sqlCommandString = GetTagGroupsQueryById(tagGroupId);
                IEnumerable<TagGroup> result = ExecuteQuery(cts.Token, sqlCommandString);
                return Task.FromResult(result.FirstOrDefault());
            }
        }

        /// <summary>
        /// The source is never cancelled, so this overload reads until the rows end. The returned
        /// sequence is lazy: no connection opens until the caller enumerates it.
        /// </summary>
        public IEnumerable<TagGroup> GetAll(string filter = null, string skipToken = null)
        {
            using (var cts = new CancellationTokenSource())
            {
                return this.GetAll(cts.Token, filter, skipToken);
            }
        }

        public IEnumerable<TagGroup> GetAllWithDeleted(string filter = null, string skipToken = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<TagGroup> GetAllWithDeleted(CancellationToken cancellationToken, string filter = null, string skipToken = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<TagGroup> GetAll(CancellationToken cancellationToken, string filter = null, string skipToken = null)
        {
            return ExecuteQuery(cancellationToken, GetTagGroupsQueryString(filter, skipToken));
        }

        /// <summary>
        /// A null key lists all groups, 5000 per page after the skip token. Otherwise the key must
        /// split on '-' into exactly two parts, and the first part must equal the public or private
        /// prefix resource; for example, a-b-c splits into three parts and returns null.
        /// </summary>
        private string GetTagGroupsQueryString(string key, string skipToken)
        {
            if (key == null)
            {
                return string.Format(Properties.Resources.SelectAllTagGroupsQuery, 5000, EscapeSqlLiteral(skipToken));
            }
            else
            {
                string[] keyValues = key.Split('-');
                if (keyValues.Length != 2)
                {
                    //invalid TagGroupId
                    return null;
                }

                if (keyValues[0] == Properties.Resources.PublicTagGroupsKeyPrefix)
                {
                    return string.Format(Properties.Resources.SelectPublicTagGroupsByParentKey, 5000, EscapeSqlLiteral(keyValues[1]), EscapeSqlLiteral(skipToken));
                }
                else if (keyValues[0] == Properties.Resources.PrivateTagGroupsKeyPrefix)
                {
                    return string.Format(Properties.Resources.SelectPrivateTagGroupsByParentKey, 5000, EscapeSqlLiteral(keyValues[1]), EscapeSqlLiteral(skipToken));
                }
                else
                {
                    //invalid TagGroupId
                    return null;
                }
            }
        }

        /// <summary>
        /// Same key rules as GetTagGroupsQueryString, but it selects a single group by id and takes
        /// no paging; a null key also returns null.
        /// </summary>
        private string GetTagGroupsQueryById(string key)
        {
            if (key == null)
            {
                //invalid TagGroupId
                return null;
            }
            else
            {
                string[] keyValues = key.Split('-');
                if (keyValues.Length != 2)
                {
                    //invalid TagGroupId
                    return null;
                }

                if (keyValues[0] == Properties.Resources.PublicTagGroupsKeyPrefix)
                {
                    return string.Format(Properties.Resources.SelectPublicGroupByTagGroupIdQuery, EscapeSqlLiteral(keyValues[1]));
                }
                else if (keyValues[0] == Properties.Resources.PrivateTagGroupsKeyPrefix)
                {
                    return string.Format(Properties.Resources.SelectPrivateGroupByTagGroupIdQuery, EscapeSqlLiteral(keyValues[1]));
                }
                else
                {
                    //invalid TagGroupId
                    return null;
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal; for example, a'b
        /// becomes a''b. Null stays null, which string.Format renders as empty text.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public Task<bool> CreateAsync(TagGroup entity)
        {
            throw new NotImplementedException();
        }

        public Task<bool> UpdateAsync(TagGroup entity)
        {
            throw new NotImplementedException();
        }

        public Task<bool> DeleteAsync(TagGroup entity)
        {
            throw new NotImplementedException();
        }

        public Task<bool> CreateRepositoryAsync()
        {
            throw new NotImplementedException();
        }

        public Task<bool> MergeAsync(string partitionKey, string rowKey, Dictionary<string, object> propertyValues)
        {
            throw new NotImplementedException();
        }

        public Task<bool> DeleteAllTagGroups(Guid tenantId, bool permanentDelete)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TagGroupRepository()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only sets the flag, because connections are opened and closed inside ExecuteQuery.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Iterator: the body, including opening the connection, runs only when the result is
        /// enumerated. The connection and reader close when enumeration finishes or the enumerator
        /// is disposed early. Cancellation ends the sequence quietly instead of throwing.
        /// </summary>
        private static IEnumerable<TagGroup> ExecuteQuery(CancellationToken cancellationToken, string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                yield break;
            }

            //Explanation for the line: SqlClient tries to read the providers from the config file, when using MSI authentication.
            //The dlls for setting the providers is not expected to be present with SqlClient, when used inside a Windows service.
            //As a result, adding a dummy section in the app.config, will avoid the runtime's exception while trying to read the provider.
            ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");

            using (SqlConnection db = new SqlConnection(DatabaseHelper.ConnectionString))
            using (SqlCommand cmd = new SqlCommand(query, db))
            {
                db.Open();
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            yield break;
                        }

                        // Columns are read by position, so the query templates must return id,
                        // name, type, parent id and scope in this order.
                        string tagGroupId = rdr[0].ToString();
                        string tagGroupName = rdr[1].ToString();
                        string type = rdr[2].ToString();
                        string parentTagGroupId = rdr[3].ToString();
                        string scope = rdr[4].ToString();

                        // Private scope in any letter case gets the 2000- prefix and every other
                        // scope gets 1000-, giving a two-part key that the query builders can
                        // split again.
                        TagGroup tagGroup = new TagGroup
                        {
                            GroupID = (scope.Equals("Private", StringComparison.InvariantCultureIgnoreCase) ? "2000-" : "1000-") + tagGroupId,
                            GroupName = tagGroupName,
                            ParentID = parentTagGroupId,
                            Scope = scope,
                            Type = type
                        };
                        yield return tagGroup;
                    }
                }
            }
        }
    }
}
