#!/bin/bash
# Starts, on 127.0.0.1, every service the tests and the web app need: Redis, MariaDB (schema and sample
# data), and the stand-ins in stubs/ for the LDAP domain controller and for Azure AD Graph and its sign-in.
set -e
cd "$(dirname "$0")/.."
if ! redis-cli -h 127.0.0.1 ping >/dev/null 2>&1; then
	redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save "" --appendonly no
	for i in $(seq 50); do redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 && break; sleep 0.2; done
fi
bash scripts/db.sh
bash stubs/ldap/start.sh
bash stubs/graph/start.sh
