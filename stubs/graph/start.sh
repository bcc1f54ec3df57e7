#!/bin/bash
# Starts the Azure AD Graph stand-in (http://127.0.0.1:5180/) and the Azure AD sign-in stand-in
# (https://127.0.0.1:5443/) in the background, logs in /tmp/graph-standin.log. Idempotent.
# The sign-in stand-in's certificate is issued by a local CA made here with openssl; that CA is added to
# Mono's trust store (machine store when run as root, else the user's store) with cert-sync.
set -e
cd "$(dirname "$0")"
GRAPH_PORT=5180
LOGIN_PORT=5443
TLS=/tmp/graph-standin-tls
LOG=/tmp/graph-standin.log

answers() {
	curl -s -o /dev/null --max-time 2 "http://127.0.0.1:$GRAPH_PORT/" &&
	curl -s -o /dev/null --max-time 2 --cacert "$TLS/ca.crt" "https://127.0.0.1:$LOGIN_PORT/"
}

mkdir -p "$TLS" && chmod 700 "$TLS"
if [ ! -s "$TLS/server.crt" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SELSARIO stand-in local CA $(date +%s)" \
		-addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
		-keyout "$TLS/ca.key" -out "$TLS/ca.crt" 2>/dev/null
	openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout "$TLS/server.key" -out "$TLS/server.csr" 2>/dev/null
	printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > "$TLS/server.ext"
	openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.crt" -CAkey "$TLS/ca.key" -CAcreateserial -days 825 \
		-extfile "$TLS/server.ext" -out "$TLS/server.crt" 2>/dev/null
fi

# Mono trusts the CA once cert-sync has imported it; cert-sync drops certificates missing from the bundle
# it is given, so it gets the system bundle plus this CA (a CA already present is left as it is).
cat /etc/ssl/certs/ca-certificates.crt "$TLS/ca.crt" > "$TLS/bundle.crt"
if [ "$(id -u)" = 0 ]; then cert-sync --quiet "$TLS/bundle.crt"; else cert-sync --quiet --user "$TLS/bundle.crt"; fi

if answers; then exit 0; fi
setsid nohup node server.js data.json $GRAPH_PORT $LOGIN_PORT "$TLS/server.key" "$TLS/server.crt" >>"$LOG" 2>&1 < /dev/null &
echo $! > /tmp/graph-standin.pid
for i in $(seq 50); do
	if answers; then exit 0; fi
	sleep 0.2
done
echo "graph stand-ins did not start, see $LOG" >&2
exit 1
