/*
 * Hands out one shared MongoDB client and database for a single deployment-wide configuration,
 * cached in the shared MongoStore under the key "default". The connection string and database name
 * come from keyed string services at construction. CreateClient builds the client once under a
 * per-key semaphore. CreateDatabase depends on CreateClient having stored the options before it
 * reads them back.
 */
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;

namespace Norrabex.Mongo.Contexts;

internal class EnterpriseMongoContext : IMongoContext
{
    // =================================================================================================
    private readonly IServiceProvider provider;
    private readonly MongoStore _store;
    private readonly string _connectionString;
    private readonly string _database;
    public EnterpriseMongoContext(IServiceProvider provider)
    {
        this.provider = provider;
        _store = provider.GetRequiredService<MongoStore>();
        _connectionString = provider.GetRequiredKeyedService<string>("mongo__connection_string");
        _database = provider.GetRequiredKeyedService<string>("mongo__database");
    }
    // =================================================================================================
    public async Task<IMongoClient> CreateClient()
    {
        // The semaphore lets the options and client factories below run at most once for this key,
        // because ConcurrentDictionary.GetOrAdd alone may call a factory more than once under
        // contention.
        var semaphore = _store.Semaphores.GetOrAdd("default", _ => new SemaphoreSlim(1));
        await semaphore.WaitAsync();
        try
        {
            var option = await _store.Options.GetOrAdd("default", _ => Task.FromResult(new MongoStore.MongoOption(_connectionString, _database)));
            return await _store.Clients.GetOrAdd("default", async _ =>
            {
                // This only makes the lambda return a Task; the client itself is built
                // synchronously.
                await Task.CompletedTask;
                return GetMongoClient(provider, option);
            });
        }
        finally
        {
            semaphore.Release();
        }

    }
    // =================================================================================================
    public async Task<IMongoCollection<T>> CreateCollection<T>()
    {
        return await Proxies.NorrabexMongoCollection<T>.Create<T>(this);
    }
    // =================================================================================================
    public async Task<IMongoDatabase> CreateDatabase()
    {
        var client = await CreateClient();
        // CreateClient has already stored the options. The first check covers a missing entry and
        // the second a Task that completed with null.
        var option = await (_store.Options.GetValueOrDefault("default") ?? throw new Exception("Không tìm thấy thông tin cấu hình")) ?? throw new Exception("Không tìm thấy thông tin cấu hình");
        return client.GetDatabase(option.Database);
    }
    // =================================================================================================
    private static MongoClient GetMongoClient(IServiceProvider provider, MongoStore.MongoOption option)
    {
        var subscribers = provider.GetServices<IEventSubscriber>();
        var setting = MongoClientSettings.FromConnectionString(option.ConnectionString);
        // Each client allows up to 512 pooled connections and sends reads to a secondary when one
        // is available, falling back to the primary.
        setting.MaxConnectionPoolSize = 512;
        setting.ReadPreference = ReadPreference.SecondaryPreferred;
        setting.ClusterConfigurator = builder =>
        {
            foreach (var subscriber in subscribers)
            {
                builder.Subscribe(subscriber);
            }
        };
        return new MongoClient(setting);
    }
}
