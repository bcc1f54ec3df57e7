// Stand-in for the Azure AD sign-in service (the OAuth 2.0 token endpoint "{authority}/{tenant}/oauth2/token")
// as ADAL's client-credentials request uses it: checks client_id/client_secret against the tenant's
// applications in data.json and issues a signed, expiring access token for the Azure AD Graph resource.
// ADAL sends an Azure AD authority's instance discovery to the public sign-in host, so the code is pointed
// here with an AD FS-style authority (https://127.0.0.1:5443/adfs/), which ADAL uses without discovery:
// it then posts to /adfs/oauth2/token, and the tenant is the one whose application the client id is.
'use strict';
const crypto = require('crypto');
const querystring = require('querystring');

const RESOURCES = ['https://graph.windows.net', 'https://graph.windows.net/', '00000002-0000-0000-c000-000000000000'];
const LIFETIME = 3600;
const signingKey = crypto.randomBytes(32);

function b64url(buf) {
	return Buffer.from(buf).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
}

function sign(text) {
	return b64url(crypto.createHmac('sha256', signingKey).update(text).digest());
}

function issue(tenantKey, appId, resource) {
	const now = Math.floor(Date.now() / 1000);
	const claims = { aud: resource, tid: tenantKey, appid: appId, iat: now, nbf: now, exp: now + LIFETIME };
	const body = b64url(JSON.stringify({ typ: 'JWT', alg: 'HS256' })) + '.' + b64url(JSON.stringify(claims));
	return { claims: claims, token: body + '.' + sign(body) };
}

// Returns the claims of a valid, unexpired token issued here, else null.
function verify(token) {
	const parts = (token || '').split('.');
	if (parts.length !== 3) return null;
	const expected = sign(parts[0] + '.' + parts[1]);
	if (expected.length !== parts[2].length || !crypto.timingSafeEqual(Buffer.from(expected), Buffer.from(parts[2]))) return null;
	const claims = JSON.parse(Buffer.from(parts[1], 'base64').toString('utf8'));
	if (claims.exp <= Math.floor(Date.now() / 1000)) return null;
	return claims;
}

function aadError(res, status, error, description) {
	res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
	res.end(JSON.stringify({ error: error, error_description: description, error_codes: [], timestamp: new Date().toISOString() }));
}

function handler(directory) {
	return function (req, res) {
		const path = decodeURIComponent(req.url.split('?')[0]);
		const m = /^\/([^/]+)\/oauth2\/token$/.exec(path);
		if (!m || req.method !== 'POST') {
			return aadError(res, 404, 'not_found', 'Only POST /{tenant}/oauth2/token is served here.');
		}
		let body = '';
		req.on('data', function (c) { body += c; });
		req.on('end', function () {
			const form = querystring.parse(body);
			// An AD FS-style authority ("/adfs") names no tenant: the tenant is the one that registered the client.
			const tenant = m[1].toLowerCase() === 'adfs' ? directory.findTenantOfApp(form.client_id) : directory.findTenant(m[1]);
			if (!tenant) {
				return aadError(res, 400, 'invalid_request', "AADSTS90002: Tenant '" + m[1] + "' not found.");
			}
			if (form.grant_type !== 'client_credentials') {
				return aadError(res, 400, 'unsupported_grant_type', 'AADSTS70003: The app requested an unsupported grant type.');
			}
			const app = (tenant.data.applications || []).find(function (a) { return a.appId === form.client_id; });
			if (!app) {
				return aadError(res, 400, 'unauthorized_client', "AADSTS700016: Application with identifier '" + form.client_id + "' was not found in the directory '" + m[1] + "'.");
			}
			if (app.secret !== form.client_secret) {
				return aadError(res, 401, 'invalid_client', "AADSTS7000215: Invalid client secret provided.");
			}
			if (RESOURCES.indexOf(form.resource) < 0) {
				return aadError(res, 400, 'invalid_resource', "AADSTS500011: The resource principal named " + form.resource + ' was not found.');
			}
			const t = issue(tenant.key, app.appId, form.resource);
			res.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
			res.end(JSON.stringify({
				token_type: 'Bearer', expires_in: String(LIFETIME), ext_expires_in: String(LIFETIME),
				expires_on: String(t.claims.exp), not_before: String(t.claims.nbf), resource: form.resource, access_token: t.token
			}));
		});
	};
}

module.exports = { handler: handler, verify: verify };
