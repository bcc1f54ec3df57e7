#!/bin/bash
# Starts the LDAP stand-in for the Active Directory domain controller (server.js, data.json) on 127.0.0.1:389
# in the background, log in /tmp/ldap-standin.log; does nothing if it already answers.
set -e
cd "$(dirname "$0")"
PORT="${LDAP_PORT:-389}"
answers() { node -e "require('net').connect($PORT,'127.0.0.1').on('connect',()=>process.exit(0)).on('error',()=>process.exit(1))"; }
if answers; then exit 0; fi
if [ ! -d node_modules/ldapjs ]; then npm ci --no-audit --no-fund >/tmp/ldap-standin-npm.log 2>&1 || { cat /tmp/ldap-standin-npm.log; exit 1; }; fi
LDAP_PORT="$PORT" setsid nohup node server.js >/tmp/ldap-standin.log 2>&1 < /dev/null &
for i in $(seq 50); do answers && exit 0; sleep 0.2; done
echo "LDAP stand-in did not start:"; cat /tmp/ldap-standin.log; exit 1
