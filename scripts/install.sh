#!/bin/bash
# Installs the Debian packages that the build, the tests and the start need (skips those already there).
set -e
PKGS="mono-complete mono-mcs mariadb-server redis-server nginx-light mono-fastcgi-server4 openssl"
MISSING=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || MISSING="$MISSING $p"; done
if [ -n "$MISSING" ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update
	apt-get install -y $MISSING
fi
