using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norrabex.Mongo.Entities;

namespace Norrabex.Mongo.Tests;

public class Product : MongoEntity
{
    public int Quantity { get; set; }
}

/// <summary>
/// Builds the container as a caller would: settings from the environment (mongo__connection_string
/// points at the stand-in server), and a database of the test's own.
/// </summary>
internal static class Setup
{
    public static IConfigurationRoot Configuration(Dictionary<string, string> values = null) =>
        new ConfigurationBuilder().AddEnvironmentVariables().AddInMemoryCollection(values ?? new()
        {
            ["mongo:database"] = "test_" + Guid.NewGuid().ToString("N")
        }).Build();

    public static ServiceProvider Enterprise(Action<IServiceCollection> register = null)
    {
        var services = new ServiceCollection().AddMongo(Configuration());
        register?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static T Resolve<T>(this IServiceProvider provider) =>
        provider.CreateScope().ServiceProvider.GetRequiredService<T>();
}
