/*
 * Declares an empty marker interface with no members to implement.
 */
namespace Norrabex.Mongo.Entities.Abstractions;

public interface IEntity
{
}
