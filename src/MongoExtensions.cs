using Norrabex.Mongo.Contexts;
using Norrabex.Mongo.Options;
using Norrabex.Mongo.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Mongo;

public static class MongoExtensions
{
    /// <summary>
    /// Registers IMongoRepository&lt;T&gt; with the Enterprise edition, settings from the section
    /// "mongo", or with the SaaS edition, whose ISecret, IJsonSerializer and ITenant the caller
    /// registers.
    /// </summary>
    public static IServiceCollection AddMongo(this IServiceCollection services, IConfiguration configuration,
        bool saas = false)
    {
        MongoOptions options = saas ? new SaasMongoOptions() : new EnterpriseMongoOptions();
        configuration.GetSection("mongo").Bind(options);
        services.AddSingleton<MongoStore>();
        if (options is EnterpriseMongoOptions enterprise)
        {
            services.AddKeyedSingleton("mongo__connection_string", enterprise.ConnectionString);
            services.AddKeyedSingleton("mongo__database", enterprise.Database);
            services.AddScoped<IMongoContext, EnterpriseMongoContext>();
        }
        else
        {
            services.AddScoped<IMongoContext, SaasMongoContext>();
        }
        services.ConfigureRepositories();
        return services;
    }
}
