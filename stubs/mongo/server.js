// Stands in for a MongoDB server, which can't be had here: a standalone server speaking the wire
// protocol on 127.0.0.1 (port from the first argument, MONGO_PORT or 27017), with its databases in
// memory. It answers the commands that the repository's calls make the .NET driver send; mingo
// matches, sorts and applies update operators, bson reads and writes the documents.
'use strict';
const net = require('net');
const { serialize, deserialize, EJSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const port = Number(process.argv[2] || process.env.MONGO_PORT || 27017);
const databases = new Map();
let connections = 0;
let requests = 0;

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const collections = databases.get(db);
  if (!collections.has(name)) collections.set(name, { documents: [], indexes: [] });
  return collections.get(name);
}

const key = value => EJSON.stringify({ value }, { relaxed: false });
const clone = doc => deserialize(serialize(doc));
const isReplacement = update => !Object.keys(update).some(name => name.startsWith('$'));
const isOperators = value => value !== null && value.constructor === Object
  && Object.keys(value).length > 0 && Object.keys(value).every(name => name.startsWith('$'));
const matching = (documents, filter) => {
  const query = new mingo.Query(filter || {});
  return documents.filter(doc => query.test(doc));
};
const cursor = (ns, firstBatch) => ({ cursor: { firstBatch, id: Long.ZERO, ns }, ok: 1 });

// Applies an update to documents[index], in place; returns whether the document changed.
function apply(documents, index, update, inserting) {
  const doc = documents[index];
  if (isReplacement(update)) {
    if ('_id' in update && key(update._id) !== key(doc._id)) {
      throw new CommandError(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    const { _id, ...fields } = update;
    documents[index] = { _id: doc._id, ...fields };
    return key(documents[index]) !== key(doc);
  }
  const { $setOnInsert, ...operators } = update;
  if (inserting && $setOnInsert) operators.$set = { ...operators.$set, ...$setOnInsert };
  return mingo.update(doc, operators).length > 0;
}

// The equality fields of a filter, as an upsert seeds its new document with them.
function equalities(filter, doc) {
  for (const [name, value] of Object.entries(filter || {})) {
    if (name === '$and') value.forEach(clause => equalities(clause, doc));
    else if (name.startsWith('$')) continue;
    else if (!isOperators(value)) mingo.update(doc, { $set: { [name]: value } });
    else if ('$eq' in value) mingo.update(doc, { $set: { [name]: value.$eq } });
  }
  return doc;
}

function upsert(documents, filter, update) {
  const seeded = equalities(filter, {});
  const inserted = [isReplacement(update) ? ('_id' in seeded ? { _id: seeded._id } : {}) : seeded];
  apply(inserted, 0, update, true);
  const doc = '_id' in inserted[0] ? inserted[0] : { _id: new ObjectId(), ...inserted[0] };
  documents.push(doc);
  return doc;
}

// Runs each write in order; an ordered batch stops at its first error.
function writes(body, items, result, write) {
  const errors = [];
  for (let index = 0; index < items.length; index++) {
    try {
      write(items[index], index, result);
    } catch (error) {
      errors.push({ index, code: error.code || 1, errmsg: error.message });
      if (body.ordered !== false) break;
    }
  }
  if (errors.length) result.writeErrors = errors;
  return result;
}

const hello = () => ({
  helloOk: true, ismaster: true, isWritablePrimary: true,
  maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
  localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: connections,
  minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
});

const commands = {
  hello, isMaster: hello, ismaster: hello,
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  killCursors: body => ({ cursorsKilled: [], cursorsNotFound: body.cursors, cursorsAlive: [], cursorsUnknown: [], ok: 1 }),

  find(body, db) {
    let found = mingo.find(collection(db, body.find).documents, body.filter || {});
    if (body.sort) found = found.sort(body.sort);
    if (body.skip) found = found.skip(body.skip);
    if (body.limit) found = found.limit(Math.abs(body.limit));
    return cursor(`${db}.${body.find}`, found.all());
  },

  count(body, db) {
    return { n: matching(collection(db, body.count).documents, body.query).length, ok: 1 };
  },

  distinct(body, db) {
    const values = new Map();
    for (const doc of matching(collection(db, body.distinct).documents, body.query)) {
      const value = body.key.split('.').reduce((current, name) => (current == null ? undefined : current[name]), doc);
      for (const item of Array.isArray(value) ? value : [value]) {
        if (item !== undefined) values.set(key(item), item);
      }
    }
    return { values: [...values.values()], ok: 1 };
  },

  insert(body, db) {
    const target = collection(db, body.insert);
    return writes(body, body.documents, { n: 0, ok: 1 }, (doc, index, result) => {
      const stored = '_id' in doc ? doc : { _id: new ObjectId(), ...doc };
      if (target.documents.some(other => key(other._id) === key(stored._id))) {
        throw new CommandError(11000, 'DuplicateKey', `E11000 duplicate key error collection: ${db}.${body.insert} index: _id_ dup key: ${key(stored._id)}`);
      }
      target.documents.push(stored);
      result.n++;
    });
  },

  update(body, db) {
    const target = collection(db, body.update);
    const upserted = [];
    const result = writes(body, body.updates, { n: 0, nModified: 0, ok: 1 }, (statement, index, result) => {
      const found = matching(target.documents, statement.q);
      if (found.length === 0 && statement.upsert) {
        upserted.push({ index, _id: upsert(target.documents, statement.q, statement.u)._id });
        result.n++;
        return;
      }
      for (const doc of statement.multi ? found : found.slice(0, 1)) {
        if (apply(target.documents, target.documents.indexOf(doc), statement.u, false)) result.nModified++;
        result.n++;
      }
    });
    if (upserted.length) result.upserted = upserted;
    return result;
  },

  delete(body, db) {
    const target = collection(db, body.delete);
    return writes(body, body.deletes, { n: 0, ok: 1 }, (statement, index, result) => {
      const found = matching(target.documents, statement.q).slice(0, statement.limit ? 1 : undefined);
      target.documents = target.documents.filter(doc => !found.includes(doc));
      result.n += found.length;
    });
  },

  findAndModify(body, db) {
    const target = collection(db, body.findAndModify);
    const found = mingo.find(target.documents, body.query || {});
    const doc = (body.sort ? found.sort(body.sort) : found).limit(1).all()[0];
    const index = target.documents.indexOf(doc);
    if (body.remove) {
      if (doc) target.documents.splice(index, 1);
      return { lastErrorObject: { n: doc ? 1 : 0 }, value: doc || null, ok: 1 };
    }
    if (doc) {
      const before = clone(doc);
      apply(target.documents, index, body.update, false);
      return { lastErrorObject: { n: 1, updatedExisting: true }, value: body.new ? target.documents[index] : before, ok: 1 };
    }
    if (!body.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
    const inserted = upsert(target.documents, body.query, body.update);
    return { lastErrorObject: { n: 1, updatedExisting: false, upserted: inserted._id }, value: body.new ? inserted : null, ok: 1 };
  },

  createIndexes(body, db) {
    const target = collection(db, body.createIndexes);
    const before = target.indexes.length + 1;
    const added = [];
    for (const spec of body.indexes) {
      const index = { v: 2, key: spec.key, name: spec.name, ...(spec.sparse ? { sparse: true } : {}) };
      const named = [...target.indexes, ...added].find(other => other.name === index.name);
      if (!named) {
        added.push(index);
      } else if (key(named.key) !== key(index.key)) {
        throw new CommandError(86, 'IndexKeySpecsConflict', `An existing index has the same name as the requested index but different keys: ${index.name}`);
      } else if (!!named.sparse !== !!index.sparse) {
        throw new CommandError(85, 'IndexOptionsConflict', `An existing index has the same name as the requested index but different options: ${index.name}`);
      }
    }
    target.indexes.push(...added);
    return { numIndexesBefore: before, numIndexesAfter: target.indexes.length + 1, createdCollectionAutomatically: false, ok: 1 };
  },

  listIndexes(body, db) {
    const indexes = collection(db, body.listIndexes).indexes;
    return cursor(`${db}.${body.listIndexes}`, [{ v: 2, key: { _id: 1 }, name: '_id_' }, ...indexes]);
  },
};

function run(body) {
  const name = Object.keys(body)[0];
  const command = Object.hasOwn(commands, name) ? commands[name] : null;
  try {
    if (!command) throw new CommandError(59, 'CommandNotFound', `no such command: '${name}'`);
    return command(body, body.$db);
  } catch (error) {
    return { ok: 0, errmsg: error.message, code: error.code || 1, codeName: error.codeName || 'InternalError' };
  }
}

function header(length, responseTo, opCode) {
  const buffer = Buffer.alloc(16);
  buffer.writeInt32LE(length, 0);
  buffer.writeInt32LE(++requests % 0x7fffffff, 4);
  buffer.writeInt32LE(responseTo, 8);
  buffer.writeInt32LE(opCode, 12);
  return buffer;
}

// OP_QUERY (2004), only for the legacy handshake on admin.$cmd; answered with OP_REPLY (1).
function opQuery(message, requestId) {
  const nameEnd = message.indexOf(0, 20);
  const start = nameEnd + 9;
  const query = deserialize(message.subarray(start, start + message.readInt32LE(start)));
  const body = serialize(run({ ...query, $db: message.toString('utf8', 20, nameEnd).split('.')[0] }));
  const reply = Buffer.alloc(20);
  reply.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + body.length, requestId, 1), reply, body]);
}

// OP_MSG (2013): a body section, and document sequences that become arrays of the body.
function opMsg(message, requestId) {
  const flags = message.readUInt32LE(16);
  const end = message.length - (flags & 1 ? 4 : 0);
  let body = {};
  const sequences = {};
  for (let offset = 20; offset < end;) {
    const kind = message[offset++];
    const size = message.readInt32LE(offset);
    if (kind === 0) {
      body = deserialize(message.subarray(offset, offset + size));
    } else {
      const nameEnd = message.indexOf(0, offset + 4);
      const documents = [];
      for (let at = nameEnd + 1; at < offset + size; at += message.readInt32LE(at)) {
        documents.push(deserialize(message.subarray(at, at + message.readInt32LE(at))));
      }
      sequences[message.toString('utf8', offset + 4, nameEnd)] = documents;
    }
    offset += size;
  }
  const reply = serialize(run({ ...body, ...sequences }));
  if (flags & 2) return null;
  return Buffer.concat([header(16 + 5 + reply.length, requestId, 2013), Buffer.alloc(5), reply]);
}

const server = net.createServer(socket => {
  connections++;
  let pending = Buffer.alloc(0);
  socket.on('data', data => {
    pending = Buffer.concat([pending, data]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const message = pending.subarray(0, pending.readInt32LE(0));
      pending = pending.subarray(message.length);
      const opCode = message.readInt32LE(12);
      const requestId = message.readInt32LE(4);
      const reply = opCode === 2004 ? opQuery(message, requestId) : opCode === 2013 ? opMsg(message, requestId) : null;
      if (reply) socket.write(reply);
    }
  });
  socket.on('error', () => socket.destroy());
});

server.listen(port, '127.0.0.1', () => console.log(`mongo stand-in listening on 127.0.0.1:${port}`));
