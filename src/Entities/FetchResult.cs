/*
 * Bundles a model list with a separately set count, both starting empty.
 */
using System.Collections.Generic;

namespace Norrabex.Mongo.Entities
{
    public class FetchResult<T>
    {
        public long Count { get; set; } = 0;
        public List<T> Models { get; set; } = new List<T>();

    }
}
