/*
 * Empty base type that the enterprise and SaaS option classes derive from.
 */
namespace Norrabex.Mongo.Options;

public class MongoOptions
{
}
