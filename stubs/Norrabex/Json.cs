// Stands in for the maker's package Norrabex.Json: the one member the library calls, and a
// serializer that hands on to System.Text.Json.
namespace Norrabex.Json;

public interface IJsonSerializer
{
    T Deserialize<T>(string json);
}

public class JsonSerializer : IJsonSerializer
{
    public T Deserialize<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json);
}
