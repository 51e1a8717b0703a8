// Stands in for the maker's package Norrabex.Tenants: the one member the library calls, and a
// plain tenant that holds its code.
namespace Norrabex.Tenants;

public interface ITenant
{
    string TenantCode { get; }
}

public class Tenant(string tenantCode) : ITenant
{
    public string TenantCode { get; } = tenantCode;
}
