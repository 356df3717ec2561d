#!/usr/bin/env bash
# Runs the command it is given against a throwaway PostgreSQL cluster on 127.0.0.1, with its
# connection string in CATALOGUE_CONNECTION_STRING. Installs Debian's postgresql when initdb is
# missing; the server runs as the postgres user, since it refuses root.
set -euo pipefail

if [ "$#" -eq 0 ]; then
    echo "usage: $0 command [args...]" >&2
    exit 2
fi

bindir=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$bindir" ] || [ ! -x "$bindir/initdb" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q postgresql
    bindir=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi

run_as_postgres() {
    if [ "$(id -u)" -eq 0 ]; then
        runuser -u postgres -- "$@"
    else
        "$@"
    fi
}

cluster=$(mktemp -d /tmp/catalogue-pg.XXXXXX)
chmod 755 "$cluster"
[ "$(id -u)" -eq 0 ] && chown postgres: "$cluster"
# A port that nothing on 127.0.0.1 answers on.
port=$((20000 + RANDOM % 40000))
while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
    port=$((20000 + RANDOM % 40000))
done

cleanup() {
    run_as_postgres "$bindir/pg_ctl" -D "$cluster/data" -m fast -w stop >/dev/null 2>&1 || true
    rm -rf "$cluster"
}
trap cleanup EXIT

run_as_postgres "$bindir/initdb" -D "$cluster/data" -U postgres -A trust -E UTF8 --no-locale >/dev/null
run_as_postgres "$bindir/pg_ctl" -D "$cluster/data" -l "$cluster/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k $cluster -c timezone=UTC" start >/dev/null
run_as_postgres "$bindir/createdb" -h 127.0.0.1 -p "$port" -U postgres catalogue

export CATALOGUE_CONNECTION_STRING="Host=127.0.0.1;Port=$port;Username=postgres;Database=catalogue"
"$@"
