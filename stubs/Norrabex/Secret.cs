// Stands in for the maker's package Norrabex.Secret: the one member the library calls, and a
// secret store that reads the value for (tenant, key) from configuration, at secrets:{tenant}:{key}.
using Microsoft.Extensions.Configuration;

namespace Norrabex.Secret;

public interface ISecret
{
    Task<string> Get(string tenant, string key);
}

public class ConfigurationSecret(IConfiguration configuration) : ISecret
{
    public Task<string> Get(string tenant, string key) => Task.FromResult(configuration[$"secrets:{tenant}:{key}"]);
}
