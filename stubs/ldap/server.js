// Stands in for the Active Directory domain controller: an LDAP server (npm's ldapjs does the protocol)
// on 127.0.0.1 serving the directory in data.json, answering the searches DirectoryFunctions_AD and the
// AccountManagement stand-in send: RootDSE, equality/presence/substring filters, objectSid=S-1-... and the
// in-chain rule member:1.2.840.113556.1.4.1941:= (memberOf:... too).
'use strict'
const fs = require('fs')
const path = require('path')
const ldap = require('ldapjs')
const { DN } = require('@ldapjs/dn')

const IN_CHAIN = '1.2.840.113556.1.4.1941'
const data = JSON.parse(fs.readFileSync(process.env.LDAP_DATA || path.join(__dirname, 'data.json'), 'utf8'))
const port = Number(process.env.LDAP_PORT || 389)

// Mono's DirectoryEntry sends "RootDSE" of LDAP://server/RootDSE as the search base, and AD takes bind
// names that are no DN (sAMAccountName, DOMAIN\name, UPN); ldapjs refuses both, so a name it cannot parse
// becomes an empty DN that keeps the text in .raw.
const parseDN = DN.fromString
DN.fromString = function (s) {
	try { return parseDN.call(DN, s) } catch (e) { const d = new DN(); d.raw = String(s); return d }
}

const norm = (dn) => String(dn).replace(/\s*([,=])\s*/g, '$1').toLowerCase()
const binary = new Set(data.binaryAttributes.map((a) => a.toLowerCase()))
const dnValued = new Set(['distinguishedname', 'member', 'memberof', 'objectcategory'])

function sidToBuffer (sid) {
	const p = sid.split('-').slice(1).map(Number)
	const subs = p.slice(2)
	const b = Buffer.alloc(8 + 4 * subs.length)
	b[0] = p[0]
	b[1] = subs.length
	b.writeUIntBE(p[1], 2, 6)
	subs.forEach((s, i) => b.writeUInt32LE(s, 8 + 4 * i))
	return b
}

function sidToString (b) {
	let s = 'S-' + b[0] + '-' + b.readUIntBE(2, 6)
	for (let i = 0; i < b[1]; i++) s += '-' + b.readUInt32LE(8 + 4 * i)
	return s
}

// entry: { dn, key (normalised dn), attrs: Map(lower name -> { name, values }) , password }
const entries = []
const byDN = new Map()
function setAttr (e, name, values) {
	e.attrs.set(name.toLowerCase(), { name, values: [].concat(values) })
}
for (const src of data.entries) {
	const e = { dn: src.dn, key: norm(src.dn), attrs: new Map(), password: src.password }
	const rdn = src.dn.split(',')[0].split('=')
	setAttr(e, 'distinguishedName', src.dn)
	setAttr(e, 'name', rdn[1])
	if (rdn[0].toLowerCase() === 'cn') setAttr(e, 'cn', rdn[1])
	for (const [k, v] of Object.entries(src)) {
		if (k === 'dn' || k === 'password') continue
		const values = [].concat(v).map((x) => {
			if (k.toLowerCase() === 'objectsid') return sidToBuffer(x)
			if (typeof x === 'string' && x.startsWith('base64:')) return Buffer.from(x.substring(7), 'base64')
			return x
		})
		setAttr(e, k, values)
	}
	entries.push(e)
	byDN.set(e.key, e)
}
// memberOf is AD's back link of member
for (const e of entries) {
	for (const m of (e.attrs.get('member') || { values: [] }).values) {
		const t = byDN.get(norm(m))
		if (!t) continue
		const cur = t.attrs.get('memberof')
		setAttr(t, 'memberOf', (cur ? cur.values : []).concat(e.dn))
	}
}

const rootDSE = { dn: '', key: '', attrs: new Map() }
setAttr(rootDSE, 'objectClass', 'top')
setAttr(rootDSE, 'defaultNamingContext', data.defaultNamingContext)
setAttr(rootDSE, 'rootDomainNamingContext', data.defaultNamingContext)
setAttr(rootDSE, 'configurationNamingContext', data.configurationNamingContext)
setAttr(rootDSE, 'schemaNamingContext', data.schemaNamingContext)
setAttr(rootDSE, 'namingContexts', [data.defaultNamingContext, data.configurationNamingContext, data.schemaNamingContext])
setAttr(rootDSE, 'subschemaSubentry', 'CN=Aggregate,' + data.schemaNamingContext)
setAttr(rootDSE, 'dnsHostName', data.dnsHostName)
setAttr(rootDSE, 'supportedLDAPVersion', ['3', '2'])
// The subschema tells clients which attributes are binary (Octet String syntax), as AD's does.
const subschema = { dn: 'CN=Aggregate,' + data.schemaNamingContext, key: norm('CN=Aggregate,' + data.schemaNamingContext), attrs: new Map() }
setAttr(subschema, 'objectClass', ['top', 'subSchema'])
setAttr(subschema, 'attributeTypes', data.binaryAttributes.map((a) => "( 1.2.840.113556.1.4.0 NAME '" + a + "' SYNTAX '1.3.6.1.4.1.1466.115.121.1.40' )"))

function valuesOf (e, attr) {
	const a = e.attrs.get(attr.toLowerCase())
	return a ? a.values : []
}

function same (attr, v, want) {
	const lc = attr.toLowerCase()
	if (Buffer.isBuffer(v)) {
		if (lc === 'objectsid' && /^S-1-/i.test(want)) return sidToString(v).toUpperCase() === want.toUpperCase()
		return v.toString() === want
	}
	if (dnValued.has(lc)) return norm(v) === norm(want)
	return String(v).toLowerCase() === String(want).toLowerCase()
}

// Entries reachable from e by following attr (member or memberOf) again and again.
function inChain (e, attr, target) {
	const goal = norm(target)
	const seen = new Set()
	const todo = [e]
	while (todo.length) {
		for (const v of valuesOf(todo.pop(), attr)) {
			const k = norm(v)
			if (k === goal) return true
			if (seen.has(k)) continue
			seen.add(k)
			const next = byDN.get(k)
			if (next) todo.push(next)
		}
	}
	return false
}

function matches (f, e) {
	switch (f.type) {
		case 'AndFilter': return f.filters.every((x) => matches(x, e))
		case 'OrFilter': return f.filters.some((x) => matches(x, e))
		case 'NotFilter': return !matches(f.filter, e)
		case 'PresenceFilter': return f.attribute.toLowerCase() === 'objectclass' || valuesOf(e, f.attribute).length > 0
		case 'EqualityFilter':
		case 'ApproximateFilter':
			return valuesOf(e, f.attribute).some((v) => same(f.attribute, v, f.value))
		case 'SubstringFilter': {
			const esc = (s) => String(s).replace(/[.*+?^${}()|[\]\\]/g, '\\$&')
			const re = new RegExp('^' + (f.subInitial ? esc(f.subInitial) : '') + '.*' + f.subAny.map(esc).join('.*') + (f.subAny.length ? '.*' : '') + (f.subFinal ? esc(f.subFinal) : '') + '$', 'is')
			return valuesOf(e, f.attribute).some((v) => !Buffer.isBuffer(v) && re.test(v))
		}
		case 'GreaterThanEqualsFilter': return valuesOf(e, f.attribute).some((v) => String(v).toLowerCase() >= String(f.value).toLowerCase())
		case 'LessThanEqualsFilter': return valuesOf(e, f.attribute).some((v) => String(v).toLowerCase() <= String(f.value).toLowerCase())
		case 'ExtensibleFilter':
			return f.matchingRule === IN_CHAIN && inChain(e, f.attribute, f.value)
		default:
			return false
	}
}

function candidates (baseKey, scope) {
	if (baseKey === '') return scope === 0 ? [rootDSE] : entries
	if (baseKey === subschema.key) return [subschema]
	const base = byDN.get(baseKey)
	if (!base) return null
	if (scope === 0) return [base]
	return entries.filter((e) => scope === 1 ? e.key.substring(e.key.indexOf(',') + 1) === baseKey && e !== base : e === base || e.key.endsWith(',' + baseKey))
}

const server = ldap.createServer()

server.bind('', (req, res, next) => {
	const name = req.dn.raw !== undefined ? req.dn.raw : req.dn.toString()
	const lc = name.toLowerCase()
	const account = entries.find((e) => e.password !== undefined && (e.key === norm(name) ||
		valuesOf(e, 'sAMAccountName').some((s) => s.toLowerCase() === lc || (data.netbiosName + '\\' + s).toLowerCase() === lc) ||
		valuesOf(e, 'userPrincipalName').some((s) => s.toLowerCase() === lc)))
	console.log('bind', name, account && account.password === req.credentials ? 'ok' : 'refused')
	if (!account || account.password !== req.credentials) return next(new ldap.InvalidCredentialsError(name))
	res.end()
	return next()
})

// Sends the entries of list that match the request's filter, with the attributes asked for.
function answer (req, res, list) {
	const want = req.attributes.map((a) => a.toLowerCase().split(';')[0])
	const all = want.length === 0 || want.includes('*')
	let sent = 0
	for (const e of list) {
		if (req.sizeLimit > 0 && sent >= req.sizeLimit) break
		if (!matches(req.filter, e)) continue
		const attributes = {}
		for (const [lc, a] of e.attrs) {
			if (all || want.includes(lc)) attributes[a.name] = a.values
		}
		// a ready SearchEntry, as ldapjs's own attribute filter compares names case-sensitively
		res.send(new ldap.SearchEntry({ messageId: res.messageId, objectName: e.dn, attributes: ldap.Attribute.fromObject(attributes) }))
		sent++
	}
}

server.search('', (req, res, next) => {
	const base = req.baseObject
	const baseKey = base.raw !== undefined || base.length === 0 ? '' : norm(base.toString())
	const scope = typeof req.scope === 'number' ? req.scope : { base: 0, one: 1, sub: 2 }[req.scope]
	const list = candidates(baseKey, scope)
	console.log('search', JSON.stringify(base.raw !== undefined ? base.raw : base.toString()), scope, req.filter.toString(), req.attributes.join(','))
	if (list === null) return next(new ldap.NoSuchObjectError(base.toString()))
	try {
		answer(req, res, list)
	} catch (err) {
		console.log('search failed', err.stack)
		return next(new ldap.OperationsError(err.message))
	}
	res.end()
	return next()
})

server.on('error', (err) => console.log('error', err.message))
server.listen(port, '127.0.0.1', () => console.log('LDAP stand-in listening on 127.0.0.1:' + port))
