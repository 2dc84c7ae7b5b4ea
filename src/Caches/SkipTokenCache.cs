using ElleLix.Historian.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace ElleLix.Historian.OData.Caches
{
    /// <summary>
    /// Implements caching of skip tokens with a sliding expiration.
    /// </summary>
    public class SkipTokenCache : ISkipTokenCache
    {
        MemoryCache cache;

        /// <summary>
        /// One policy instance serves every entry. An entry is dropped after an hour without being
        /// set or read, because a read also restarts the sliding window.
        /// </summary>
        readonly CacheItemPolicy cachePolicy = new CacheItemPolicy() { SlidingExpiration = new TimeSpan(1, 0, 0) };


        /// <summary>
        /// Instantiates a new instance of the cache object.
        /// </summary>
        public SkipTokenCache()
        {
            // A named instance keeps these tokens apart from MemoryCache.Default, and each
            // SkipTokenCache owns its own store.
            cache = new MemoryCache("SkipToken");
        }


        /// <summary>
        /// Stores a skip token value.
        /// </summary>
        /// <param name="skipTokenId">The skip token id to correlate the cache item.</param>
        /// <param name="value">The skip token value.</param>
        public void StoreSkipToken(string skipTokenId, string value)
        {
            lock (this)
            {
                cache.Set(skipTokenId, value, cachePolicy);
            }
        }


        /// <summary>
        /// Gets a stored skip token value.
        /// </summary>
        /// <param name="skipTokenId">The skip token id to correlate the cache item.</param>
        /// <returns>The cached value or an empty string.</returns>
        public string RetrieveSkipToken(string skipTokenId)
        {
            lock (this)
            {
                string result = string.Empty;
                // A missing or expired id yields an empty string, while a value that is not a
                // string yields null.
                if (cache.Contains(skipTokenId))
                {
                    result = cache.Get(skipTokenId) as string;
                }
                return result;
            }
        }


        /// <summary>
        /// Removes a stored skip token value.
        /// </summary>
        /// <param name="skipTokenId">The skip token id to correlate the cache item.</param>
        public void RemoveSkipToken(string skipTokenId)
        {
            lock (this)
            {
                // Null or blank ids are skipped here rather than passed to MemoryCache, which
                // rejects a null key.
                if (!string.IsNullOrWhiteSpace(skipTokenId) && cache.Contains(skipTokenId))
                {
                    cache.Remove(skipTokenId);
                }
            }
        }
    }
}
