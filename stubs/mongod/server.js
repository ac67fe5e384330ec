#!/usr/bin/env node
// Stand-in for a MongoDB server, for BaseDal's tests and example: no MongoDB server can be
// installed on these machines. It speaks the wire protocol (OP_MSG, and OP_QUERY/OP_REPLY for the
// legacy handshake), keeps every database in memory, and hands queries, update operators and
// aggregation to the mingo package. It serves the commands the MongoDB drivers send for BaseDal's
// calls, change streams, SCRAM-SHA-256 authentication (--auth user:password) and TLS
// (--tlsCertificateKeyFile server.pem).
//
// Usage: node server.js [--port 27017] [--bind_ip 127.0.0.1[,addr...]] [--auth user:password]
//                       [--tlsCertificateKeyFile server.pem]
'use strict';

const net = require('net');
const tls = require('tls');
const fs = require('fs');
const crypto = require('crypto');
const { serialize, deserialize, calculateObjectSize, Binary, Long, ObjectId, Timestamp } = require('bson');
const mingo = require('mingo');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

function parseArgs(argv) {
    const options = { port: 27017, bind_ip: '127.0.0.1' };
    for (let i = 0; i < argv.length; i++) {
        const [name, inline] = argv[i].replace(/^--/, '').split(/=(.*)/s);
        options[name] = inline !== undefined ? inline : argv[++i];
    }
    return options;
}

const options = parseArgs(process.argv.slice(2));
const [authUser, authPassword] = options.auth ? options.auth.split(/:(.*)/s) : [];

// db name -> Map(collection name -> { docs: [], indexes: [] })
const databases = new Map();
// Every write's change event, in order; a resume token holds the position after its event.
const events = [];
const eventWaiters = new Set();
const cursors = new Map();
let nextCursorId = 1;
let nextConnectionId = 1;
let nextRequestId = 1;

class CommandError extends Error {
    constructor(code, codeName, message) {
        super(message);
        this.code = code;
        this.codeName = codeName;
    }
}

// ---- storage helpers ----

function getCollection(db, name, create) {
    let colls = databases.get(db);
    if (!colls) {
        if (!create) return null;
        colls = new Map();
        databases.set(db, colls);
    }
    let coll = colls.get(name);
    if (!coll && create) {
        coll = { docs: [], indexes: [] };
        colls.set(name, coll);
    }
    return coll || null;
}

const clone = doc => deserialize(serialize(doc));
const sameValue = (a, b) => Buffer.compare(serialize({ v: a }), serialize({ v: b })) === 0;
const isOperatorObject = v => v !== null && typeof v === 'object' && !Array.isArray(v) &&
    Object.keys(v).length > 0 && Object.keys(v).every(k => k.startsWith('$'));

function matching(coll, filter) {
    if (!coll) return [];
    const query = new mingo.Query(filter || {});
    return coll.docs.filter(doc => query.test(doc));
}

function findIndexById(coll, id) {
    return coll.docs.findIndex(doc => sameValue(doc._id, id));
}

function withIdFirst(doc, id) {
    const { _id, ...rest } = doc;
    return { _id: id !== undefined ? id : (_id !== undefined ? _id : new ObjectId()), ...rest };
}

function duplicateKeyError(db, collName, id) {
    return new CommandError(11000, 'DuplicateKey',
        `E11000 duplicate key error collection: ${db}.${collName} index: _id_ dup key: { _id: ${JSON.stringify(String(id))} }`);
}

// ---- change events ----

const tokenFor = position => ({ _data: position.toString(16).padStart(16, '0') });

function recordEvent(db, collName, operationType, documentKey, fullDocument, updateDescription) {
    const position = events.length + 1;
    const event = {
        _id: tokenFor(position),
        operationType,
        clusterTime: new Timestamp({ t: Math.floor(Date.now() / 1000), i: position }),
        wallTime: new Date(),
        ns: { db, coll: collName },
        documentKey: { _id: documentKey },
    };
    if (fullDocument) event.fullDocument = clone(fullDocument);
    if (updateDescription) event.updateDescription = updateDescription;
    events.push({ db, coll: collName, event });
    for (const wake of eventWaiters) wake();
}

function describeUpdate(before, after) {
    const updatedFields = {};
    for (const key of Object.keys(after)) {
        if (!(key in before) || !sameValue(before[key], after[key])) updatedFields[key] = after[key];
    }
    const removedFields = Object.keys(before).filter(key => !(key in after));
    return { updatedFields: clone(updatedFields), removedFields, truncatedArrays: [] };
}

// ---- writes ----

function setPath(doc, path, value) {
    const parts = path.split('.');
    let target = doc;
    for (const part of parts.slice(0, -1)) target = target[part] = target[part] || {};
    target[parts[parts.length - 1]] = value;
}

// The document an upsert starts from: the filter's equality fields.
function seedFromFilter(filter) {
    const seed = {};
    for (const [key, value] of Object.entries(filter || {})) {
        if (key === '$and') value.forEach(part => Object.assign(seed, seedFromFilter(part)));
        else if (key.startsWith('$') || value instanceof RegExp) continue;
        else if (isOperatorObject(value)) { if ('$eq' in value) setPath(seed, key, value.$eq); }
        else setPath(seed, key, value);
    }
    return seed;
}

const isReplacement = update => !Array.isArray(update) && Object.keys(update).every(k => !k.startsWith('$'));

// Returns the updated copy of doc; $setOnInsert applies only when inserting.
function applyUpdate(doc, update, inserting, arrayFilters) {
    if (Array.isArray(update)) return mingo.aggregate([clone(doc)], update)[0];
    if (isReplacement(update)) return withIdFirst(update, doc._id);
    const updated = clone(doc);
    const { $setOnInsert, ...operators } = update;
    if (inserting && $setOnInsert) operators.$set = { ...(operators.$set || {}), ...$setOnInsert };
    if (Object.keys(operators).length > 0) mingo.update(updated, operators, arrayFilters);
    return updated;
}

function insertOne(db, collName, doc) {
    const coll = getCollection(db, collName, true);
    const stored = withIdFirst(doc);
    if (findIndexById(coll, stored._id) >= 0) throw duplicateKeyError(db, collName, stored._id);
    coll.docs.push(stored);
    recordEvent(db, collName, 'insert', stored._id, stored);
    return stored;
}

function replaceAt(db, collName, coll, index, updated, replacement) {
    const before = coll.docs[index];
    if (!sameValue(before._id, updated._id)) {
        throw new CommandError(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    if (sameValue(before, updated)) return false;
    coll.docs[index] = updated;
    if (replacement) recordEvent(db, collName, 'replace', updated._id, updated);
    else recordEvent(db, collName, 'update', updated._id, null, describeUpdate(before, updated));
    return true;
}

// One update statement: { q, u, multi, upsert, arrayFilters }, optionally with a sort for the first match.
function updateDocuments(db, collName, { q, u, multi, upsert, arrayFilters }, sort) {
    const coll = getCollection(db, collName, false);
    let targets = matching(coll, q);
    if (sort) targets = mingo.find(targets, {}).sort(sort).all();
    if (!multi) targets = targets.slice(0, 1);
    const result = { n: targets.length, nModified: 0, before: targets[0], after: undefined };
    for (const target of targets) {
        const index = coll.docs.indexOf(target);
        const updated = applyUpdate(target, u, false, arrayFilters);
        if (replaceAt(db, collName, coll, index, updated, isReplacement(u))) result.nModified++;
        result.after = coll.docs[index];
    }
    if (targets.length === 0 && upsert) {
        const seed = seedFromFilter(q);
        const inserted = isReplacement(u) ? withIdFirst(u, seed._id !== undefined ? seed._id : u._id)
            : withIdFirst(applyUpdate(seed, u, true, arrayFilters));
        result.after = insertOne(db, collName, inserted);
        result.upserted = inserted._id;
        result.n = 1;
    }
    return result;
}

function deleteDocuments(db, collName, filter, limit, sort) {
    const coll = getCollection(db, collName, false);
    let targets = matching(coll, filter);
    if (sort) targets = mingo.find(targets, {}).sort(sort).all();
    if (limit === 1) targets = targets.slice(0, 1);
    for (const target of targets) {
        coll.docs.splice(coll.docs.indexOf(target), 1);
        recordEvent(db, collName, 'delete', target._id);
    }
    return targets;
}

// Runs each item; an ordered batch stops at its first write error.
function writeBatch(items, ordered, run) {
    const writeErrors = [];
    items.forEach((item, index) => {
        if (ordered !== false && writeErrors.length > 0) return;
        try {
            run(item, index);
        } catch (error) {
            writeErrors.push({ index, code: error.code || 2, errmsg: error.message });
        }
    });
    return writeErrors.length > 0 ? { writeErrors } : {};
}

// ---- cursors ----

function takeBatch(cursor, batchSize) {
    const batch = [];
    let bytes = 0;
    while (cursor.position < cursor.docs.length && (!batchSize || batch.length < batchSize) && bytes < 8 * 1024 * 1024) {
        const doc = cursor.docs[cursor.position++];
        bytes += calculateObjectSize(doc);
        batch.push(doc);
    }
    return batch;
}

function openCursor(ns, docs, batchSize, singleBatch) {
    const cursor = { ns, docs, position: 0 };
    const firstBatch = takeBatch(cursor, batchSize);
    let id = 0;
    if (!singleBatch && cursor.position < docs.length) {
        id = nextCursorId++;
        cursors.set(id, cursor);
    }
    return { cursor: { firstBatch, id: Long.fromNumber(id), ns }, ok: 1 };
}

function changeStreamBatch(cursor) {
    const batch = [];
    for (; cursor.position < events.length; cursor.position++) {
        const { db, coll, event } = events[cursor.position];
        if (db !== cursor.db || (cursor.coll && coll !== cursor.coll)) continue;
        let output = clone(event);
        if (output.operationType === 'update' && cursor.fullDocument === 'updateLookup') {
            const current = getCollection(db, coll, false);
            const index = current ? findIndexById(current, output.documentKey._id) : -1;
            output.fullDocument = index >= 0 ? clone(current.docs[index]) : null;
        }
        if (cursor.pipeline.length > 0) output = mingo.aggregate([output], cursor.pipeline)[0];
        if (output) batch.push(output);
    }
    return batch;
}

function openChangeStream(db, collName, stage, pipeline) {
    const token = stage.startAfter || stage.resumeAfter;
    let position = events.length;
    if (token) {
        position = /^[0-9a-f]{16}$/.test(token._data || '') ? parseInt(token._data, 16) : -1;
        if (!(position >= 0 && position <= events.length)) {
            throw new CommandError(286, 'ChangeStreamHistoryLost', 'Resume of change stream was not possible, as the resume point may no longer be in the oplog.');
        }
    }
    const id = nextCursorId++;
    const ns = `${db}.${collName || '$cmd.aggregate'}`;
    const cursor = { changeStream: true, ns, db, coll: collName, fullDocument: stage.fullDocument || 'default', pipeline, position };
    cursors.set(id, cursor);
    return { cursor: { firstBatch: changeStreamBatch(cursor), postBatchResumeToken: tokenFor(cursor.position), id: Long.fromNumber(id), ns }, ok: 1 };
}

function waitForEvent(ms) {
    return new Promise(resolve => {
        const wake = () => {
            clearTimeout(timer);
            eventWaiters.delete(wake);
            resolve();
        };
        const timer = setTimeout(wake, ms);
        eventWaiters.add(wake);
    });
}

async function getMore(cmd) {
    const id = Number(cmd.getMore);
    const cursor = cursors.get(id);
    if (!cursor) throw new CommandError(43, 'CursorNotFound', `cursor id ${id} not found`);
    if (cursor.changeStream) {
        let batch = changeStreamBatch(cursor);
        const deadline = Date.now() + (cmd.maxTimeMS || 1000);
        while (batch.length === 0 && Date.now() < deadline && cursors.has(id)) {
            await waitForEvent(deadline - Date.now());
            batch = changeStreamBatch(cursor);
        }
        return { cursor: { nextBatch: batch, postBatchResumeToken: tokenFor(cursor.position), id: Long.fromNumber(id), ns: cursor.ns }, ok: 1 };
    }
    const nextBatch = takeBatch(cursor, cmd.batchSize);
    const done = cursor.position >= cursor.docs.length;
    if (done) cursors.delete(id);
    return { cursor: { nextBatch, id: Long.fromNumber(done ? 0 : id), ns: cursor.ns }, ok: 1 };
}

// ---- authentication (SCRAM-SHA-256) ----

const SCRAM_ITERATIONS = 4096;
const hmac = (key, text) => crypto.createHmac('sha256', key).update(text).digest();
const sha256 = data => crypto.createHash('sha256').update(data).digest();
const payloadText = payload => Buffer.from(payload.buffer).subarray(0, payload.position).toString('utf8');
const scramFields = text => Object.fromEntries(text.split(',').map(part => [part[0], part.slice(2)]));

function saslStart(conn, cmd) {
    if (cmd.mechanism !== 'SCRAM-SHA-256') {
        throw new CommandError(334, 'MechanismUnavailable', `Received authentication for mechanism ${cmd.mechanism} which is not enabled`);
    }
    const clientFirstBare = payloadText(cmd.payload).replace(/^[^,]*,[^,]*,/, '');
    const fields = scramFields(clientFirstBare);
    const salt = crypto.randomBytes(16);
    const serverFirst = `r=${fields.r}${crypto.randomBytes(18).toString('base64')},s=${salt.toString('base64')},i=${SCRAM_ITERATIONS}`;
    conn.scram = { user: fields.n, salt, clientFirstBare, serverFirst };
    return { conversationId: 1, done: false, payload: new Binary(Buffer.from(serverFirst)), ok: 1 };
}

function saslContinue(conn, cmd) {
    const scram = conn.scram;
    if (!scram) throw new CommandError(17, 'ProtocolError', 'No SASL session state found');
    conn.scram = null;
    const clientFinal = payloadText(cmd.payload);
    const withoutProof = clientFinal.replace(/,p=[^,]*$/, '');
    const authMessage = `${scram.clientFirstBare},${scram.serverFirst},${withoutProof}`;
    const salted = crypto.pbkdf2Sync(authPassword, scram.salt, SCRAM_ITERATIONS, 32, 'sha256');
    const storedKey = sha256(hmac(salted, 'Client Key'));
    const proof = Buffer.from(scramFields(clientFinal).p || '', 'base64');
    const signature = hmac(storedKey, authMessage);
    const clientKey = proof.length === signature.length ? Buffer.from(proof.map((b, i) => b ^ signature[i])) : Buffer.alloc(0);
    if (scram.user !== authUser || clientKey.length === 0 || !sha256(clientKey).equals(storedKey)) {
        throw new CommandError(18, 'AuthenticationFailed', 'Authentication failed.');
    }
    conn.authenticated = true;
    const serverSignature = hmac(hmac(salted, 'Server Key'), authMessage).toString('base64');
    return { conversationId: 1, done: true, payload: new Binary(Buffer.from(`v=${serverSignature}`)), ok: 1 };
}

// ---- commands ----

const OPEN_COMMANDS = new Set(['hello', 'ismaster', 'ping', 'saslstart', 'saslcontinue']);

function hello(conn, cmd, db, name) {
    const reply = {
        helloOk: true,
        ismaster: true,
        isWritablePrimary: true,
        maxBsonObjectSize: 16 * 1024 * 1024,
        maxMessageSizeBytes: 48000000,
        maxWriteBatchSize: 100000,
        localTime: new Date(),
        logicalSessionTimeoutMinutes: 30,
        connectionId: conn.id,
        minWireVersion: 0,
        maxWireVersion: 21,
        readOnly: false,
        ok: 1,
    };
    if (name === 'hello') delete reply.ismaster;
    if (authUser && cmd.saslSupportedMechs) reply.saslSupportedMechs = ['SCRAM-SHA-256'];
    return reply;
}

const commands = {
    hello, ismaster: hello, isMaster: hello,
    ping: () => ({ ok: 1 }),
    buildInfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], ok: 1 }),
    endSessions: () => ({ ok: 1 }),
    saslStart, saslContinue,
    killCursors: (conn, cmd) => {
        cmd.cursors.forEach(id => cursors.delete(Number(id)));
        return { cursorsKilled: cmd.cursors, ok: 1 };
    },
    insert: (conn, cmd, db) => {
        const docs = cmd.documents || [];
        let n = 0;
        const errors = writeBatch(docs, cmd.ordered, doc => { insertOne(db, cmd.insert, doc); n++; });
        return { n, ...errors, ok: 1 };
    },
    update: (conn, cmd, db) => {
        let n = 0, nModified = 0;
        const upserted = [];
        const errors = writeBatch(cmd.updates || [], cmd.ordered, (statement, index) => {
            const result = updateDocuments(db, cmd.update, statement);
            n += result.n;
            nModified += result.nModified;
            if (result.upserted !== undefined) upserted.push({ index, _id: result.upserted });
        });
        return { n, nModified, ...(upserted.length ? { upserted } : {}), ...errors, ok: 1 };
    },
    delete: (conn, cmd, db) => {
        let n = 0;
        const errors = writeBatch(cmd.deletes || [], cmd.ordered, statement => {
            n += deleteDocuments(db, cmd.delete, statement.q, statement.limit).length;
        });
        return { n, ...errors, ok: 1 };
    },
    findAndModify: (conn, cmd, db) => {
        const project = doc => (doc && cmd.fields && Object.keys(cmd.fields).length ? mingo.find([doc], {}, cmd.fields).next() : doc) || null;
        if (cmd.remove) {
            const [removed] = deleteDocuments(db, cmd.findAndModify, cmd.query, 1, cmd.sort);
            return { lastErrorObject: { n: removed ? 1 : 0 }, value: project(removed), ok: 1 };
        }
        const result = updateDocuments(db, cmd.findAndModify,
            { q: cmd.query, u: cmd.update, upsert: cmd.upsert, arrayFilters: cmd.arrayFilters }, cmd.sort);
        const lastErrorObject = { n: result.n, updatedExisting: result.upserted === undefined && result.n > 0 };
        if (result.upserted !== undefined) lastErrorObject.upserted = result.upserted;
        return { lastErrorObject, value: project(cmd.new ? result.after : result.before), ok: 1 };
    },
    find: (conn, cmd, db) => {
        const coll = getCollection(db, cmd.find, false);
        const projection = cmd.projection && Object.keys(cmd.projection).length ? cmd.projection : undefined;
        let found = mingo.find(coll ? coll.docs : [], cmd.filter || {}, projection);
        if (cmd.sort && Object.keys(cmd.sort).length) found = found.sort(cmd.sort);
        if (cmd.skip) found = found.skip(cmd.skip);
        if (cmd.limit) found = found.limit(Math.abs(cmd.limit));
        return openCursor(`${db}.${cmd.find}`, found.all(), cmd.batchSize, cmd.singleBatch || cmd.limit < 0);
    },
    getMore: (conn, cmd) => getMore(cmd),
    aggregate: (conn, cmd, db) => {
        const pipeline = cmd.pipeline || [];
        const collName = cmd.aggregate === 1 ? null : cmd.aggregate;
        if (pipeline[0] && pipeline[0].$changeStream) return openChangeStream(db, collName, pipeline[0].$changeStream, pipeline.slice(1));
        const coll = collName ? getCollection(db, collName, false) : null;
        const results = mingo.aggregate(coll ? coll.docs : [], pipeline);
        return openCursor(`${db}.${collName || '$cmd.aggregate'}`, results, cmd.cursor && cmd.cursor.batchSize);
    },
    listCollections: (conn, cmd, db) => {
        const names = [...(databases.get(db) || new Map()).keys()];
        let infos = names.map(name => cmd.nameOnly ? { name, type: 'collection' } : {
            name, type: 'collection', options: {}, info: { readOnly: false },
            idIndex: { v: 2, key: { _id: 1 }, name: '_id_' },
        });
        if (cmd.filter) infos = mingo.find(infos, cmd.filter).all();
        return openCursor(`${db}.$cmd.listCollections`, infos, cmd.cursor && cmd.cursor.batchSize);
    },
    listDatabases: (conn, cmd) => {
        const names = [...databases.keys()].filter(name => databases.get(name).size > 0);
        const list = names.map(name => cmd.nameOnly ? { name } : { name, sizeOnDisk: 0, empty: false });
        return { databases: list, totalSize: 0, ok: 1 };
    },
    drop: (conn, cmd, db) => {
        const colls = databases.get(db);
        const existed = !!(colls && colls.delete(cmd.drop));
        return { ns: `${db}.${cmd.drop}`, nIndexesWas: existed ? 1 : 0, ok: 1 };
    },
    dropDatabase: (conn, cmd, db) => {
        databases.delete(db);
        return { dropped: db, ok: 1 };
    },
    createIndexes: (conn, cmd, db) => {
        const existed = !!getCollection(db, cmd.createIndexes, false);
        const coll = getCollection(db, cmd.createIndexes, true);
        const before = coll.indexes.length + 1;
        for (const index of cmd.indexes || []) {
            if (!coll.indexes.some(x => x.name === index.name)) coll.indexes.push(index);
        }
        return { createdCollectionAutomatically: !existed, numIndexesBefore: before, numIndexesAfter: coll.indexes.length + 1, ok: 1 };
    },
    listIndexes: (conn, cmd, db) => {
        const coll = getCollection(db, cmd.listIndexes, false);
        if (!coll) throw new CommandError(26, 'NamespaceNotFound', `ns does not exist: ${db}.${cmd.listIndexes}`);
        const indexes = [{ v: 2, key: { _id: 1 }, name: '_id_' }, ...coll.indexes.map(index => ({ v: 2, ...index }))];
        return openCursor(`${db}.$cmd.listIndexes.${cmd.listIndexes}`, indexes, cmd.cursor && cmd.cursor.batchSize);
    },
};

async function runCommand(conn, cmd, db) {
    const name = Object.keys(cmd)[0];
    try {
        const handler = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
        if (!handler) throw new CommandError(59, 'CommandNotFound', `no such command: '${name}'`);
        if (authUser && !conn.authenticated && !OPEN_COMMANDS.has(name.toLowerCase())) {
            throw new CommandError(13, 'Unauthorized', `Command ${name} requires authentication`);
        }
        return await handler(conn, cmd, db, name);
    } catch (error) {
        return { ok: 0, errmsg: error.message, code: error.code || 2, codeName: error.codeName || 'BadValue' };
    }
}

// ---- wire protocol ----

function parseOpMsg(body) {
    const flags = body.readUInt32LE(0);
    const end = body.length - (flags & 1 ? 4 : 0);
    let offset = 4;
    let command = null;
    const sequences = {};
    while (offset < end) {
        const kind = body[offset++];
        const size = body.readInt32LE(offset);
        if (kind === 0) {
            command = deserialize(body.subarray(offset, offset + size));
        } else {
            const nameEnd = body.indexOf(0, offset + 4);
            const identifier = body.toString('utf8', offset + 4, nameEnd);
            const docs = sequences[identifier] = [];
            for (let p = nameEnd + 1; p < offset + size; p += body.readInt32LE(p)) {
                docs.push(deserialize(body.subarray(p, p + body.readInt32LE(p))));
            }
        }
        offset += size;
    }
    return Object.assign(command, sequences);
}

function frame(requestId, opCode, payload) {
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + payload.length, 0);
    header.writeInt32LE(nextRequestId++ & 0x7fffffff, 4);
    header.writeInt32LE(requestId, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, payload]);
}

async function handleMessage(conn, opCode, requestId, body) {
    if (opCode === OP_MSG) {
        const cmd = parseOpMsg(body);
        const reply = serialize(await runCommand(conn, cmd, cmd.$db || 'admin'), { ignoreUndefined: true });
        return frame(requestId, OP_MSG, Buffer.concat([Buffer.alloc(4), Buffer.from([0]), reply]));
    }
    if (opCode === OP_QUERY) {
        const nameEnd = body.indexOf(0, 4);
        const fullName = body.toString('utf8', 4, nameEnd);
        const queryStart = nameEnd + 1 + 8;
        let cmd = deserialize(body.subarray(queryStart, queryStart + body.readInt32LE(queryStart)));
        if (cmd.$query) cmd = cmd.$query;
        const reply = serialize(await runCommand(conn, cmd, fullName.split('.')[0]), { ignoreUndefined: true });
        const prefix = Buffer.alloc(20);
        prefix.writeInt32LE(1, 16);
        return frame(requestId, OP_REPLY, Buffer.concat([prefix, reply]));
    }
    throw new Error(`unsupported opCode ${opCode}`);
}

function serve(socket) {
    const conn = { id: nextConnectionId++, authenticated: false, scram: null };
    let pending = Buffer.alloc(0);
    let queue = Promise.resolve();
    socket.on('data', chunk => {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
            const message = pending.subarray(0, pending.readInt32LE(0));
            pending = pending.subarray(message.length);
            queue = queue.then(async () => {
                const reply = await handleMessage(conn, message.readInt32LE(12), message.readInt32LE(4), message.subarray(16));
                if (!socket.destroyed) socket.write(reply);
            }).catch(error => {
                console.error(`connection ${conn.id}: ${error.message}`);
                socket.destroy();
            });
        }
    });
    socket.on('error', () => socket.destroy());
}

const tlsOptions = options.tlsCertificateKeyFile
    ? { key: fs.readFileSync(options.tlsCertificateKeyFile), cert: fs.readFileSync(options.tlsCertificateKeyFile) }
    : null;

for (const address of String(options.bind_ip).split(',')) {
    const server = tlsOptions ? tls.createServer(tlsOptions, serve) : net.createServer(serve);
    server.on('error', error => {
        console.error(`mongod stand-in: ${error.message}`);
        process.exit(1);
    });
    server.listen(Number(options.port), address.trim(), () => {
        console.log(`mongod stand-in listening on ${address.trim()}:${options.port}${tlsOptions ? ' (TLS)' : ''}${authUser ? ' (auth)' : ''}`);
    });
}
