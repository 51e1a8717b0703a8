using System.Linq.Expressions;
using Norrabex.Mongo.Contexts;
using Norrabex.Mongo.Entities;
using Norrabex.Mongo.Repositories.Abstractions;
using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;

namespace Norrabex.Mongo.Repositories;

/// <summary>
/// Generic MongoDB repository with comprehensive CRUD operations, filtering, pagination, and bulk operations capabilities.
/// Provides a dependency injection-ready repository implementation for MongoDB with full async/await support.
/// </summary>
/// <typeparam name="T">The entity type that inherits from <see cref="MongoEntity"/> and represents documents in MongoDB collections.</typeparam>
public class MongoRepository<T> : IMongoRepository<T> where T : MongoEntity
{
    /// <summary>
    /// The MongoDB context instance used for database operations.
    /// This context is resolved from the dependency injection container.
    /// </summary>
    private readonly IMongoContext context;

    /// <summary>
    /// Initializes a new instance of the <see cref="MongoRepository{T}"/> class.
    /// Resolves the MongoDB context from the dependency injection container.
    /// </summary>
    /// <param name="provider">The service provider used to resolve the <see cref="IMongoContext"/> instance.</param>
    /// <exception cref="InvalidOperationException">Thrown when the IMongoContext service is not registered in the DI container.</exception>
    public MongoRepository(IServiceProvider provider)
    {
        // GetRequiredService throws when IMongoContext is not registered, so a missing
        // registration fails at construction rather than at the first query.
        this.context = provider.GetRequiredService<IMongoContext>();
    }

    /// <summary>
    /// Asynchronously gets the MongoDB collection for the entity type from the context.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation. The task result contains the <see cref="IMongoCollection{T}"/> instance.</returns>
    public async Task<IMongoCollection<T>> GetCollection()
    {
        // The collection is requested from the context on every operation. Each public method here
        // awaits this first.
        return await this.context.CreateCollection<T>();
    }

    /// <summary>
    /// Asynchronously gets distinct values for a specified field with optional filtering.
    /// This is useful for getting unique values from a field across all documents.
    /// </summary>
    /// <typeparam name="TField">The type of the field to get distinct values from.</typeparam>
    /// <param name="field">The field definition specifying which field to get distinct values from.</param>
    /// <param name="filter">The filter definition to narrow down which documents to include in the distinct calculation.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of distinct values for the specified field.</returns>
    public async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Distinct runs on the server over the documents matching the filter. Values come back in
        // no guaranteed order.
        var cursor = await collection.DistinctAsync<TField>(field, filter: filter, cancellationToken: cancellation);
        return await cursor.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets distinct values for a specified field with expression-based filtering.
    /// This is useful for getting unique values from a field across all documents.
    /// </summary>
    /// <typeparam name="TField">The type of the field to get distinct values from.</typeparam>
    /// <param name="field">The field definition specifying which field to get distinct values from.</param>
    /// <param name="filter">The expression filter to narrow down which documents to include in the distinct calculation.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of distinct values for the specified field.</returns>
    public async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // The expression is translated to a server filter, so it may only use members and
        // operations the driver can translate.
        var cursor = await collection.DistinctAsync<TField>(field, filter: filter, cancellationToken: cancellation);
        return await cursor.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a list of entities that match the specified filter expression.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of entities matching the filter.</returns>
    public async Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null,
        CancellationToken cancellation = default)
    {
        var builder = await CreateFluent(filter, sort);
        // The expression is translated to a server query, so members the driver cannot map make
        // the query throw.
        return await builder.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a list of entities that match the specified filter definition.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of entities matching the filter.</returns>
    public async Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null,
        CancellationToken cancellation = default)
    {
        var builder = await CreateFluent(filter, sort);
        return await builder.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a paginated list of entities that match the specified filter expression.
    /// </summary>
    /// <param name="page">The page number to retrieve (1-based indexing).</param>
    /// <param name="quantity">The number of entities to return per page.</param>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a paginated list of entities matching the filter.</returns>
    public async Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter,
        SortDefinition<T> sort = null, CancellationToken cancellation = default)
    {
        // Pages are 1-based and a page of 0 or below is clamped to the first page, so Skip never
        // gets a negative count. Example: page 3 with quantity 20 skips 40 documents and returns
        // items 41 to 60. Skip and Limit run after the sort, so paging is only stable when a sort
        // that gives a total order is passed.
        var builder = (await CreateFluent(filter, sort))
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity);
        return await builder.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a paginated list of entities that match the specified filter definition.
    /// </summary>
    /// <param name="page">The page number to retrieve (1-based indexing).</param>
    /// <param name="quantity">The number of entities to return per page.</param>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a paginated list of entities matching the filter.</returns>
    public async Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter,
        SortDefinition<T> sort = null, CancellationToken cancellation = default)
    {
        // Pages are 1-based and a page of 0 or below is clamped to the first page. Example: page 1
        // with quantity 50 skips 0 and returns up to 50 documents. Without a sort, the server
        // decides the order, so the same page may differ between calls.
        var builder = (await CreateFluent(filter, sort))
            .Skip(Math.Max(0, page - 1) * quantity)
            .Limit(quantity);
        return await builder.ToListAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a single entity that matches the specified filter expression at the specified position.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="position">The position (1-based) of the entity to retrieve from the filtered results. Default is 1 (first entity).</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the entity at the specified position, or null if no entity is found at that position.</returns>
    public async Task<T> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null,
        int position = 1, CancellationToken cancellation = default)
    {
        var builder = (await CreateFluent(filter, sort))
            .Skip(position - 1)
            .Limit(1);
        return await builder.FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets a single entity that matches the specified filter definition at the specified position.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <param name="position">The position (1-based) of the entity to retrieve from the filtered results. Default is 1 (first entity).</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the entity at the specified position, or null if no entity is found at that position.</returns>
    public async Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null,
        int position = 1, CancellationToken cancellation = default)
    {
        var builder = (await CreateFluent(filter, sort))
            .Skip(position - 1)
            .Limit(1);
        return await builder.FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Asynchronously gets the estimated count of all documents in the collection.
    /// This method uses MongoDB's estimatedDocumentCount for better performance on large collections.
    /// </summary>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the estimated count of documents in the collection.</returns>
    public async Task<long> Count(CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // This reads collection metadata rather than scanning documents. It ignores any filter and
        // can differ from the exact count, for example after an unclean shutdown or on sharded
        // clusters with orphaned documents.
        return await collection.EstimatedDocumentCountAsync(cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously counts the number of entities that match the specified filter expression.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the count of entities matching the filter.</returns>
    public async Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Unlike Count with no filter, this counts only matching documents on the server, so its
        // cost grows with the number of matches.
        return await collection.CountAsync(filter, null, cancellation);
    }

    /// <summary>
    /// Asynchronously counts the number of entities that match the specified filter definition.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the count of entities matching the filter.</returns>
    public async Task<long> Count(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // This counts only documents matching the filter on the server. An empty filter counts
        // every document.
        return await collection.CountAsync(filter, null, cancellation);
    }

    /// <summary>
    /// Asynchronously updates the first entity that matches the specified filter expression.
    /// Only the first matching document will be updated, even if multiple documents match the filter.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Only the first match is updated. When nothing matches, this completes without error and
        // without inserting.
        await collection.UpdateOneAsync(filter, update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously updates the first entity that matches the specified filter definition.
    /// Only the first matching document will be updated, even if multiple documents match the filter.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // When nothing matches, this completes quietly and inserts nothing.
        await collection.UpdateOneAsync(filter, update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously updates or inserts an entity that matches the specified filter expression.
    /// If no document matches the filter, a new document will be created using the update definition.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity or what to insert if no match is found.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // When nothing matches, one new document is inserted from the filter's equality fields
        // plus the update. When several match, only the first is updated.
        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);
    }

    /// <summary>
    /// Asynchronously updates or inserts an entity that matches the specified filter definition.
    /// If no document matches the filter, a new document will be created using the update definition.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity or what to insert if no match is found.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // When nothing matches, one new document is inserted from the filter's equality fields
        // plus the update.
        await collection.UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and updates the first entity that matches the specified filter expression.
    /// Returns the updated entity based on the specified return document option.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity.</param>
    /// <param name="return">The return document option specifying whether to return the document before or after the update. Default is After.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the updated entity.</returns>
    public async Task<T> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Without upsert, the result is null when no document matches, whatever ReturnDocument is
        // set to.
        var option = new FindOneAndUpdateOptions<T, T> { ReturnDocument = @return };
        return await collection.FindOneAndUpdateAsync(filter, update, option, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and updates the first entity that matches the specified filter definition.
    /// Returns the updated entity based on the specified return document option.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity.</param>
    /// <param name="return">The return document option specifying whether to return the document before or after the update. Default is After.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the updated entity.</returns>
    public async Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // The result is null when no document matches. With Before, the caller sees the values as
        // they were before the update.
        var option = new FindOneAndUpdateOptions<T, T> { ReturnDocument = @return };
        return await collection.FindOneAndUpdateAsync(filter, update, option, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and updates or inserts the first entity that matches the specified filter expression.
    /// If no document matches the filter, a new document will be created. Returns the updated entity.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity or what to insert if no match is found.</param>
    /// <param name="return">The return document option specifying whether to return the document before or after the update. Default is After.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the updated or inserted entity.</returns>
    public async Task<T> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // With ReturnDocument.Before, an insert caused by the upsert returns null, because no
        // document existed before. With After, the new document is returned.
        var option = new FindOneAndUpdateOptions<T, T> { IsUpsert = true, ReturnDocument = @return };
        return await collection.FindOneAndUpdateAsync(filter, update, option, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and updates or inserts the first entity that matches the specified filter definition.
    /// If no document matches the filter, a new document will be created. Returns the updated entity.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to the matched entity or what to insert if no match is found.</param>
    /// <param name="return">The return document option specifying whether to return the document before or after the update. Default is After.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the updated or inserted entity.</returns>
    public async Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update,
        ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // With ReturnDocument.Before, the result is null when the upsert inserted a new document.
        var option = new FindOneAndUpdateOptions<T, T> { IsUpsert = true, ReturnDocument = @return };
        return await collection.FindOneAndUpdateAsync(filter, update, option, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and deletes the first entity that matches the specified filter expression.
    /// Returns the entity that was deleted.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the deleted entity, or null if no entity matches the filter.</returns>
    public async Task<T> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Passing null options deletes whichever matching document the server finds first. The
        // result is null when nothing matches.
        return await collection.FindOneAndDeleteAsync(filter, null, cancellation);
    }

    /// <summary>
    /// Asynchronously finds and deletes the first entity that matches the specified filter definition.
    /// Returns the entity that was deleted.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the deleted entity, or null if no entity matches the filter.</returns>
    public async Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // The deleted document is returned as it was. The result is null when nothing matches.
        return await collection.FindOneAndDeleteAsync(filter, null, cancellation);
    }

    /// <summary>
    /// Asynchronously updates all entities that match the specified filter expression.
    /// All matching documents will be updated with the same update definition.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to all matched entities.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // When no document matches, this completes without error and without inserting.
        await collection.UpdateManyAsync(filter, update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously updates all entities that match the specified filter definition.
    /// All matching documents will be updated with the same update definition.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to all matched entities.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Every matching document gets the same update.
        await collection.UpdateManyAsync(filter, update, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously updates all entities that match the specified filter expression or inserts new documents if no matches are found.
    /// If no documents match the filter, the update definition will be used to create new documents.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to matched entities or what to insert if no matches are found.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        var options = new UpdateOptions { IsUpsert = true };
        // Even with UpdateMany, an upsert that matches nothing inserts exactly one document, not
        // one per intended target.
        await collection.UpdateManyAsync(filter, update, options, cancellation);
    }

    /// <summary>
    /// Asynchronously updates all entities that match the specified filter definition or inserts new documents if no matches are found.
    /// If no documents match the filter, the update definition will be used to create new documents.
    /// </summary>
    /// <param name="filter">The filter definition to apply to the query.</param>
    /// <param name="update">The update definition specifying what changes to make to matched entities or what to insert if no matches are found.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        var options = new UpdateOptions { IsUpsert = true };
        // An upsert with no match inserts a single document. When documents match, all of them are
        // updated and nothing is inserted.
        await collection.UpdateManyAsync(filter, update, options, cancellation);
    }

    /// <summary>
    /// Asynchronously inserts a single entity into the MongoDB collection.
    /// </summary>
    /// <param name="entity">The entity to insert into the collection.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task InsertOne(T entity, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // The insert fails if a document with the same Id already exists.
        await collection.InsertOneAsync(entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously inserts multiple entities into the MongoDB collection in a single operation.
    /// </summary>
    /// <param name="entities">The list of entities to insert into the collection.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task InsertMany(List<T> entities, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Null or empty lists are rejected by the driver. The driver's default ordered insert
        // stops at the first failing document and keeps the ones already inserted.
        await collection.InsertManyAsync(entities, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously replaces an entity in the MongoDB collection that has the same ID as the provided entity.
    /// Unlike Upsert operations, this method uses Replace, which removes all existing fields and adds the new fields.
    /// </summary>
    /// <param name="entity">The entity to replace in the collection. The entity's ID is used to find the document to replace.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task ReplaceOne(T entity, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Matching is by Id only, and IsUpsert is not set, so an entity whose Id is not stored
        // causes no write. The whole stored document is swapped for this entity.
        var filter = Builders<T>.Filter.Eq(x => x.Id, entity.Id);
        await collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously replaces an entity in the MongoDB collection with the specified code.
    /// Unlike Upsert operations, this method uses Replace, which removes all existing fields and adds the new fields.
    /// </summary>
    /// <param name="code">The unique code to find the entity to replace.</param>
    /// <param name="entity">The entity to replace in the collection. The entity's code should match the specified code.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task ReplaceOne(string code, T entity, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Matching is by the code argument, not by entity.Code. If the two differ, the stored
        // document ends up with the entity's Code. Only the first match is replaced. When nothing
        // matches, nothing is written.
        var filter = Builders<T>.Filter.Eq(x => x.Code, code);
        await collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously executes multiple write operations (insert, update, delete) in a single bulk operation for improved performance.
    /// </summary>
    /// <param name="requests">The list of write models representing the operations to execute in bulk.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task BulkWrite(List<WriteModel<T>> requests, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Passing null options keeps the driver defaults, which run the requests in order and stop
        // at the first failing one.
        await collection.BulkWriteAsync(requests, null, cancellation);
    }

    /// <summary>
    /// Asynchronously performs bulk upsert operations by processing entities in chunks of the specified size.
    /// Each entity is mapped to an update definition and used with the corresponding filter to perform upsert operations.
    /// </summary>
    /// <typeparam name="TModel">The type of the source data that will be mapped to <see cref="T"/> entities.</typeparam>
    /// <param name="requests">The list of source data to be converted and upserted.</param>
    /// <param name="filter">A function that takes a model element and returns a LINQ expression filter to identify existing documents.</param>
    /// <param name="mapper">A function that takes a model element and returns an update definition for the upsert operation.</param>
    /// <param name="size">The number of entities to process in each batch. This helps manage memory usage and prevents timeout issues with large datasets.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Chunk throws ArgumentOutOfRangeException when size is below 1. An empty request list
        // yields no chunks, so no write is sent. Example: 2,500 requests with size 1,000 give
        // three BulkWriteAsync calls of 1,000, 1,000 and 500.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            // Every element becomes one UpdateOneModel with IsUpsert set. An element whose filter
            // matches nothing inserts a new document built from the filter's equality fields and
            // the update. The mapper runs before the filter for each element.
            var bulks = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                }).Select(model => new UpdateOneModel<T>(filter(model.element), model.update)
                {
                    IsUpsert = true
                })
                .ToList();

            // Each chunk is a separate bulk write. If a later chunk fails or is cancelled, earlier
            // chunks stay written, so the whole call is not atomic.
            await collection.BulkWriteAsync(bulks, null, cancellation);
        }
    }

    /// <summary>
    /// Asynchronously performs bulk update operations by processing entities in chunks of the specified size, updating only the first matching document for each filter.
    /// Each entity is mapped to an update definition and used with the corresponding filter to perform update operations.
    /// </summary>
    /// <typeparam name="TModel">The type of the source data that will be mapped to <see cref="T"/> entities.</typeparam>
    /// <param name="requests">The list of source data to be converted and updated.</param>
    /// <param name="filter">A function that takes a model element and returns a LINQ expression filter to identify documents to update.</param>
    /// <param name="mapper">A function that takes a model element and returns an update definition for the update operation.</param>
    /// <param name="size">The number of entities to process in each batch. This helps manage memory usage and prevents timeout issues with large datasets.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Chunk throws when size is below 1. An empty list sends no write.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            // IsUpsert is false, so an element whose filter matches nothing changes nothing and
            // inserts nothing. Each element touches at most one document.
            var bulks = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                }).Select(model => new UpdateOneModel<T>(filter(model.element), model.update)
                {
                    IsUpsert = false
                })
                .ToList();

            // Each chunk is a separate bulk write. Earlier chunks stay applied when a later one
            // throws.
            await collection.BulkWriteAsync(bulks, null, cancellation);
        }
    }

    /// <summary>
    /// Asynchronously performs bulk update operations by processing entities in chunks of the specified size, updating all matching documents for each filter.
    /// Each entity is mapped to an update definition and used with the corresponding filter to perform update operations.
    /// </summary>
    /// <typeparam name="TModel">The type of the source data that will be mapped to <see cref="T"/> entities.</typeparam>
    /// <param name="requests">The list of source data to be converted and updated.</param>
    /// <param name="filter">A function that takes a model element and returns a LINQ expression filter to identify documents to update.</param>
    /// <param name="mapper">A function that takes a model element and returns an update definition for the update operation.</param>
    /// <param name="size">The number of entities to process in each batch. This helps manage memory usage and prevents timeout issues with large datasets.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter,
        Func<TModel, UpdateDefinition<T>> mapper,
        int size, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Chunk throws when size is below 1. An empty list sends no write.
        var chunks = requests.Chunk(size);
        foreach (var chunk in chunks)
        {
            // UpdateManyModel applies each element's update to every document its filter matches.
            // With IsUpsert false, elements that match nothing are skipped.
            var bulks = chunk
                .Select(element => new
                {
                    element,
                    update = mapper(element)
                }).Select(model => new UpdateManyModel<T>(filter(model.element), model.update)
                {
                    IsUpsert = false
                })
                .ToList();

            // Each chunk is a separate bulk write. Earlier chunks stay applied when a later one
            // throws.
            await collection.BulkWriteAsync(bulks, null, cancellation);
        }
    }

    /// <summary>
    /// Asynchronously deletes the first entity that matches the specified filter expression.
    /// Only the first matching document will be permanently removed from the collection, even if multiple documents match the filter.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to find the entity to delete.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Only one matching document is removed. When nothing matches, this completes without
        // error.
        await collection.DeleteOneAsync(filter, cancellation);
    }

    /// <summary>
    /// Asynchronously deletes the first entity that matches the specified filter definition.
    /// Only the first matching document will be permanently removed from the collection, even if multiple documents match the filter.
    /// </summary>
    /// <param name="filter">The filter definition to apply to find the entity to delete.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task DeleteOne(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // Only one matching document is removed.
        await collection.DeleteOneAsync(filter, cancellation);
    }

    /// <summary>
    /// Asynchronously deletes all entities that match the specified filter expression.
    /// All matching documents will be permanently removed from the collection.
    /// </summary>
    /// <param name="filter">The LINQ expression filter to apply to find entities to delete.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // All matches are removed. A filter that matches everything empties the collection.
        await collection.DeleteManyAsync(filter, cancellation);
    }

    /// <summary>
    /// Asynchronously deletes all entities that match the specified filter definition.
    /// All matching documents will be permanently removed from the collection.
    /// </summary>
    /// <param name="filter">The filter definition to apply to find entities to delete.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task DeleteMany(FilterDefinition<T> filter, CancellationToken cancellation = default)
    {
        var collection = await GetCollection();
        // An empty filter definition matches and removes every document.
        await collection.DeleteManyAsync(filter, cancellation);
    }

    /// <summary>
    /// Asynchronously creates a single index on the collection with the specified name, definition, and sparse option.
    /// </summary>
    /// <param name="name">The name to assign to the index.</param>
    /// <param name="definition">The index key definition specifying which fields to index and their order.</param>
    /// <param name="sparse">Whether the index should be sparse. Sparse indexes only contain entries for documents that have the indexed field.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool sparse = false,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();

        // Sparse leaves documents that lack the indexed fields out of the index. Creating an index
        // whose name already exists with different keys or options makes the server reject the
        // request.
        var options = new CreateIndexOptions { Name = name, Sparse = sparse };
        await collection.Indexes.CreateOneAsync(new CreateIndexModel<T>(definition, options),
            cancellationToken: cancellation);
    }

    /// <summary>
    /// Asynchronously creates multiple indexes on the collection from a list of index definitions.
    /// Each tuple contains the index name and its definition with non-sparse setting.
    /// </summary>
    /// <param name="definitions">A list of tuples, where each tuple contains the index name and its key definition.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();

        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition) in definitions)
        {
            // Every index in this overload is non-sparse.
            var options = new CreateIndexOptions { Name = name, Sparse = false };
            models.Add(new CreateIndexModel<T>(definition, options));
        }

        // All models are sent in one request. The server rejects the request when a name clashes
        // with an existing index that has different keys or options.
        await collection.Indexes.CreateManyAsync(models, cancellation);
    }

    /// <summary>
    /// Asynchronously creates multiple indexes on the collection from a list of index definitions with sparse options.
    /// Each tuple contains the index name, its definition, and whether the index should be sparse.
    /// </summary>
    /// <param name="definitions">A list of tuples, where each tuple contains the index name, its key definition, and sparse flag.</param>
    /// <param name="cancellation">Cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool sparse)> definitions,
        CancellationToken cancellation = default)
    {
        var collection = await GetCollection();

        var models = new List<CreateIndexModel<T>>();
        foreach (var (name, definition, sparse) in definitions)
        {
            // Each tuple sets its own sparse flag.
            var options = new CreateIndexOptions { Name = name, Sparse = sparse };
            models.Add(new CreateIndexModel<T>(definition, options));
        }

        // All models are sent in one request.
        await collection.Indexes.CreateManyAsync(models, cancellation);
    }

    /// <summary>
    /// Creates a MongoDB fluent find operation with the specified filter and optional sorting.
    /// This is a internal helper method used to build complex MongoDB queries with proper configuration.
    /// </summary>
    /// <param name="filter">The MongoDB filter expression to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <returns>A <see cref="IFindFluent{TDocument, TProjection}"/> instance configured with the specified filter, sorting, and disk usage options.</returns>
    private async Task<IFindFluent<T, T>> CreateFluent(Expression<Func<T, bool>> filter, SortDefinition<T> sort)
    {
        var collection = await GetCollection();
        var builder = collection.Find(filter,
            new FindOptions { AllowDiskUse = true });
        if (sort is not null)
        {
            // A null sort leaves the order to the server.
            builder.Sort(sort);
        }

        return builder;
    }

    /// <summary>
    /// Creates a MongoDB fluent find operation with the specified filter definition and optional sorting.
    /// This is a internal helper method used to build complex MongoDB queries with proper configuration.
    /// </summary>
    /// <param name="filter">The MongoDB filter definition to apply to the query.</param>
    /// <param name="sort">Optional sort definition for ordering the results.</param>
    /// <returns>A <see cref="IFindFluent{TDocument, TProjection}"/> instance configured with the specified filter, sorting, and disk usage options.</returns>
    private async Task<IFindFluent<T, T>> CreateFluent(FilterDefinition<T> filter, SortDefinition<T> sort)
    {
        var collection = await GetCollection();
        var builder = collection.Find(filter,
            new FindOptions { AllowDiskUse = true });
        if (sort is not null)
        {
            // A null sort leaves the order to the server.
            builder.Sort(sort);
        }

        return builder;
    }
}
