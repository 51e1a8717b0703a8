using MongoDB.Driver;

namespace Norrabex.Mongo.Contexts.Proxies;

internal static class NorrabexMongoCollection<T>
{
    /// <summary>
    /// The collection is named after the entity type, in the context's database.
    /// </summary>
    public static async Task<IMongoCollection<TDocument>> Create<TDocument>(IMongoContext context)
    {
        var database = await context.CreateDatabase();
        return database.GetCollection<TDocument>(typeof(TDocument).Name);
    }
}
