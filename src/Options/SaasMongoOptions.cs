/*
 * Option type that adds no settings to its empty base class.
 */
namespace Norrabex.Mongo.Options;

internal class SaasMongoOptions : MongoOptions
{

}
