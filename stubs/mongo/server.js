// Mongo stub: a small in-memory stand-in for a MongoDB server, for tests and the example.
// Written for this project; it is NOT MongoDB. It speaks just enough of the wire protocol
// (an OP_QUERY handshake, then OP_MSG) for the .NET MongoDB.Driver, keeps every database in
// memory (lost on exit), and leaves BSON to the `bson` package and the query language to `mingo`.
'use strict';
const net = require('net');
const { BSON, Binary, Decimal128, Double, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const PORT = Number(process.env.MONGO_STUB_PORT || 27017);
const HOST = process.env.MONGO_STUB_HOST || '127.0.0.1';
const MAX_BSON = 16 * 1024 * 1024, MAX_MSG = 48000000, MAX_BATCH_BYTES = 12 * 1024 * 1024;
const CODE_NAMES = { 2: 'BadValue', 26: 'NamespaceNotFound', 27: 'IndexNotFound', 43: 'CursorNotFound',
  48: 'NamespaceExists', 59: 'CommandNotFound', 66: 'ImmutableField', 11000: 'DuplicateKey' };

class StubError extends Error {
  constructor(code, message, extra) { super(message); this.code = code; this.extra = extra; }
}

// ---- Values: BSON in, plain values for mingo, BSON out ----

// A Binary whose toString() is its content: mingo compares such objects by toString().
class Bin extends Binary {
  toString(enc) { return enc ? super.toString(enc) : this.sub_type + ':' + super.toString('hex'); }
}
const isPlain = v => v !== null && typeof v === 'object' && v.constructor === Object;
const isOpDoc = v => isPlain(v) && Object.keys(v).length > 0 && Object.keys(v)[0][0] === '$';
const EMPTY_TYPES = new Map();
const RANK = { int: 0, long: 1, double: 2, decimal: 3 };

// Commands are decoded with promoteValues: false, so Int32, Int64, Double and Decimal128 are still
// told apart. They become JS numbers for mingo, and the BSON type of each is noted in the Map `seen`
// by path (array indexes left out: "documents.arr.qty").
function toJs(v, path, seen) {
  if (v === null || typeof v !== 'object' || v instanceof Date || v instanceof RegExp) return v;
  if (Array.isArray(v)) return v.map(x => toJs(x, path, seen));
  switch (v._bsontype) {
    case undefined: break;
    case 'Int32': seen.set(path, 'int'); return v.value;
    case 'Double': seen.set(path, 'double'); return v.value;
    case 'Long': {
      const n = v.toNumber();
      if (!Number.isSafeInteger(n)) return v; // kept exact; equality still works, ordering does not
      seen.set(path, 'long');
      return n;
    }
    case 'Decimal128': {
      const s = v.toString(), n = Number(s);
      if (!Number.isFinite(n) || s.replace(/E.*$/i, '').replace(/\D/g, '').replace(/^0+/, '').length > 15) return v;
      seen.set(path, 'decimal');
      return n;
    }
    case 'Binary': return new Bin(v.buffer.subarray(0, v.position), v.sub_type);
    default: return v; // ObjectId, Timestamp, MinKey, ...: immutable, compared by mingo via toString()
  }
  const o = {};
  for (const k of Object.keys(v)) o[k] = toJs(v[k], path ? path + '.' + k : k, seen);
  return o;
}

// A field path without array indexes and operators: "$push.items.$each.0.qty" -> "items.qty".
const norm = p => p.split('.').filter(s => s && s[0] !== '$' && !/^\d+$/.test(s)).join('.');

// Remembers the BSON number type per field path of a collection, from the values written to it.
// `weak` (filter values) only fills gaps; $inc and friends never narrow a type.
function learn(c, seen, re, weak) {
  for (const [p, t] of seen) {
    const m = re.exec(p);
    if (!m) continue;
    const rest = p.slice(m[0].length), key = norm(rest), old = c.types.get(key);
    if (old && (weak || (/^\$(inc|mul|min|max|bit)\./.test(rest) && RANK[old] > RANK[t]))) continue;
    c.types.set(key, t);
  }
}

function num(n, t) {
  if (t === 'double') return new Double(n);
  if (t === 'decimal') return Decimal128.fromString(String(n));
  if (!Number.isInteger(n)) return n;
  if (t !== 'long' && n >= -2147483648 && n <= 2147483647) return n;
  return Number.isSafeInteger(n) ? Long.fromNumber(n) : n;
}

function toBson(v, types, path) {
  if (typeof v === 'number') return num(v, types.get(path));
  if (v === null || typeof v !== 'object' || v instanceof Date || v instanceof RegExp || v._bsontype) return v;
  if (Array.isArray(v)) return v.map(x => toBson(x, types, path));
  const o = {};
  for (const k of Object.keys(v)) o[k] = toBson(v[k], types, /^\d+$/.test(k) ? path : path ? path + '.' + k : k);
  return o;
}

function clone(v) {
  if (Array.isArray(v)) return v.map(clone);
  if (v instanceof Date) return new Date(v.getTime());
  if (!isPlain(v)) return v; // primitives and immutable BSON values
  const o = {};
  for (const k of Object.keys(v)) o[k] = clone(v[k]);
  return o;
}

// A string that is equal for equal values (numbers of any BSON type compare as numbers).
function canon(v) {
  if (v === undefined || v === null) return 'null';
  if (typeof v === 'number') return 'n' + v;
  if (typeof v !== 'object') return typeof v + ':' + JSON.stringify(v);
  if (v instanceof Date) return 'd' + v.getTime();
  if (v instanceof RegExp) return 'r' + v;
  if (Array.isArray(v)) return '[' + v.map(canon).join(',') + ']';
  if (v._bsontype) return v._bsontype + ':' + v.toString();
  return '{' + Object.keys(v).map(k => JSON.stringify(k) + ':' + canon(v[k])).join(',') + '}';
}

const getPath = (doc, path) => path.split('.').reduce((v, k) => (v === null || v === undefined ? undefined : v[k]), doc);

// All values at a path, descending into arrays (as distinct does).
function pathValues(v, parts) {
  if (Array.isArray(v)) return v.flatMap(x => pathValues(x, parts));
  if (!parts.length) return [v];
  return v !== null && typeof v === 'object' ? pathValues(v[parts[0]], parts.slice(1)) : [];
}

// ---- Storage: databases -> collections -> documents, plus unique index key maps ----

const dbs = new Map();

function getColl(db, name, create) {
  const c = dbs.get(db)?.get(name);
  if (c || !create) return c || null;
  if (!dbs.has(db)) dbs.set(db, new Map());
  const made = { db, name, docs: [], types: new Map(), indexes: [] };
  addIndex(made, { key: { _id: 1 }, name: '_id_' });
  dbs.get(db).set(name, made);
  return made;
}

function addIndex(c, spec) {
  const name = spec.name || Object.entries(spec.key).map(([k, v]) => k + '_' + v).join('_');
  const ix = { spec: { v: 2, ...spec, name }, name, key: spec.key, unique: !!spec.unique || name === '_id_',
    sparse: !!spec.sparse, map: new Map(),
    partial: spec.partialFilterExpression ? new mingo.Query(spec.partialFilterExpression) : null };
  if (ix.unique) {
    for (const d of c.docs) {
      const k = indexKey(ix, d);
      if (k === null) continue;
      if (ix.map.has(k)) throw dupError(c, ix, d);
      ix.map.set(k, d);
    }
  }
  c.indexes.push(ix);
}

function indexKey(ix, doc) {
  if (ix.partial && !ix.partial.test(doc)) return null;
  const vals = Object.keys(ix.key).map(f => getPath(doc, f));
  if (ix.sparse && vals.every(v => v === undefined)) return null;
  return vals.map(canon).join('|');
}

function dupError(c, ix, doc) {
  const keyValue = {};
  for (const f of Object.keys(ix.key)) keyValue[f] = getPath(doc, f) ?? null;
  const shown = Object.entries(keyValue).map(([k, v]) => `${k}: ${typeof v === 'string' ? JSON.stringify(v) : v}`);
  return new StubError(11000, `E11000 duplicate key error collection: ${c.db}.${c.name} index: ${ix.name} dup key: { ${shown.join(', ')} }`,
    { keyPattern: ix.key, keyValue: toBson(keyValue, c.types, '') });
}

function checkUnique(c, doc, self) {
  for (const ix of c.indexes) {
    if (!ix.unique) continue;
    const k = indexKey(ix, doc), other = k === null ? undefined : ix.map.get(k);
    if (other && other !== self) throw dupError(c, ix, doc);
  }
}

function indexDoc(c, doc, add) {
  for (const ix of c.indexes) {
    if (!ix.unique) continue;
    const k = indexKey(ix, doc);
    if (k === null) continue;
    if (add) ix.map.set(k, doc);
    else if (ix.map.get(k) === doc) ix.map.delete(k);
  }
}

function insertDoc(c, doc) {
  doc = { _id: '_id' in doc ? doc._id : new ObjectId(), ...doc };
  checkUnique(c, doc, null);
  c.docs.push(doc);
  indexDoc(c, doc, true);
  return doc;
}

// Stored documents are never changed in place (cursors may hold them): changes swap in a new object.
function replaceAt(c, i, doc) {
  const old = c.docs[i];
  checkUnique(c, doc, old);
  indexDoc(c, old, false);
  c.docs[i] = doc;
  indexDoc(c, doc, true);
}

// ---- Queries and updates (mingo does the work) ----

function opts(db, x) {
  const o = { collectionResolver: name => (getColl(db, name)?.docs || []).map(clone) };
  if (x.collation && x.collation.locale !== 'simple') o.collation = x.collation; // mingo: sorting only
  if (x.let) o.variables = x.let;
  return o;
}

// The documents that may match: a plain _id equality is looked up in the _id index.
function candidates(c, filter) {
  if (!c) return [];
  const id = filter ? filter._id : undefined;
  if (id === undefined || isOpDoc(id) || id instanceof RegExp || Array.isArray(id)) return c.docs;
  const doc = c.indexes[0].map.get(canon(id));
  return doc ? [doc] : [];
}

function select(c, filter, sort, skip, limit, o) {
  let cur = mingo.find(candidates(c, filter), filter || {}, undefined, o);
  const spec = {};
  for (const [k, v] of Object.entries(sort || {})) if (k[0] !== '$' && typeof v === 'number') spec[k] = v < 0 ? -1 : 1;
  if (Object.keys(spec).length) cur = cur.sort(spec);
  if (skip > 0) cur = cur.skip(skip);
  if (limit > 0) cur = cur.limit(limit);
  return cur.all();
}

// mingo's inclusion projection lists fields in projection order; MongoDB keeps the stored order.
function inOrder(p, orig) {
  if (Array.isArray(p) && Array.isArray(orig) && p.length === orig.length) return p.map((x, i) => inOrder(x, orig[i]));
  if (!isPlain(p) || !isPlain(orig)) return p;
  const o = {};
  for (const k of Object.keys(orig)) if (k in p) o[k] = inOrder(p[k], orig[k]);
  for (const k of Object.keys(p)) if (!(k in o)) o[k] = p[k];
  return o;
}

function project(docs, projection, o) {
  if (!projection || !Object.keys(projection).length) return docs;
  return mingo.find(docs.map(clone), {}, projection, o).all().map((p, i) => inOrder(p, docs[i]));
}

// Returns updated copies of docs (operator document, aggregation pipeline or replacement).
function applyUpdate(docs, u, q, arrayFilters, o, inserting) {
  if (!Array.isArray(u) && !isOpDoc(u)) {
    return docs.map(doc => {
      if ('_id' in u && '_id' in doc && canon(u._id) !== canon(doc._id))
        throw new StubError(66, "After applying the update, the (immutable) field '_id' was found to have been altered");
      return '_id' in doc ? { _id: doc._id, ...u } : { ...u };
    });
  }
  let mod = u;
  if (!Array.isArray(u)) {
    const seen = []; // two operators may not name the same path, or one inside the other
    for (const p of Object.values(u).flatMap(spec => Object.keys(spec || {}))) {
      const c = seen.find(x => x === p || x.startsWith(p + '.') || p.startsWith(x + '.'));
      if (c !== undefined) throw new StubError(40, `Updating the path '${p}' would create a conflict at '${c}'`);
      seen.push(p);
    }
    const { $setOnInsert, ...rest } = u;
    mod = inserting && $setOnInsert ? { ...rest, $set: { ...rest.$set, ...$setOnInsert } } : rest;
    if (mod.$set && '_id' in mod.$set) { // an upsert may choose the new _id; an update may only restate it
      const { _id, ...set } = mod.$set;
      if (inserting) docs = docs.map(doc => ({ ...doc, _id }));
      else if (docs.some(doc => canon(doc._id) !== canon(_id)))
        throw new StubError(66, "Performing an update on the path '_id' would modify the immutable field '_id'");
      mod = { ...mod, $set: set };
      if (!Object.keys(set).length) delete mod.$set;
    }
    if (!Object.keys(mod).length) return docs;
  }
  const arr = docs.map(clone);
  try {
    mingo.updateMany(arr, inserting ? {} : q || {}, mod, { arrayFilters }, o);
  } catch (e) {
    if (/immutable/i.test(e.message)) throw new StubError(66, e.message);
    throw e;
  }
  return arr;
}

// The document an upsert inserts: the filter's equality fields, then the update.
function upsertDoc(q, u, arrayFilters, o) {
  const base = fromFilter(q, {});
  if (Array.isArray(u) || isOpDoc(u)) return applyUpdate([base], u, {}, arrayFilters, o, true)[0];
  return '_id' in base && !('_id' in u) ? { _id: base._id, ...u } : { ...u };
}

function fromFilter(q, out) {
  for (const [k, v] of Object.entries(q || {})) {
    if (k === '$and') v.forEach(x => fromFilter(x, out));
    else if (k[0] === '$' || v instanceof RegExp) continue;
    else if (isOpDoc(v)) { if ('$eq' in v) setPath(out, k, clone(v.$eq)); }
    else setPath(out, k, clone(v));
  }
  return out;
}

function setPath(o, path, v) {
  const parts = path.split('.');
  for (const p of parts.slice(0, -1)) o = isPlain(o[p]) ? o[p] : (o[p] = {});
  o[parts[parts.length - 1]] = v;
}

// One statement of an update command: { q, u, multi, upsert, arrayFilters }.
function updateStatement(db, name, s) {
  const c = getColl(db, name), o = opts(db, s), query = new mingo.Query(s.q || {}, o);
  if (s.multi && !Array.isArray(s.u) && !isOpDoc(s.u)) throw new StubError(2, 'multi update is not supported for replacement-style update');
  const cand = candidates(c, s.q), hits = [];
  for (let j = 0; j < cand.length && (s.multi || !hits.length); j++) if (query.test(cand[j])) hits.push(j);
  const olds = hits.map(j => cand[j]), news = applyUpdate(olds, s.u, s.q, s.arrayFilters, o, false);
  const n = olds.length;
  let m = 0;
  for (let k = 0; k < n; k++) {
    if (canon(news[k]) === canon(olds[k])) continue;
    replaceAt(c, cand === c.docs ? hits[k] : c.docs.indexOf(olds[k]), news[k]);
    m++;
  }
  if (n || !s.upsert) return { n, m };
  const doc = insertDoc(getColl(db, name, true), upsertDoc(s.q, s.u, s.arrayFilters, o));
  return { n: 1, m: 0, id: doc._id };
}

// ---- Cursors ----

const cursors = new Map();
let nextCursorId = 1;

function takeBatch(cur, size) {
  const out = [];
  let bytes = 0;
  while (cur.pos < cur.docs.length && out.length < size) {
    const d = toBson(cur.docs[cur.pos], cur.types, '');
    bytes += BSON.calculateObjectSize(d, { ignoreUndefined: true });
    if (out.length && bytes > MAX_BATCH_BYTES) break;
    out.push(d);
    cur.pos++;
  }
  return out;
}

function openCursor(ns, docs, types, batchSize, single) {
  const cur = { ns, docs, types, pos: 0 };
  const firstBatch = takeBatch(cur, batchSize ?? 101);
  let id = 0;
  if (!single && cur.pos < docs.length) cursors.set((id = nextCursorId++), cur);
  return { cursor: { firstBatch, id: Long.fromNumber(id), ns }, ok: 1 };
}

// ---- Commands ----

const withErrors = (res, errors) => (errors.length ? { ...res, writeErrors: errors } : res);
const writeError = (index, e) => ({ index, code: e.code || 2, errmsg: e.message, ...(e.extra || {}) });

const hello = (db, cmd, seen, connectionId) => ({ helloOk: true, ismaster: true, isWritablePrimary: true,
  maxBsonObjectSize: MAX_BSON, maxMessageSizeBytes: MAX_MSG, maxWriteBatchSize: 100000, localTime: new Date(),
  logicalSessionTimeoutMinutes: 30, connectionId, minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1 });
const buildInfo = () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], gitVersion: 'stub', bits: 64, maxBsonObjectSize: MAX_BSON, ok: 1 });

const commands = {
  hello, isMaster: hello, ismaster: hello, buildInfo, buildinfo: buildInfo,
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),

  find(db, cmd) {
    const c = getColl(db, cmd.find), o = opts(db, cmd);
    let limit = cmd.limit || 0, single = !!cmd.singleBatch;
    if (limit < 0) { limit = -limit; single = true; }
    const docs = project(select(c, cmd.filter, cmd.sort, cmd.skip, limit, o), cmd.projection, o);
    return openCursor(`${db}.${cmd.find}`, docs, c ? c.types : EMPTY_TYPES, cmd.batchSize, single);
  },

  getMore(db, cmd) {
    const id = Number(cmd.getMore), cur = cursors.get(id);
    if (!cur) throw new StubError(43, `cursor id ${id} not found`);
    const nextBatch = takeBatch(cur, cmd.batchSize > 0 ? cmd.batchSize : Infinity);
    const done = cur.pos >= cur.docs.length;
    if (done) cursors.delete(id);
    return { cursor: { nextBatch, id: Long.fromNumber(done ? 0 : id), ns: cur.ns }, ok: 1 };
  },

  killCursors(db, cmd) {
    const ids = (cmd.cursors || []).map(Number), killed = ids.filter(id => cursors.delete(id)), longs = xs => xs.map(x => Long.fromNumber(x));
    return { cursorsKilled: longs(killed), cursorsNotFound: longs(ids.filter(id => !killed.includes(id))), cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },

  insert(db, cmd, seen) {
    const c = getColl(db, cmd.insert, true), errors = [];
    learn(c, seen, /^documents\./);
    let n = 0;
    for (const [i, doc] of (cmd.documents || []).entries()) {
      try { insertDoc(c, doc); n++; } catch (e) { errors.push(writeError(i, e)); if (cmd.ordered !== false) break; }
    }
    return withErrors({ n, ok: 1 }, errors);
  },

  update(db, cmd, seen) {
    const upserted = [], errors = [];
    let n = 0, nModified = 0;
    for (const [i, s] of (cmd.updates || []).entries()) {
      try {
        const r = updateStatement(db, cmd.update, s);
        n += r.n; nModified += r.m;
        if ('id' in r) upserted.push({ index: i, _id: r.id });
      } catch (e) { errors.push(writeError(i, e)); if (cmd.ordered !== false) break; }
    }
    const c = getColl(db, cmd.update);
    if (c) { learn(c, seen, /^updates\.u\./); learn(c, seen, /^updates\.q\./, true); }
    const res = { n, nModified, ok: 1 };
    if (upserted.length) res.upserted = toBson(upserted, c.types, '');
    return withErrors(res, errors);
  },

  delete(db, cmd) {
    const c = getColl(db, cmd.delete), errors = [];
    let n = 0;
    for (const [i, s] of (cmd.deletes || []).entries()) {
      try {
        const query = new mingo.Query(s.q || {}, opts(db, s)), gone = new Set();
        for (const d of candidates(c, s.q)) {
          if (!query.test(d)) continue;
          gone.add(d);
          if (s.limit === 1) break;
        }
        if (!gone.size) continue;
        for (const d of gone) indexDoc(c, d, false);
        c.docs = c.docs.filter(d => !gone.has(d));
        n += gone.size;
      } catch (e) { errors.push(writeError(i, e)); if (cmd.ordered !== false) break; }
    }
    return withErrors({ n, ok: 1 }, errors);
  },

  findAndModify(db, cmd, seen) {
    const name = cmd.findAndModify, o = opts(db, cmd);
    let c = getColl(db, name), value = null, le = { n: 0 };
    const [old] = select(c, cmd.query, cmd.sort, 0, 1, o);
    if (old && cmd.remove) {
      indexDoc(c, old, false);
      c.docs.splice(c.docs.indexOf(old), 1);
      value = old; le.n = 1;
    } else if (old && cmd.update) {
      const [doc] = applyUpdate([old], cmd.update, cmd.query, cmd.arrayFilters, o, false);
      if (canon(doc) !== canon(old)) replaceAt(c, c.docs.indexOf(old), doc);
      value = cmd.new ? doc : old; le = { n: 1, updatedExisting: true };
    } else if (!old && cmd.upsert && cmd.update) {
      c = getColl(db, name, true);
      const doc = insertDoc(c, upsertDoc(cmd.query, cmd.update, cmd.arrayFilters, o));
      value = cmd.new ? doc : null; le = { n: 1, updatedExisting: false, upserted: doc._id };
    }
    if (c) { learn(c, seen, /^update\./); learn(c, seen, /^query\./, true); }
    if (value) value = toBson(project([value], cmd.fields, o)[0], c.types, '');
    if ('upserted' in le) le.upserted = toBson(le.upserted, c.types, '_id');
    return { lastErrorObject: le, value, ok: 1 };
  },

  aggregate(db, cmd) {
    const c = typeof cmd.aggregate === 'string' ? getColl(db, cmd.aggregate) : null, o = opts(db, cmd);
    const pipeline = [...(cmd.pipeline || [])];
    let input = c ? c.docs : [];
    if (pipeline[0] && pipeline[0].$match) { // filter first, so only the matches need copying
      const match = pipeline.shift().$match, query = new mingo.Query(match, o);
      input = candidates(c, match).filter(d => query.test(d));
    }
    // mingo may change nested input objects, so it always works on copies.
    const docs = mingo.aggregate(input.map(clone), pipeline, o);
    const ns = `${db}.${typeof cmd.aggregate === 'string' ? cmd.aggregate : '$cmd.aggregate'}`;
    return openCursor(ns, docs, c ? c.types : EMPTY_TYPES, cmd.cursor?.batchSize);
  },

  count(db, cmd) {
    return { n: select(getColl(db, cmd.count), cmd.query, null, cmd.skip, cmd.limit, opts(db, cmd)).length, ok: 1 };
  },

  distinct(db, cmd) {
    const c = getColl(db, cmd.distinct), keys = new Set(), values = [];
    for (const d of select(c, cmd.query, null, 0, 0, opts(db, cmd))) {
      for (const v of pathValues(d, cmd.key.split('.'))) {
        const k = canon(v);
        if (v !== undefined && !keys.has(k)) { keys.add(k); values.push({ v }); }
      }
    }
    const sorted = mingo.find(values, {}).sort({ v: 1 }).all().map(x => x.v);
    return { values: toBson(sorted, c ? c.types : EMPTY_TYPES, norm(cmd.key)), ok: 1 };
  },

  create(db, cmd) {
    if (getColl(db, cmd.create)) throw new StubError(48, `Collection ${db}.${cmd.create} already exists.`);
    getColl(db, cmd.create, true);
    return { ok: 1 };
  },

  createIndexes(db, cmd) {
    const existed = !!getColl(db, cmd.createIndexes), c = getColl(db, cmd.createIndexes, true);
    const before = c.indexes.length;
    for (const spec of cmd.indexes || []) if (!c.indexes.some(ix => ix.name === spec.name)) addIndex(c, spec);
    return { numIndexesBefore: before, numIndexesAfter: c.indexes.length, createdCollectionAutomatically: !existed, ok: 1 };
  },

  listIndexes(db, cmd) {
    const c = getColl(db, cmd.listIndexes);
    if (!c) throw new StubError(26, `ns does not exist: ${db}.${cmd.listIndexes}`);
    return openCursor(`${db}.${cmd.listIndexes}`, c.indexes.map(ix => ix.spec), EMPTY_TYPES, cmd.cursor?.batchSize);
  },

  dropIndexes(db, cmd) { // index: a name, "*", a list of names or a key pattern
    const c = getColl(db, cmd.dropIndexes), w = cmd.index, before = c ? c.indexes.length : 0;
    const hit = ix => w === '*' || ix.name === w || (Array.isArray(w) && w.includes(ix.name)) || (isPlain(w) && canon(w) === canon(ix.key));
    if (!c || (w !== '*' && !c.indexes.some(hit))) throw new StubError(27, `index not found: ${JSON.stringify(w)}`);
    c.indexes = c.indexes.filter(ix => ix.name === '_id_' || !hit(ix));
    return { nIndexesWas: before, ok: 1 };
  },

  listCollections(db, cmd) {
    const list = [...(dbs.get(db) || new Map()).values()].map(c => ({ name: c.name, type: 'collection', options: {},
      info: { readOnly: false }, idIndex: { v: 2, key: { _id: 1 }, name: '_id_' } }));
    const docs = cmd.filter ? mingo.find(list, cmd.filter).all() : list;
    return openCursor(`${db}.$cmd.listCollections`, docs, EMPTY_TYPES, cmd.cursor?.batchSize);
  },

  listDatabases() {
    return { databases: [...dbs.keys()].map(name => ({ name, sizeOnDisk: 0, empty: false })), totalSize: 0, ok: 1 };
  },

  drop(db, cmd) {
    const c = getColl(db, cmd.drop);
    if (c) dbs.get(db).delete(cmd.drop);
    return { ns: `${db}.${cmd.drop}`, nIndexesWas: c ? c.indexes.length : 0, ok: 1 };
  },

  dropDatabase(db) {
    dbs.delete(db);
    return { dropped: db, ok: 1 };
  },
};

function run(db, cmd, seen, connectionId) {
  const name = Object.keys(cmd)[0];
  if (!Object.hasOwn(commands, name)) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return commands[name](db, cmd, seen, connectionId);
  } catch (e) {
    if (!(e instanceof StubError) && e.constructor.name !== 'MingoError') console.error(e);
    const code = e.code || 2;
    return { ok: 0, errmsg: e.message, code, codeName: CODE_NAMES[code] || 'BadValue', ...(e.extra || {}) };
  }
}

// ---- Wire protocol ----

const RAW = { promoteValues: false };
let nextRequestId = 1, nextConnectionId = 1;

function readDoc(buf, at) {
  return BSON.deserialize(buf.subarray(at, at + buf.readInt32LE(at)), RAW);
}

function handle(sock, msg, connectionId) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  let raw, replyOp = 2013, quiet = false;
  if (opCode === 2004) { // OP_QUERY: only the first hello/isMaster of a connection
    const nsEnd = msg.indexOf(0, 20), ns = msg.toString('utf8', 20, nsEnd);
    raw = readDoc(msg, nsEnd + 9);
    if (raw.$query) raw = raw.$query;
    raw.$db = ns.slice(0, ns.indexOf('.'));
    replyOp = 1;
  } else if (opCode === 2013) { // OP_MSG: section 0 is the command, kind-1 sections are arrays
    const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0), seqs = [];
    quiet = (flags & 2) !== 0;
    for (let p = 20; p < end;) {
      const kind = msg[p++], size = msg.readInt32LE(p);
      if (kind === 0) raw = readDoc(msg, p);
      else {
        const idEnd = msg.indexOf(0, p + 4), docs = [];
        for (let q = idEnd + 1; q < p + size; q += msg.readInt32LE(q)) docs.push(readDoc(msg, q));
        seqs.push([msg.toString('utf8', p + 4, idEnd), docs]);
      }
      p += size;
    }
    for (const [id, docs] of seqs) raw[id] = docs;
  } else throw new Error(`unsupported opCode ${opCode}`);
  const seen = new Map(), cmd = toJs(raw, '', seen);
  const res = run(typeof cmd.$db === 'string' ? cmd.$db : 'admin', cmd, seen, connectionId);
  if (!quiet) sock.write(encodeReply(requestId, replyOp, res));
}

BSON.setInternalBufferSize(MAX_MSG); // its default (17 MB) silently cuts larger documents short

function encodeReply(responseTo, opCode, doc) {
  let body = BSON.serialize(doc, { ignoreUndefined: true });
  if (body.length > MAX_BSON + 16 * 1024)
    body = BSON.serialize({ ok: 0, errmsg: `reply of ${body.length} bytes is too large`, code: 10334, codeName: 'BSONObjectTooLarge' });
  const head = Buffer.alloc(opCode === 1 ? 36 : 21); // OP_REPLY: flags, cursorId, startingFrom, numberReturned
  head.writeInt32LE(head.length + body.length, 0);
  head.writeInt32LE(nextRequestId++, 4);
  head.writeInt32LE(responseTo, 8);
  head.writeInt32LE(opCode, 12);
  if (opCode === 1) head.writeInt32LE(1, 32); // OP_MSG: flagBits 0, section kind 0
  return Buffer.concat([head, body]);
}

const server = net.createServer(sock => {
  const connectionId = nextConnectionId++;
  let chunks = [], total = 0;
  sock.on('data', chunk => {
    chunks.push(chunk);
    total += chunk.length;
    try {
      while (total >= 4) {
        if (chunks[0].length < 4) chunks = [Buffer.concat(chunks, total)];
        const len = chunks[0].readInt32LE(0);
        if (len < 16 || len > MAX_MSG) throw new Error(`bad message length ${len}`);
        if (total < len) break;
        const buf = chunks.length === 1 ? chunks[0] : Buffer.concat(chunks, total);
        chunks = total > len ? [buf.subarray(len)] : [];
        total -= len;
        handle(sock, buf.subarray(0, len), connectionId);
      }
    } catch (e) {
      console.error(`connection ${connectionId}: ${e.message}`);
      sock.destroy();
    }
  });
  sock.on('error', () => {});
});

server.listen(PORT, HOST, () => console.log(`mongo stub listening on ${HOST}:${PORT}`));
for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => process.exit(0));
