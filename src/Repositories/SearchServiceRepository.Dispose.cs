/*
 * Disposing the repository only tells the garbage collector to skip finalizing it.
 */
using System;

namespace ElleLix.Historian.OData.Repositories
{
    public partial class SearchServiceRepository
    {
        /// <summary>
        /// Releases the repository.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
