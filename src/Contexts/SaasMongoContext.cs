/*
 * Gives each tenant its own MongoDB client and database, with connection settings read from a
 * secret store under the tenant's code and the name "mongo". The tenant is resolved from the
 * provider on every call. All caching goes through the shared MongoStore keyed by tenant code, so
 * different tenants build their clients in parallel while calls for one tenant wait on that
 * tenant's semaphore. CreateDatabase calls CreateClient first so the options entry exists before
 * it is read.
 */
using Norrabex.Json;
using Norrabex.Secret;
using Norrabex.Tenants;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;

namespace Norrabex.Mongo.Contexts;

internal class SaasMongoContext : IMongoContext
{
    // =================================================================================================
    private readonly IServiceProvider provider;
    private readonly MongoStore _store;
    private readonly ISecret _secret;
    public SaasMongoContext(IServiceProvider provider)
    {
        this.provider = provider;
        _store = provider.GetRequiredService<MongoStore>();
        _secret = provider.GetRequiredService<ISecret>();
    }
    // =================================================================================================
    public async Task<IMongoClient> CreateClient()
    {
        var tenant = provider.GetRequiredService<ITenant>();
        // Semaphores are created once per tenant code and stay in the store. They keep the options
        // and client factories to a single run per tenant.
        var semaphore = _store.Semaphores.GetOrAdd(tenant.TenantCode, _ => new SemaphoreSlim(1));
        await semaphore.WaitAsync();

        try
        {
            MongoStore.MongoOption option;
            try
            {
                // A faulted options or client Task is dropped from the cache below, so the next call
                // for a tenant whose secret lookup or client creation failed asks the secret store again.
                option = await _store.Options.GetOrAdd(tenant.TenantCode, current => GetOptions(current)) ?? throw new Exception("Không tìm thấy thông tin cấu hình");

                return await _store.Clients.GetOrAdd(tenant.TenantCode, async _ =>
                {
                    await Task.CompletedTask;
                    return GetMongoClient(provider, option);
                });
            }
            catch
            {
                _store.Options.TryRemove(tenant.TenantCode, out _);
                _store.Clients.TryRemove(tenant.TenantCode, out _);
                // Any failure, including one from the secret store, surfaces as the same generic
                // exception, and the original exception is not attached.
                throw new Exception("Không tìm thấy thông tin cấu hình");
            }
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
        var tenant = provider.GetRequiredService<ITenant>();
        var client = await CreateClient();
        // The first check covers a missing options entry and the second a Task that finished with
        // null.
        var option = await (_store.Options.GetValueOrDefault(tenant.TenantCode) ?? throw new Exception("Không tìm thấy thông tin cấu hình")) ?? throw new Exception("Không tìm thấy thông tin cấu hình");
        return client.GetDatabase(option.Database);
    }
    // =================================================================================================
    private async Task<MongoStore.MongoOption> GetOptions(string tenant)
    {
        try
        {
            var serializer = provider.GetRequiredService<IJsonSerializer>();
            // The secret text is deserialized into MongoOption, so it must carry the connection
            // string and database name. A null result or any thrown error becomes one generic
            // exception.
            var secret = await _secret.Get(tenant, "mongo");
            return serializer.Deserialize<MongoStore.MongoOption>(secret) ?? throw new Exception("Không tìm thấy thông tin cấu hình");
        }
        catch
        {
            throw new Exception("Không tìm thấy thông tin cấu hình");
        }
    }

    // =================================================================================================
    private static MongoClient GetMongoClient(IServiceProvider provider, MongoStore.MongoOption option)
    {
        // Uses the same 512-connection pool and secondary-preferred reads as the enterprise
        // context. Every registered event subscriber is attached when the cluster is configured.
        var subscribers = provider.GetServices<IEventSubscriber>();
        var setting = MongoClientSettings.FromConnectionString(option.ConnectionString);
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
