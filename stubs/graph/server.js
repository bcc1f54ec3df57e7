// Starts the stand-ins for Azure AD Graph (graph.js, plain HTTP) and for the Azure AD sign-in service
// (login.js, HTTPS with the certificate made by start.sh) on 127.0.0.1, serving the directory in data.json.
// Usage: node server.js <data.json> <graphPort> <loginPort> <tls key> <tls cert>
'use strict';
const fs = require('fs');
const http = require('http');
const https = require('https');
const graph = require('./graph');
const login = require('./login');

const [dataFile, graphPort, loginPort, keyFile, certFile] = process.argv.slice(2);
const data = JSON.parse(fs.readFileSync(dataFile, 'utf8'));

// A tenant is named in a path by its key, by one of its verified domains or by its tenant objectId.
const directory = {
	pageSize: data.pageSize || 100,
	findTenant: function (name) {
		name = (name || '').toLowerCase();
		for (const key of Object.keys(data.tenants)) {
			const t = data.tenants[key];
			const names = [key];
			(t.tenantDetails || []).forEach(function (d) {
				names.push(d.objectId);
				(d.verifiedDomains || []).forEach(function (v) { names.push(v.name); });
			});
			if (names.some(function (n) { return n.toLowerCase() === name; })) return { key: key, data: t };
		}
		return null;
	},
	findTenantOfApp: function (appId) {
		const key = Object.keys(data.tenants).find(function (k) {
			return (data.tenants[k].applications || []).some(function (a) { return a.appId === appId; });
		});
		return key ? { key: key, data: data.tenants[key] } : null;
	}
};

function logged(name, h) {
	return function (req, res) {
		res.on('finish', function () { console.log(new Date().toISOString(), name, req.method, req.url, res.statusCode); });
		h(req, res);
	};
}

http.createServer(logged('graph', graph.handler(directory))).listen(Number(graphPort), '127.0.0.1');
https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) }, logged('login', login.handler(directory)))
	.listen(Number(loginPort), '127.0.0.1');
console.log('graph stand-in http://127.0.0.1:' + graphPort + '/, sign-in stand-in https://127.0.0.1:' + loginPort + '/');
