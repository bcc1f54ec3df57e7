#!/bin/bash
# Seeds the Redis keys of each sample tenant of the web app from LocalSignatures/data/<tenant>/:
#   domains.txt            -> db 0 DOMAINS-<tenant>   (comma list of the tenant's mail domains)
#   jsoncache.json         -> db 0 JSONCACHE-<tenant> (the tenant's configuration, gzip JSON as
#                             StackExchangeRedisExtensions.JSONGetCompressed reads it)
#   usercache/<addr>.json  -> db 1 hash <tenant>-UserCache, field <addr> (gzip JSON of a directory user;
#                             user-cache mode tenants only)
# The sample tenants' Redis (SMTPDeployment.RedisConnection in the sample database) is 127.0.0.1:6379.
set -e
cd "$(dirname "$0")/../LocalSignatures/data"
R="redis-cli -h 127.0.0.1 -p 6379"
for dir in */; do
	tenant=${dir%/}
	[ -f "$tenant/domains.txt" ] || continue
	$R -n 0 SET "DOMAINS-$tenant" "$(tr -d '\r\n' < "$tenant/domains.txt")" > /dev/null
	gzip -nc "$tenant/jsoncache.json" | $R -n 0 -x SET "JSONCACHE-$tenant" > /dev/null
	$R -n 1 DEL "$tenant-UserCache" > /dev/null
	for user in "$tenant"/usercache/*.json; do
		[ -f "$user" ] || continue
		addr=$(basename "$user" .json)
		gzip -nc "$user" | $R -n 1 -x HSET "$tenant-UserCache" "$addr" > /dev/null
	done
	echo "seeded Redis keys of tenant $tenant"
done
