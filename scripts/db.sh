#!/usr/bin/env bash
# Starts MariaDB (the stand-in for SQL Server) on 127.0.0.1:3306 if it is not running, then
# (re)creates the two databases, the user, and loads the schema and sample data:
#   selsario_config   configuration database of the engine (Exchange mode): SELSARIO.MailSignature/sql
#   selsario_central  central database of the web app (multi-tenant mode): LocalSignatures/sql
#   user selsario / password selsario-dev, from 127.0.0.1 and localhost
# Connection strings (MySqlConnector syntax, used by the SqlClient stand-in):
#   Server=127.0.0.1;Port=3306;Database=selsario_central;User ID=selsario;Password=selsario-dev
#   Server=127.0.0.1;Port=3306;Database=selsario_config;User ID=selsario;Password=selsario-dev
# Installs nothing (mariadb-server comes from the project's apt-get). Re-runnable: the databases
# are dropped and loaded again each time. Needs root (or a login as MariaDB's root over its socket).
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
DB_USER=selsario
DB_PASSWORD=selsario-dev
LOG=/tmp/mariadb.log

# One run at a time (each one drops and reloads the databases).
exec 9>/tmp/selsario-db.lock
flock 9

# Exit status 0 whenever the server answers, even when the login is refused.
ping_db() { mariadb-admin --protocol=tcp -h 127.0.0.1 -P 3306 -u "$DB_USER" ping >/dev/null 2>&1; }

if ! ping_db; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld 2>/dev/null || true
    if [ ! -d /var/lib/mysql/mysql ]; then
        mariadb-install-db --user=mysql --datadir=/var/lib/mysql >"$LOG" 2>&1
    fi
    # Table names case-insensitive, as in SQL Server.
    setsid nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 \
        --lower-case-table-names=1 >>"$LOG" 2>&1 < /dev/null 9>&- &
    for i in $(seq 1 60); do
        ping_db && break
        sleep 1
    done
    ping_db || { echo "db.sh: MariaDB did not start, see $LOG" >&2; exit 1; }
fi

# MariaDB's root logs in over the local socket (unix_socket authentication).
for i in $(seq 1 30); do
    mariadb -u root -e "select 1" >/dev/null 2>&1 && break
    sleep 1
done
SQL="mariadb -u root"

$SQL <<SQLEOF
DROP DATABASE IF EXISTS selsario_config;
DROP DATABASE IF EXISTS selsario_central;
CREATE DATABASE selsario_config CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE DATABASE selsario_central CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
ALTER USER '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASSWORD';
ALTER USER '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL PRIVILEGES ON selsario_config.* TO '$DB_USER'@'127.0.0.1', '$DB_USER'@'localhost';
GRANT ALL PRIVILEGES ON selsario_central.* TO '$DB_USER'@'127.0.0.1', '$DB_USER'@'localhost';
FLUSH PRIVILEGES;
SQLEOF

$SQL selsario_config < "$ROOT/SELSARIO.MailSignature/sql/config_schema.sql"
$SQL selsario_config < "$ROOT/SELSARIO.MailSignature/sql/config_sample.sql"
$SQL selsario_central < "$ROOT/LocalSignatures/sql/central_schema.sql"
$SQL selsario_central < "$ROOT/LocalSignatures/sql/central_sample.sql"

mariadb --protocol=tcp -h 127.0.0.1 -P 3306 -u "$DB_USER" -p"$DB_PASSWORD" selsario_central -e "select count(*) from signaturecustomers" >/dev/null
echo "db.sh: MariaDB on 127.0.0.1:3306, databases selsario_config and selsario_central loaded (user $DB_USER)"
