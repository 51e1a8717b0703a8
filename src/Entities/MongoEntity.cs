/*
 * Base MongoDB document for IEntity types, holding an id, code, name, status and audit fields,
 * with BSON mapping set by attributes.
 */
using System;
using Norrabex.Mongo.Entities.Abstractions;
using Norrabex.Mongo.Serializations.Serializers;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;


namespace Norrabex.Mongo.Entities
{
    public class MongoEntity : IEntity
    {
        /// <summary>
        /// Id starts empty, which StringObjectIdGenerator treats as unset, so the driver assigns a
        /// new ObjectId string on insert.
        /// </summary>
        [BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
        [BsonSerializer(SerializerType = typeof(StringObjectIdSerializer))]
        public string Id { get; set; } = string.Empty;
        public virtual string Code { get; set; } = string.Empty;
        /// <summary>
        /// While null, this field is left out of the stored document.
        /// </summary>
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public virtual string Name { get; set; }
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public virtual string Description { get; set; }
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public string CreatedBy { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        [BsonIgnoreIfNull]
        [BsonIgnoreIfDefault]
        public string LastModifiedBy { get; set; }
        /// <summary>
        /// Nothing here sets either date; unassigned, they hold DateTime.MinValue.
        /// </summary>
        public DateTime LastModified { get; set; }
    }
}
