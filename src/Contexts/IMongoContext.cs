using MongoDB.Driver;

namespace Norrabex.Mongo.Contexts;

/// <summary>
/// Gives the repository its client, database and collections; each edition decides where the
/// connection comes from.
/// </summary>
internal interface IMongoContext
{
    Task<IMongoClient> CreateClient();
    Task<IMongoCollection<T>> CreateCollection<T>();
    Task<IMongoDatabase> CreateDatabase();
}
