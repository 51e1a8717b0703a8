/*
 * Checks that AddMongo yields a resolvable repository for both editions, that the mongo section
 * feeds the keyed settings, and that a string Id round-trips through BSON as an ObjectId.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Norrabex.Json;
using Norrabex.Mongo.Repositories.Abstractions;
using Norrabex.Secret;
using Norrabex.Tenants;

namespace Norrabex.Mongo.Tests;

public class RegistrationTests
{
    [Fact]
    public void RepositoryResolvesForEachEdition()
    {
        Assert.NotNull(Setup.Enterprise().Resolve<IMongoRepository<Product>>());

        var configuration = Setup.Configuration();
        // The SaaS edition leaves ISecret, IJsonSerializer and ITenant to the caller, so the test
        // registers all three.
        var saas = new ServiceCollection().AddMongo(configuration, saas: true)
            .AddSingleton<ISecret>(new ConfigurationSecret(configuration))
            .AddSingleton<IJsonSerializer, JsonSerializer>()
            .AddScoped<ITenant>(_ => new Tenant("a"))
            .BuildServiceProvider();
        Assert.NotNull(saas.Resolve<IMongoRepository<Product>>());
    }

    [Fact]
    public void MongoSectionReachesTheKeyedSettingsAndMissingKeysKeepTheirDefaults()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["mongo:connection_string"] = "mongodb://127.0.0.1:27999"
        }).Build();
        // The key connection_string binds to the options and is registered under the keyed name
        // mongo__connection_string.
        var provider = new ServiceCollection().AddMongo(configuration).BuildServiceProvider();

        Assert.Equal("mongodb://127.0.0.1:27999", provider.GetRequiredKeyedService<string>("mongo__connection_string"));
        // The database key was never set, so the test expects the options' default, master.
        Assert.Equal("master", provider.GetRequiredKeyedService<string>("mongo__database"));
    }

    [Fact]
    public void StringIdIsStoredAsObjectIdAndReadBackAsTheSameString()
    {
        var id = ObjectId.GenerateNewId().ToString();
        var document = new Product { Id = id, Code = "p" }.ToBsonDocument();

        // The property lands in the BSON _id field as an ObjectId, yet reads back as the same
        // string.
        Assert.Equal(BsonType.ObjectId, document["_id"].BsonType);
        Assert.Equal(id, BsonSerializer.Deserialize<Product>(document).Id);
    }
}
