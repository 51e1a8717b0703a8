/*
 * Exercises the SaaS edition: each tenant's connection settings arrive as a JSON secret in
 * configuration, and each resolve uses a new scope with its own tenant. It checks tenant isolation
 * and client reuse, failure on a missing or broken secret, and that a registered IEventSubscriber
 * sees driver commands.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver.Core.Events;
using Norrabex.Json;
using Norrabex.Mongo.Repositories.Abstractions;
using Norrabex.Secret;
using Norrabex.Tenants;

namespace Norrabex.Mongo.Tests;

/// <summary>
/// The SaaS edition against the stand-in server: each tenant's connection comes from its secret.
/// </summary>
public class SaasTests
{
    /// <summary>
    /// An empty dictionary replaces Setup's default, so no mongo:database is set; secrets are
    /// written into this configuration later.
    /// </summary>
    private readonly IConfigurationRoot configuration = Setup.Configuration(new());
    private readonly ServiceProvider provider;
    /// <summary>
    /// The ITenant factory reads this field at resolve time.
    /// </summary>
    private string tenant;

    public SaasTests()
    {
        provider = new ServiceCollection().AddMongo(configuration, saas: true)
            .AddSingleton<ISecret>(new ConfigurationSecret(configuration))
            .AddSingleton<IJsonSerializer, JsonSerializer>()
            .AddScoped<ITenant>(_ => new Tenant(tenant))
            .BuildServiceProvider();
    }

    /// <summary>
    /// The connection string falls back to localhost:27017 when the environment gives none. The
    /// database is the code plus a fresh Guid, so runs don't share data.
    /// </summary>
    private void Secret(string code) => configuration[$"secrets:{code}:mongo"] =
        $$"""{"ConnectionString":"{{configuration["mongo:connection_string"] ?? "mongodb://localhost:27017"}}","Database":"{{code}}_{{Guid.NewGuid():N}}"}""";

    private IMongoRepository<Product> Repository(string code)
    {
        var scope = provider.CreateScope().ServiceProvider;
        tenant = code;
        // Builds the scoped Tenant now, capturing this code before a later call changes the field.
        scope.GetRequiredService<ITenant>();
        return scope.GetRequiredService<IMongoRepository<Product>>();
    }

    [Fact]
    public async Task EachTenantHasItsOwnDatabaseAndKeepsItsClient()
    {
        Secret("a");
        Secret("b");

        await Repository("a").InsertOne(new Product { Code = "of_a" });

        Assert.Equal(1, await Repository("a").Count(x => x.Code == "of_a"));
        Assert.Equal(0, await Repository("b").Count(x => x.Code == "of_a"));
        var first = (await Repository("a").GetCollection()).Database.Client;
        // The test expects a second scope for tenant a to reuse its client, and tenant b to get
        // another.
        Assert.Same(first, (await Repository("a").GetCollection()).Database.Client);
        Assert.NotSame(first, (await Repository("b").GetCollection()).Database.Client);
    }

    [Fact]
    public async Task AMissingOrMistypedSecretFailsAndIsAskedForAgainOnceItIsRight()
    {
        // ThrowsAsync<Exception> requires the exact type Exception.
        var error = await Assert.ThrowsAsync<Exception>(() => Repository("late").Count());
        Assert.Equal("Không tìm thấy thông tin cấu hình", error.Message);
        configuration["secrets:late:mongo"] = """{"ConnectionString":"mongodb//typo","Database":"late"}""";
        // The connection string lacks the colon after mongodb, so this call fails too. The success
        // that follows shows the earlier failures weren't kept.
        await Assert.ThrowsAsync<Exception>(() => Repository("late").Count());

        Secret("late");
        await Repository("late").InsertOne(new Product { Code = "late" });
        Assert.Equal(1, await Repository("late").Count());
    }

    [Fact]
    public async Task ARegisteredSubscriberSeesTheCommandsOfAQuery()
    {
        var commands = new Commands();
        var repository = Setup.Enterprise(services => services.AddSingleton<IEventSubscriber>(commands))
            .Resolve<IMongoRepository<Product>>();

        await repository.GetByExpression(x => x.Code == "any");

        Assert.Contains("find", commands.Started);
    }

    private class Commands : IEventSubscriber
    {
        public readonly ConcurrentQueue<string> Started = new();

        public bool TryGetEventHandler<TEvent>(out Action<TEvent> handler)
        {
            // Only CommandStartedEvent gets a handler. The cast goes through object because TEvent
            // isn't statically that type.
            handler = typeof(TEvent) == typeof(CommandStartedEvent)
                ? e => Started.Enqueue(((CommandStartedEvent)(object)e).CommandName)
                : null;
            return handler is not null;
        }
    }
}
