#!/usr/bin/env bash
# Stand-in for SQL Server: starts PostgreSQL 15 (installing it when missing), loads seed.sql once,
# builds and starts the TDS front on 127.0.0.1:1433 with its output in serwer.log, and returns once
# the port answers. The ids of the processes it started are appended to uruchomione.pid.
set -euo pipefail
cd "$(dirname "$0")"

if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main

# The server counts as running only when it answers: a copy of a machine taken while it ran keeps its
# lock files, and the process id in them may belong to another process now.
if ! pg_isready -q; then
    pid_serwera=$(head -n 1 /var/lib/postgresql/15/main/postmaster.pid 2>/dev/null || true)
    if [ "$(ps -o comm= -p "${pid_serwera:-0}" || true)" != postgres ]; then
        rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/.s.PGSQL.5432.lock
    fi
    pg_ctlcluster 15 main start
    pg_ctlcluster 15 main status | grep -o 'PID: [0-9]*' | cut -d' ' -f2 >> uruchomione.pid
fi

if [ -z "$(runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'firma_demo'")" ]; then
    runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -f - < seed.sql
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    dotnet build SerwerSql.csproj -c Release -v q -nologo
    nohup dotnet bin/Release/net10.0/SerwerSql.dll > serwer.log 2>&1 < /dev/null &
    echo $! >> uruchomione.pid
    for i in $(seq 1 60); do
        (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && exit 0
        sleep 0.5
    done
    echo "Serwer TDS nie odpowiada na porcie 1433, zobacz stubs/SerwerSql/serwer.log" >&2
    exit 1
fi
