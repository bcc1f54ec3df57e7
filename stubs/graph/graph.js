// Stand-in for the Azure AD Graph API (graph.windows.net, api-version 1.5): answers, from data.json, the
// requests DirectoryFunctions_GraphAPI sends, in Azure AD Graph's JSON format ("value", "odata.nextLink"):
//   GET  {tenant}/users | groups   [$filter: "<prop> eq '..' or proxyAddresses/any(c:c eq '..')"] [$skiptoken]
//   GET  {tenant}/users/{objectId|upn}[/thumbnailPhoto]      GET {tenant}/tenantDetails
//   POST {tenant}/users/{objectId|upn}/getMemberGroups, {tenant}/groups/{objectId}/getMemberGroups
//   POST {tenant}/getObjectsByObjectIds
// Every request needs "api-version" and a bearer token from the sign-in stand-in (login.js) for that tenant.
'use strict';
const login = require('./login');

function send(res, status, obj) {
	res.writeHead(status, { 'Content-Type': 'application/json; odata=minimalmetadata; streaming=true; charset=utf-8' });
	res.end(JSON.stringify(obj));
}

function odataError(res, status, code, message) {
	send(res, status, { 'odata.error': { code: code, message: { lang: 'en', value: message } } });
}

function same(a, b) {
	return typeof a === 'string' && typeof b === 'string' && a.toLowerCase() === b.toLowerCase();
}

// Parses "<term> or <term> ..." where a term is "<prop> eq '<v>'" or "<coll>/any(c:c eq '<v>')";
// returns a predicate, or null for anything else.
function parseFilter(text) {
	const term = /^(?:(\w+)\/any\((\w+):\2 eq '((?:[^']|'')*)'\)|(\w+) eq '((?:[^']|'')*)')/;
	const tests = [];
	let rest = text.trim();
	for (;;) {
		const m = term.exec(rest);
		if (!m) return null;
		if (m[1]) {
			const prop = m[1], value = m[3].replace(/''/g, "'");
			tests.push(function (o) { return Array.isArray(o[prop]) && o[prop].some(function (v) { return same(v, value); }); });
		} else {
			const prop = m[4], value = m[5].replace(/''/g, "'");
			tests.push(function (o) { return same(o[prop], value); });
		}
		rest = rest.substring(m[0].length);
		if (rest === '') break;
		if (!/^ or /.test(rest)) return null;
		rest = rest.substring(4);
	}
	return function (o) { return tests.some(function (t) { return t(o); }); };
}

function handler(directory) {
	function view(tenant, obj) {
		const out = Object.assign({}, obj);
		delete out.members;
		const photo = (tenant.data.thumbnailPhotos || {})[obj.objectId];
		if (photo) {
			out['thumbnailPhoto@odata.mediaEditLink'] = 'directoryObjects/' + obj.objectId + '/Microsoft.DirectoryServices.User/thumbnailPhoto';
			out['thumbnailPhoto@odata.mediaContentType'] = photo.contentType;
		}
		return out;
	}

	function findUser(tenant, id) {
		return (tenant.data.users || []).find(function (u) { return same(u.objectId, id) || same(u.userPrincipalName, id); });
	}

	function findGroup(tenant, id) {
		return (tenant.data.groups || []).find(function (g) { return same(g.objectId, id); });
	}

	// Groups the object belongs to, directly or through nested groups.
	function memberGroups(tenant, objectId, securityOnly) {
		const found = [];
		const queue = [objectId];
		while (queue.length) {
			const id = queue.shift();
			(tenant.data.groups || []).forEach(function (g) {
				if ((g.members || []).some(function (m) { return same(m, id); }) && found.indexOf(g) < 0) {
					found.push(g);
					queue.push(g.objectId);
				}
			});
		}
		return found.filter(function (g) { return !securityOnly || g.securityEnabled; }).map(function (g) { return g.objectId; });
	}

	function list(res, base, tenant, collection, typeName, query) {
		let items = tenant.data[collection] || [];
		const filter = query.get('$filter');
		if (filter) {
			const pred = parseFilter(filter);
			if (!pred) return odataError(res, 400, 'Request_UnsupportedQuery', 'Unsupported or invalid query filter clause specified.');
			items = items.filter(pred);
		}
		let offset = 0;
		const skip = query.get('$skiptoken');
		if (skip) {
			const m = /^X'([0-9A-F]+)'$/i.exec(skip);
			if (!m) return odataError(res, 400, 'Request_BadRequest', "Invalid skip token '" + skip + "'.");
			offset = parseInt(Buffer.from(m[1], 'hex').toString('utf8'), 10);
		}
		const size = directory.pageSize;
		const page = { 'odata.metadata': base + '$metadata#directoryObjects/Microsoft.DirectoryServices.' + typeName, value: items.slice(offset, offset + size).map(function (o) { return view(tenant, o); }) };
		if (offset + size < items.length) {
			page['odata.nextLink'] = 'directoryObjects/$/Microsoft.DirectoryServices.' + typeName + "?$skiptoken=X'" + Buffer.from(String(offset + size)).toString('hex').toUpperCase() + "'";
		}
		send(res, 200, page);
	}

	function route(req, res, body) {
		const url = new URL(req.url, 'http://' + (req.headers.host || '127.0.0.1'));
		const segs = url.pathname.split('/').slice(1).map(decodeURIComponent);
		const tenant = directory.findTenant(segs[0]);
		if (!tenant) return odataError(res, 404, 'Request_ResourceNotFound', "Tenant '" + segs[0] + "' does not exist.");
		if (!url.searchParams.get('api-version')) return odataError(res, 400, 'Request_BadRequest', "A required query parameter 'api-version' was not specified.");
		const auth = /^Bearer (.+)$/.exec(req.headers.authorization || '');
		const claims = auth && login.verify(auth[1]);
		if (!claims) return odataError(res, 401, 'Authentication_MissingOrMalformed', 'Access Token missing or malformed.');
		if (claims.tid !== tenant.key) return odataError(res, 401, 'Authentication_Unauthorized', 'Access token does not belong to this tenant.');

		const base = url.origin + '/' + segs[0] + '/';
		const path = segs.slice(1);
		const verb = req.method;
		let input = {};
		if (verb === 'POST') {
			try { input = JSON.parse(body || '{}'); } catch (e) { return odataError(res, 400, 'Request_BadRequest', 'Invalid JSON body.'); }
		}

		if (verb === 'GET' && path.length === 1 && path[0] === 'users') return list(res, base, tenant, 'users', 'User', url.searchParams);
		if (verb === 'GET' && path.length === 1 && path[0] === 'groups') return list(res, base, tenant, 'groups', 'Group', url.searchParams);
		if (verb === 'GET' && path.length === 1 && path[0] === 'tenantDetails') {
			return send(res, 200, { 'odata.metadata': base + '$metadata#directoryObjects/Microsoft.DirectoryServices.TenantDetail', value: tenant.data.tenantDetails || [] });
		}
		if (verb === 'POST' && path.length === 1 && path[0] === 'getObjectsByObjectIds') {
			const types = (input.types || []).map(function (t) { return t.toLowerCase(); });
			const found = [];
			(input.objectIds || []).forEach(function (id) {
				const o = findUser(tenant, id) || findGroup(tenant, id);
				if (o && same(o.objectId, id) && (types.length === 0 || types.indexOf(o.objectType.toLowerCase()) >= 0)) found.push(view(tenant, o));
			});
			return send(res, 200, { 'odata.metadata': base + '$metadata#directoryObjects', value: found });
		}
		if ((path[0] === 'users' || path[0] === 'groups') && path.length >= 2) {
			const obj = path[0] === 'users' ? findUser(tenant, path[1]) : findGroup(tenant, path[1]);
			if (!obj) return odataError(res, 404, 'Request_ResourceNotFound', "Resource '" + path[1] + "' does not exist or one of its queried reference-property objects are not present.");
			if (verb === 'GET' && path.length === 2) {
				return send(res, 200, Object.assign({ 'odata.metadata': base + '$metadata#directoryObjects/@Element' }, view(tenant, obj)));
			}
			if (verb === 'POST' && path.length === 3 && path[2] === 'getMemberGroups') {
				return send(res, 200, { 'odata.metadata': base + '$metadata#Collection(Edm.String)', value: memberGroups(tenant, obj.objectId, input.securityEnabledOnly === true) });
			}
			if (verb === 'GET' && path.length === 3 && path[0] === 'users' && path[2] === 'thumbnailPhoto') {
				const photo = (tenant.data.thumbnailPhotos || {})[obj.objectId];
				if (!photo) return odataError(res, 404, 'Request_ResourceNotFound', "Resource 'thumbnailPhoto' does not exist or one of its queried reference-property objects are not present.");
				res.writeHead(200, { 'Content-Type': photo.contentType });
				return res.end(Buffer.from(photo.data, 'base64'));
			}
		}
		odataError(res, 400, 'Request_BadRequest', 'Unsupported request: ' + verb + ' ' + url.pathname);
	}

	return function (req, res) {
		let body = '';
		req.on('data', function (c) { body += c; });
		req.on('end', function () {
			try { route(req, res, body); } catch (e) { odataError(res, 500, 'Service_InternalServerError', String(e)); }
		});
	};
}

module.exports = { handler: handler, parseFilter: parseFilter };
