#!/bin/bash
# The README's start command for the web app (LocalSignatures):
#   bash scripts/start.sh        installs what is missing, builds the app, starts the services
#                                (scripts/services.sh), seeds each sample tenant's Redis keys
#                                (scripts/seed-redis.sh), serves the app with Debian's mono-fastcgi-server4
#                                behind nginx on 127.0.0.1 and prints the address. Does nothing if it is up.
#   bash scripts/start.sh stop   unloads the app first (so MvcApplication.Application_End runs), then stops
#                                the FastCGI server and nginx.
# Environment: WEB_PORT (default 8480; FastCGI listens on WEB_PORT+1000), WEB_SITE (the site folder,
# default LocalSignatures), WEB_NO_BUILD=1 (skip install, build, services and seeding).
# Run files and logs: /tmp/localsignatures-<port>/ (fastcgi.log holds the app's log).
set -e
cd "$(dirname "$0")/.."
PORT=${WEB_PORT:-8480}
FCGI_PORT=$((PORT + 1000))
SITE=$(cd "${WEB_SITE:-LocalSignatures}" && pwd)
RUN=/tmp/localsignatures-$PORT
URL=http://127.0.0.1:$PORT/

# alive fastcgi|nginx: the process recorded in <run folder>/<name>.pid is still that server.
alive() { [ -f "$RUN/$1.pid" ] && grep -qa "$1" "/proc/$(cat "$RUN/$1.pid" 2>/dev/null)/cmdline" 2>/dev/null; }

stop_pid() {
	alive "$1" && kill "-$2" "$(cat "$RUN/$1.pid" 2>/dev/null)" 2>/dev/null || true
	for i in $(seq 50); do alive "$1" || break; sleep 0.2; done
	rm -f "$RUN/$1.pid"
}

if [ "$1" = "stop" ]; then
	if alive fastcgi; then
		# A changed Web.config makes ASP.NET unload the app, which runs Application_End.
		ENDS=$(grep -c "Application End completed" "$RUN/fastcgi.log" || true)
		if grep -q "Application Start" "$RUN/fastcgi.log"; then
			touch "$SITE/Web.config"
			for i in $(seq 75); do
				[ "$(grep -c "Application End completed" "$RUN/fastcgi.log" || true)" -gt "$ENDS" ] && break
				sleep 0.2
			done
		fi
	fi
	stop_pid nginx QUIT
	stop_pid fastcgi TERM
	echo "LocalSignatures stopped ($URL)"
	exit 0
fi

if alive fastcgi && alive nginx && curl -sf -o /dev/null "$URL"; then
	echo "LocalSignatures is already serving at $URL"
	exit 0
fi

if [ "$WEB_NO_BUILD" != "1" ]; then
	bash scripts/install.sh
	dotnet build LocalSignatures/LocalSignatures.csproj -nologo -v q
	bash scripts/services.sh
	bash scripts/seed-redis.sh
fi

stop_pid nginx QUIT
stop_pid fastcgi TERM
mkdir -p "$RUN/nginx-tmp"
sed -e "s#@WEB_PORT@#$PORT#; s#@FCGI_PORT@#$FCGI_PORT#; s#@SITE@#$SITE#" scripts/nginx-web.conf > "$RUN/nginx.conf"

# The app's working folder is the run folder (the library writes a copy of each tenant cache it reads
# into the working folder).
(cd "$RUN" && exec setsid fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:$FCGI_PORT \
	< /dev/null > "$RUN/fastcgi.log" 2>&1) &
echo $! > "$RUN/fastcgi.pid"
(exec setsid nginx -p "$RUN/" -c "$RUN/nginx.conf" < /dev/null > "$RUN/nginx.out" 2>&1) &
echo $! > "$RUN/nginx.pid"

# The first request starts the app (MvcApplication.Application_Start builds the signature cache).
for i in $(seq 300); do
	curl -sf -o /dev/null "$URL" && break
	if ! alive fastcgi || ! alive nginx || [ "$i" = 300 ]; then
		echo "LocalSignatures did not start; last lines of $RUN/fastcgi.log and nginx-error.log:" >&2
		tail -n 30 "$RUN/fastcgi.log" "$RUN/nginx-error.log" >&2 || true
		exit 1
	fi
	sleep 0.5
done
echo "LocalSignatures is serving at $URL (log: $RUN/fastcgi.log; stop: bash scripts/start.sh stop)"
