using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Norrabex.Mongo.Serializations.Serializers;

/// <summary>
/// A string in C#, an ObjectId in the document: hands on to MongoDB.Bson's string serializer with
/// the ObjectId representation.
/// </summary>
public class StringObjectIdSerializer : SerializerBase<string>
{
    private static readonly StringSerializer serializer = new(BsonType.ObjectId);

    public override string Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        => serializer.Deserialize(context, args);

    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value)
        => serializer.Serialize(context, args, value);
}
