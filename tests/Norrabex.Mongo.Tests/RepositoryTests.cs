/*
 * Runs each repository operation against a server through the Enterprise registration and checks
 * the stored outcome. xUnit builds a new instance per test, so each test resolves a repository
 * bound to a fresh test_ database and starts empty. Seed inserts products whose Code is p followed
 * by the quantity. Quantities renders the whole collection as ascending quantities, so results
 * compare as plain strings.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Norrabex.Mongo.Repositories.Abstractions;

namespace Norrabex.Mongo.Tests;

/// <summary>
/// Each job of the repository against the stand-in server, through AddMongo (Enterprise).
/// </summary>
public class RepositoryTests
{
    private readonly IMongoRepository<Product> repository = Setup.Enterprise().Resolve<IMongoRepository<Product>>();
    private static readonly FilterDefinitionBuilder<Product> Filter = Builders<Product>.Filter;
    private static readonly UpdateDefinitionBuilder<Product> Update = Builders<Product>.Update;
    private static readonly SortDefinition<Product> ByQuantity = Builders<Product>.Sort.Ascending(x => x.Quantity);

    private async Task<List<Product>> Seed(params int[] quantities)
    {
        // Equal quantities give equal codes, so Seed(1, 1) leaves two documents with Code p1.
        var products = quantities.Select(quantity => new Product { Code = $"p{quantity}", Quantity = quantity }).ToList();
        await repository.InsertMany(products);
        return products;
    }

    private async Task<string> Quantities() =>
        string.Join(" ", (await repository.GetByExpression(Filter.Empty, ByQuantity)).Select(x => x.Quantity));

    [Fact]
    public async Task InsertOneAndManyGenerateIdsAndADuplicateIdFails()
    {
        var one = new Product { Code = "one" };
        await repository.InsertOne(one);
        var many = await Seed(1, 2);

        Assert.True(ObjectId.TryParse(one.Id, out _));
        Assert.All(many, x => Assert.True(ObjectId.TryParse(x.Id, out _)));
        Assert.Equal("one", (await repository.GetSingleByExpression(x => x.Id == one.Id)).Code);
        // one already carries the Id from the first insert, so a second insert collides on _id.
        // The count of 3 shows nothing was added.
        await Assert.ThrowsAsync<MongoWriteException>(() => repository.InsertOne(one));
        Assert.Equal(3, await repository.Count(Filter.Empty));
    }

    [Fact]
    public async Task GetByExpressionAndFilterDefinitionWithSort()
    {
        await Seed(3, 1, 2);

        var byExpression = await repository.GetByExpression(x => x.Quantity > 1, ByQuantity);
        // The quantities below 3 are 1 and 2, so descending order gives [2, 1].
        var byFilter = await repository.GetByExpression(Filter.Lt(x => x.Quantity, 3), Builders<Product>.Sort.Descending(x => x.Quantity));

        Assert.Equal([2, 3], byExpression.Select(x => x.Quantity));
        Assert.Equal([2, 1], byFilter.Select(x => x.Quantity));
    }

    [Fact]
    public async Task PagingIsOneBasedAndAPageOfZeroOrBelowGivesTheFirst()
    {
        await Seed(1, 2, 3, 4, 5);

        Assert.Equal([3, 4], (await repository.GetPagingByExpression(2, 2, x => x.Quantity > 0, ByQuantity)).Select(x => x.Quantity));
        Assert.Equal([5], (await repository.GetPagingByExpression(3, 2, Filter.Empty, ByQuantity)).Select(x => x.Quantity));
        Assert.Equal([1, 2], (await repository.GetPagingByExpression(0, 2, Filter.Empty, ByQuantity)).Select(x => x.Quantity));
    }

    [Fact]
    public async Task SingleAtAPositionAndNullPastTheEnd()
    {
        await Seed(10, 30, 20);

        // Sorted, the quantities are 10, 20, 30, so position 2 is 20 even though 20 was seeded
        // last.
        Assert.Equal(20, (await repository.GetSingleByExpression(x => x.Quantity > 0, ByQuantity, 2)).Quantity);
        // Only three documents exist, so position 4 is past the end.
        Assert.Null(await repository.GetSingleByExpression(Filter.Empty, ByQuantity, 4));
    }

    [Fact]
    public async Task DistinctValuesOfAField()
    {
        await Seed(1, 1, 2, 3);

        var values = await repository.Distinct<int>(nameof(Product.Quantity), x => x.Quantity < 3);

        // Quantity < 3 matches 1, 1 and 2, which collapse to 1 and 2.
        Assert.Equal([1, 2], values.Order());
    }

    [Fact]
    public async Task EstimatedAndFilteredCounts()
    {
        await Seed(1, 2, 3);

        Assert.Equal(3, await repository.Count());
        Assert.Equal(2, await repository.Count(x => x.Quantity >= 2));
        Assert.Equal(1, await repository.Count(Filter.Eq(x => x.Code, "p1")));
    }

    [Fact]
    public async Task UpdatesChangeOneOrAllMatchesAndInsertNothingWhenNothingMatches()
    {
        await Seed(1, 1, 5);

        // Only the first of the two matching documents changes, giving 1 2 5.
        await repository.UpdateOne(x => x.Quantity == 1, Update.Set(x => x.Quantity, 2));
        Assert.Equal("1 2 5", await Quantities());
        // Quantities 1 and 2 are below 5 and gain 10, giving 5 11 12.
        await repository.UpdateMany(Filter.Lt(x => x.Quantity, 5), Update.Inc(x => x.Quantity, 10));
        Assert.Equal("5 11 12", await Quantities());
        await repository.UpdateMany(x => x.Code == "none", Update.Set(x => x.Quantity, 0));
        await repository.UpdateOne(Filter.Eq(x => x.Code, "none"), Update.Set(x => x.Quantity, 0));
        Assert.Equal(3, await repository.Count());
    }

    [Fact]
    public async Task UpsertsInsertFromTheFilterAndUpsertManyInsertsExactlyOne()
    {
        await Seed(1, 1);

        // No document has Code new, so the upsert inserts one with Code taken from the equality
        // filter, Quantity 7, and an ObjectId Id.
        await repository.UpsertOne(x => x.Code == "new", Update.Set(x => x.Quantity, 7));
        var inserted = await repository.GetSingleByExpression(x => x.Code == "new");
        Assert.Equal(7, inserted.Quantity);
        Assert.True(ObjectId.TryParse(inserted.Id, out _));

        await repository.UpsertMany(Filter.Eq(x => x.Quantity, 1), Update.Set(x => x.Status, "seen"));
        // Nothing has Quantity 9, so one document is inserted: two seeded, plus new, plus this
        // one, makes 4.
        await repository.UpsertMany(x => x.Quantity == 9, Update.Set(x => x.Status, "many"));
        Assert.Equal(2, await repository.Count(x => x.Status == "seen"));
        Assert.Equal(1, await repository.Count(x => x.Quantity == 9 && x.Status == "many"));
        Assert.Equal(4, await repository.Count());
    }

    [Fact]
    public async Task FindOneUpdateUpsertAndDelete()
    {
        await Seed(1);

        // Before returns quantity 1 while storing 2; the next call returns the updated 3.
        var before = await repository.FindOneUpdate(x => x.Code == "p1", Update.Set(x => x.Quantity, 2), ReturnDocument.Before);
        var after = await repository.FindOneUpdate(Filter.Eq(x => x.Code, "p1"), Update.Set(x => x.Quantity, 3));
        Assert.Equal((1, 3), (before.Quantity, after.Quantity));
        Assert.Null(await repository.FindOneUpdate(x => x.Code == "none", Update.Set(x => x.Quantity, 0)));

        // b didn't exist, so the Before state is null, yet the document with Quantity 4 is
        // inserted, as the later delete shows.
        Assert.Null(await repository.FindOneUpsert(x => x.Code == "b", Update.Set(x => x.Quantity, 4), ReturnDocument.Before));
        var upserted = await repository.FindOneUpsert(Filter.Eq(x => x.Code, "a"), Update.Set(x => x.Quantity, 5));
        Assert.Equal(("a", 5), (upserted.Code, upserted.Quantity));
        Assert.Equal(3, await repository.Count());

        var deleted = await repository.FindOneDelete(x => x.Code == "b");
        Assert.Equal(4, deleted.Quantity);
        // b is already gone, so a second delete finds nothing.
        Assert.Null(await repository.FindOneDelete(Filter.Eq(x => x.Code, "b")));
        Assert.Equal(2, await repository.Count());
    }

    [Fact]
    public async Task ReplaceByIdAndByTheCodeArgument()
    {
        var products = await Seed(1, 2);

        await repository.ReplaceOne(new Product { Id = products[0].Id, Code = "p1", Quantity = 10 });
        // The filter uses the code argument p2, so that document becomes renamed with Quantity 20.
        await repository.ReplaceOne("p2", new Product { Id = products[1].Id, Code = "renamed", Quantity = 20 });
        // No document has Code p2 any more, so this replacement changes nothing and adds no
        // document.
        await repository.ReplaceOne("p2", new Product { Id = products[1].Id, Code = "again", Quantity = 30 });

        var stored = await repository.GetByExpression(Filter.Empty, ByQuantity);
        Assert.Equal([("p1", 10), ("renamed", 20)], stored.Select(x => (x.Code, x.Quantity)));
        Assert.Equal(products.Select(x => x.Id), stored.Select(x => x.Id));
    }

    [Fact]
    public async Task BulkWritesAndChunkedBulks()
    {
        await Seed(1, 2);

        await repository.BulkWrite([
            new InsertOneModel<Product>(new Product { Code = "p3", Quantity = 3 }),
            new UpdateOneModel<Product>(Filter.Eq(x => x.Code, "p1"), Update.Set(x => x.Quantity, 11)),
            new DeleteOneModel<Product>(Filter.Eq(x => x.Code, "p2"))
        ]);
        // The insert adds 3, p1 becomes 11 and p2 is removed, leaving 3 11.
        Assert.Equal("3 11", await Quantities());

        // Size 2 splits the three codes into the batches [p3, p4] and [p5]. p3 gets Status p3,
        // while p4 and p5 are inserted with their code and status.
        await repository.BulkUpsert(["p3", "p4", "p5"], code => x => x.Code == code, code => Update.Set(x => x.Status, code), 2);
        // p3, p4 and p5 now carry a status; the test expects p1 not to match.
        Assert.Equal(3, await repository.Count(x => x.Status != ""));
        // p4 becomes 40. none matches nothing, and the count of 4 below shows nothing was
        // inserted.
        await repository.BulkUpdateOne(["p4", "none"], code => x => x.Code == code, _ => Update.Set(x => x.Quantity, 40), 1);
        // The single item "" becomes the filter Status != "", adding 100 to p3, p4 and p5 (103,
        // 140 and 100), while p1 stays at 11.
        await repository.BulkUpdateMany([""], status => x => x.Status != status, _ => Update.Inc(x => x.Quantity, 100), 1);
        Assert.Equal("11 100 103 140", await Quantities());
        Assert.Equal(4, await repository.Count());

        // Size 0 throws. The unchanged count below shows that neither this call nor the empty
        // upsert added a document.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            repository.BulkUpdateOne(["p1"], code => x => x.Code == code, _ => Update.Set(x => x.Quantity, 0), 0));
        await repository.BulkUpsert(new List<string>(), code => x => x.Code == code, code => Update.Set(x => x.Status, code), 10);
        Assert.Equal(4, await repository.Count());
    }

    [Fact]
    public async Task DeleteOneAndMany()
    {
        await Seed(1, 1, 2, 3);

        await repository.DeleteOne(x => x.Quantity == 1);
        await repository.DeleteOne(Filter.Eq(x => x.Code, "none"));
        Assert.Equal("1 2 3", await Quantities());
        await repository.DeleteMany(x => x.Quantity < 3);
        Assert.Equal("3", await Quantities());
        await repository.DeleteMany(Filter.Empty);
        Assert.Equal(0, await repository.Count());
    }

    [Fact]
    public async Task IndexesAreCreatedAndANameReusedWithOtherKeysIsRejected()
    {
        var keys = Builders<Product>.IndexKeys;
        await repository.CreateIndex("by_code", keys.Ascending(x => x.Code), sparse: true);
        await repository.CreateIndexes([("by_quantity", keys.Descending(x => x.Quantity))]);
        // by_code is requested again with the same keys and sparse true, which matches the stored
        // index and is accepted without a duplicate.
        await repository.CreateIndexes([("by_status", keys.Ascending(x => x.Status), true), ("by_code", keys.Ascending(x => x.Code), true)]);

        var collection = await repository.GetCollection();
        var indexes = await (await collection.Indexes.ListAsync()).ToListAsync();
        // The test expects the built-in _id_ index first, then the three created here in creation
        // order.
        Assert.Equal(["_id_", "by_code", "by_quantity", "by_status"], indexes.Select(x => x["name"].AsString));
        Assert.True(indexes[1]["sparse"].AsBoolean);
        Assert.Equal(-1, indexes[2]["key"]["Quantity"].ToInt32());

        await Assert.ThrowsAsync<MongoCommandException>(() => repository.CreateIndex("by_code", keys.Ascending(x => x.Name)));
        // These are the same keys as the stored by_code but without sparse, so the options differ
        // and the server rejects this call too.
        await Assert.ThrowsAsync<MongoCommandException>(() => repository.CreateIndex("by_code", keys.Ascending(x => x.Code)));
    }
}
