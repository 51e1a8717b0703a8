/*
 * Declares the contract for typed access to one MongoDB collection: reads, counts, single and bulk
 * writes, upserts and index creation. Most operations come in pairs, one taking a LINQ expression
 * and one a driver FilterDefinition, with an optional CancellationToken last. Callers get it from
 * the container that AddMongo fills.
 */
using System.Linq.Expressions;
using Norrabex.Mongo.Entities;
using MongoDB.Driver;

namespace Norrabex.Mongo.Repositories.Abstractions;

/// <summary>
/// The repository a caller asks the container for; MongoRepository documents each member.
/// </summary>
public interface IMongoRepository<T> where T : MongoEntity
{
    /// <summary>
    /// Exposes the underlying collection for work the other members don't cover; the tests use it
    /// to list indexes.
    /// </summary>
    Task<IMongoCollection<T>> GetCollection();

    /// <summary>
    /// The tests pass a field name as a string, which converts to a FieldDefinition. They sort the
    /// returned values themselves, since the order isn't fixed.
    /// </summary>
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter,
        CancellationToken cancellation = default);

    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default);

    Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null,
        CancellationToken cancellation = default);

    Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null,
        CancellationToken cancellation = default);

    /// <summary>
    /// Pages are one-based. With quantity 2 over the values 1..5, page 2 gives [3, 4], page 3 gives
    /// [5], and a page of zero or below gives the first page.
    /// </summary>
    Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter,
        SortDefinition<T> sort = null, CancellationToken cancellation = default);

    Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter,
        SortDefinition<T> sort = null, CancellationToken cancellation = default);

    /// <summary>
    /// position is one-based within the sorted matches, and past the last match the result is null,
    /// as the tests expect.
    /// </summary>
    Task<T> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null,
        int position = 1, CancellationToken cancellation = default);

    Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null,
        int position = 1, CancellationToken cancellation = default);

    Task<long> Count(CancellationToken cancellation = default);

    Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);

    Task<long> Count(FilterDefinition<T> filter, CancellationToken cancellation = default);

    Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    /// <summary>
    /// When nothing matches, inserts one document built from the filter's equality and the update,
    /// as the tests show.
    /// </summary>
    Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    /// <summary>
    /// Returns null when nothing matches; ReturnDocument.Before yields the state before the update.
    /// </summary>
    Task<T> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);

    Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);

    /// <summary>
    /// With ReturnDocument.Before, an insert returns null, since no document existed before.
    /// </summary>
    Task<T> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);

    Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);

    Task<T> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);

    Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken cancellation = default);

    Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    /// <summary>
    /// Updates every match, or inserts exactly one document when none match.
    /// </summary>
    Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default);

    Task InsertOne(T entity, CancellationToken cancellation = default);

    Task InsertMany(List<T> entities, CancellationToken cancellation = default);

    Task ReplaceOne(T entity, CancellationToken cancellation = default);

    /// <summary>
    /// Matches the stored document by the code argument rather than by entity.Code, so after a
    /// rename a second call with the old code changes nothing.
    /// </summary>
    Task ReplaceOne(string code, T entity, CancellationToken cancellation = default);

    Task BulkWrite(List<WriteModel<T>> requests, CancellationToken cancellation = default);

    /// <summary>
    /// Cuts requests into batches of size, mapping each item to a filter and an update. A size of
    /// zero throws ArgumentOutOfRangeException, and an empty list writes nothing.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default);

    Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default);

    Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default);

    Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);

    Task DeleteOne(FilterDefinition<T> filter, CancellationToken cancellation = default);

    Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);

    Task DeleteMany(FilterDefinition<T> filter, CancellationToken cancellation = default);

    /// <summary>
    /// Reusing a name with other keys, or with the same keys but a different sparse setting, makes
    /// the server reject the call with a MongoCommandException.
    /// </summary>
    Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool sparse = false,
        CancellationToken cancellation = default);

    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions,
        CancellationToken cancellation = default);

    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions,
        CancellationToken cancellation = default);
}
