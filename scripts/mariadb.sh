#!/usr/bin/env bash
# Starts a private MariaDB for the tests on 127.0.0.1 with a data folder of its own
# (default /tmp/mysqlfront-mariadb, port 3307) and an account root@'%' with a password.
# Prints the MYSQL_* settings that the tests read; `eval "$(scripts/mariadb.sh)"` takes them over.
set -euo pipefail
dir=${MARIADB_DIR:-/tmp/mysqlfront-mariadb}
port=${MYSQL_PORT:-3307}
password=${MYSQL_PASSWORD:-mysqlfront}
ping() { mariadb --no-defaults --protocol=tcp -h127.0.0.1 -P"$port" -uroot -p"$password" -e "SELECT 1" >/dev/null 2>&1; }
if ! ping; then
  mkdir -p "$dir"
  if [ ! -d "$dir/data/mysql" ]; then
    mariadb-install-db --no-defaults --datadir="$dir/data" --user=root --auth-root-authentication-method=normal >"$dir/install.log" 2>&1
  fi
  mariadbd --no-defaults --datadir="$dir/data" --bind-address=127.0.0.1 --port="$port" --socket="$dir/mysqld.sock" \
    --pid-file="$dir/mysqld.pid" --user=root --skip-name-resolve --log-error="$dir/error.log" --plugin-load-add=auth_ed25519 >/dev/null 2>&1 &
  for _ in $(seq 60); do
    mariadb-admin --no-defaults --socket="$dir/mysqld.sock" -uroot ping >/dev/null 2>&1 && break
    ping && break
    sleep 0.5
  done
  mariadb --no-defaults --socket="$dir/mysqld.sock" -uroot -e "
    DROP USER IF EXISTS 'root'@'127.0.0.1', 'root'@'::1', ''@'localhost';
    CREATE USER IF NOT EXISTS 'root'@'%' IDENTIFIED BY '$password';
    GRANT ALL PRIVILEGES ON *.* TO 'root'@'%' WITH GRANT OPTION;" 2>/dev/null || true
  ping || { echo "MariaDB did not start, see $dir/error.log" >&2; exit 1; }
fi
echo "export MYSQL_HOST=127.0.0.1 MYSQL_PORT=$port MYSQL_USER=root MYSQL_PASSWORD=$password"
