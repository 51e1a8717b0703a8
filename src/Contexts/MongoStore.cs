/*
 * Process-wide caches keyed by configuration key or tenant code, holding client and option Tasks
 * plus the semaphores that serialize their creation.
 */
using MongoDB.Driver;
using System.Collections.Concurrent;

namespace Norrabex.Mongo.Contexts;
internal class MongoStore
{
    public readonly ConcurrentDictionary<string, Task<IMongoClient>> Clients = [];
    public readonly ConcurrentDictionary<string, SemaphoreSlim> Semaphores = [];
    public readonly ConcurrentDictionary<string, Task<MongoOption>> Options = [];
    public record MongoOption(string ConnectionString, string Database);
}
