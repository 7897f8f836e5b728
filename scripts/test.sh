#!/usr/bin/env bash
# Builds the program and runs every test under Xvfb; starts the project's own MariaDB
# (scripts/mariadb.sh) unless MYSQL_HOST names a server already. Extra arguments go to dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
[ -n "${MYSQL_HOST:-}" ] || eval "$(scripts/mariadb.sh)"
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$(mktemp -d)}"
xvfb-run -a -s "-screen 0 1400x900x24" dotnet test tests/MySQLFront.Tests "$@"
