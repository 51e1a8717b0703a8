/*
 * Registers the Mongo repository with dependency injection, so each requested IMongoRepository<T>
 * resolves to MongoRepository<T>.
 */
using Norrabex.Mongo.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Mongo.Repositories;

internal static class RepositoryExtensions
{
    internal static void ConfigureRepositories(this IServiceCollection services)
    {
        // Scoped lifetime gives one instance per scope for each entity type.
        services.AddScoped(typeof(IMongoRepository<>), typeof(MongoRepository<>));
    }
}
