// Shared code of the stand-ins for MongoDB's database tools (mongodump, mongorestore, mongoexport,
// mongoimport), which no registry here serves. They accept the arguments BaseDal's wrappers pass,
// connect through the mongodb driver to the server named by -h/--host, and do the real work relative
// to the working directory. Exit code 0 on success; a message and exit code 1 on failure.
'use strict';

const fs = require('fs');
const { MongoClient, BSON } = require('mongodb');

const { EJSON } = BSON;
const VALUE_OPTIONS = new Set(['host', 'db', 'collection', 'query', 'sort', 'fields', 'type', 'out', 'file', 'archive',
    'username', 'password', 'authenticationDatabase', 'config', 'sslCAFile', 'nsFrom', 'nsTo', 'excludeCollectionsWithPrefix']);
const SHORT_NAMES = { h: 'host', d: 'db', c: 'collection', q: 'query', f: 'fields', o: 'out', u: 'username', p: 'password' };

function parseArgs(argv) {
    const args = { positional: [] };
    for (let i = 0; i < argv.length; i++) {
        const match = /^--?([^=]+)(?:=(.*))?$/s.exec(argv[i]);
        if (!match) {
            args.positional.push(argv[i]);
            continue;
        }
        const name = SHORT_NAMES[match[1]] || match[1];
        args[name] = match[2] !== undefined ? match[2] : (VALUE_OPTIONS.has(name) ? argv[++i] : true);
    }
    return args;
}

// Shell-style JSON as the tools take it: unquoted keys and single quotes are allowed.
function parseShellJson(text) {
    if (!text) return {};
    const json = text.replace(/'/g, '"').replace(/([{,]\s*)([A-Za-z_$][\w$.]*)\s*:/g, '$1"$2":');
    return EJSON.parse(json, { relaxed: true });
}

function connectionString(args) {
    const hosts = String(args.host || 'localhost:27017').replace(/^[^/]*\//, '');
    const query = [];
    let login = '';
    if (args.username) {
        const password = args.password || readConfigPassword(args.config);
        login = `${encodeURIComponent(args.username)}:${encodeURIComponent(password || '')}@`;
        query.push(`authSource=${args.authenticationDatabase || 'admin'}`, 'authMechanism=SCRAM-SHA-256');
    }
    if (args.ssl || args.tls) query.push('tls=true');
    if (args.sslCAFile) query.push(`tlsCAFile=${encodeURIComponent(args.sslCAFile)}`);
    if (!hosts.includes(',')) query.push('directConnection=true');
    return `mongodb://${login}${hosts}/?${query.join('&')}`;
}

// The password of a --config YAML file: its "password:" line.
function readConfigPassword(configPath) {
    if (!configPath) return null;
    const match = /^\s*password:\s*(.*?)\s*$/m.exec(fs.readFileSync(configPath, 'utf8'));
    return match ? match[1].replace(/^(["'])(.*)\1$/, '$2') : null;
}

// Concatenated BSON documents <-> array of documents.
function readBsonDocuments(buffer) {
    const docs = [];
    for (let offset = 0; offset < buffer.length; offset += buffer.readInt32LE(offset)) {
        docs.push(BSON.deserialize(buffer.subarray(offset, offset + buffer.readInt32LE(offset)), { promoteValues: false }));
    }
    return docs;
}

const writeBsonDocuments = docs => Buffer.concat(docs.map(doc => BSON.serialize(doc)));

// Runs a tool: connects, hands the client and the parsed arguments to it, and sets the exit code.
function run(tool) {
    const args = parseArgs(process.argv.slice(2));
    const client = new MongoClient(connectionString(args), { serverSelectionTimeoutMS: 5000 });
    tool(client, args)
        .then(message => {
            if (message) console.error(message);
        })
        .catch(error => {
            console.error(`Failed: ${error.message}`);
            process.exitCode = 1;
        })
        .finally(() => client.close());
}

module.exports = { run, parseShellJson, readBsonDocuments, writeBsonDocuments, EJSON };
