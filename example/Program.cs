/*
 * Seeds two books through the Enterprise repository, lists those over 400 pages in code order, and
 * prints the total count. The repository is resolved from a scope because AddMongo registers its
 * context as scoped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Norrabex.Mongo;
using Norrabex.Mongo.Entities;
using Norrabex.Mongo.Repositories.Abstractions;

// Enterprise edition, settings from the environment: mongo__connection_string, mongo__database.
var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
using var provider = new ServiceCollection().AddMongo(configuration).BuildServiceProvider();
using var scope = provider.CreateScope();
var books = scope.ServiceProvider.GetRequiredService<IMongoRepository<Book>>();

await books.InsertMany([new Book { Code = "dune", Name = "Dune", Pages = 412 }, new Book { Code = "emma", Name = "Emma", Pages = 474 }]);

// Both books pass Pages > 400, so they print as dune, then emma.
foreach (var book in await books.GetByExpression(x => x.Pages > 400, Builders<Book>.Sort.Ascending(x => x.Code)))
{
    Console.WriteLine($"{book.Id} {book.Code} {book.Name} {book.Pages}");
}
Console.WriteLine($"books: {await books.Count()}");

public class Book : MongoEntity
{
    public int Pages { get; set; }
}
