/*
 * Carries MongoDB connection settings that configuration binding fills from snake_case keys,
 * falling back to local defaults when a key is absent.
 */
using Microsoft.Extensions.Configuration;

namespace Norrabex.Mongo.Options;

internal class EnterpriseMongoOptions : MongoOptions
{
    [ConfigurationKeyName("connection_string")]
    public string ConnectionString { get; set; } = "mongodb://localhost:27017";

    [ConfigurationKeyName("database")]
    public string Database { get; set; } = "master";

    /// <summary>
    /// Stays true unless configuration explicitly supplies false.
    /// </summary>
    [ConfigurationKeyName("check")]
    public bool Check { get; set; } = true;
}
