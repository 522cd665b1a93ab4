#!/usr/bin/env bash
# Starts or stops what the tests and examples need: MariaDB (127.0.0.1:3306, user backend /
# password backend, scratch datadir under .run/) and the stand-ins in stubs/.
#   scripts/services.sh start   (after dotnet build BackEnd.sln)
#   scripts/services.sh stop    stops only what start started
# A MariaDB already answering on 127.0.0.1:3306 is used as it is and left running.
set -u
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
mkdir -p "$RUN"
DB_PORT=3306

db_up() { mariadb --protocol=tcp -h 127.0.0.1 -P $DB_PORT -uroot -e 'select 1' >/dev/null 2>&1 ||
          mariadb --protocol=tcp -h 127.0.0.1 -P $DB_PORT -ubackend -pbackend -e 'select 1' >/dev/null 2>&1; }

wait_port() { # name, port: until the process we started listens there (60 s); if it died or doesn't, its log
    local pid ino; pid=$(cat "$RUN/$1.pid")
    for i in $(seq 60); do
        kill -0 "$pid" 2>/dev/null || break
        ino=$(awk -v p=":$(printf %04X "$2")" '$4 == "0A" && substr($2, length($2) - 4) == p { print "socket:\\[" $10 "\\]" }' /proc/net/tcp /proc/net/tcp6 | paste -sd'|')
        [ -n "$ino" ] && ls -l "/proc/$pid/fd" 2>/dev/null | grep -qE "$ino" && return 0
        sleep 1
    done
    cat "$RUN/$1.log"; return 1
}

start_bg() { # name, command...
    local name=$1; shift
    "$@" >"$RUN/$name.log" 2>&1 &
    echo $! >"$RUN/$name.pid"
}

start() {
    if ! db_up; then
        rm -rf "$RUN/db"; mkdir -p "$RUN/db"
        mariadb-install-db --user=root --datadir="$RUN/db/data" --auth-root-authentication-method=normal \
            --skip-test-db >"$RUN/db-install.log" 2>&1 || { cat "$RUN/db-install.log"; exit 1; }
        start_bg mariadb mariadbd --no-defaults --user=root --datadir="$RUN/db/data" --socket="$RUN/db/sock" \
            --pid-file="$RUN/db/pid" --bind-address=127.0.0.1 --port=$DB_PORT
        for i in $(seq 60); do db_up && break; sleep 1; done
        db_up || { cat "$RUN/mariadb.log"; exit 1; }
        mariadb -S "$RUN/db/sock" -uroot -e "CREATE USER IF NOT EXISTS 'backend'@'%' IDENTIFIED BY 'backend';
            GRANT ALL PRIVILEGES ON *.* TO 'backend'@'%' WITH GRANT OPTION; FLUSH PRIVILEGES;"
    fi
    # stand-ins
    start_bg queryserver mono "$ROOT/stubs/QueryServer/bin/Debug/net48/QueryServer.exe" "$ROOT/006_MySqlClient/xQueryClient.xml"
    wait_port queryserver 10010 || exit 1
    start_bg portalpeers dotnet "$ROOT/stubs/PortalPeers/bin/Debug/net10.0/PortalPeers.dll" 5080
    wait_port portalpeers 5080 || exit 1
}

stop() {
    for f in "$RUN"/*.pid; do
        [ -e "$f" ] || continue
        kill "$(cat "$f")" 2>/dev/null; rm -f "$f"
    done
    sleep 1
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop"; exit 2 ;;
esac
