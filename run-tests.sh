#!/usr/bin/env bash
# Installs what is needed, builds, starts the SQL Server stand-in and PostgreSQL, runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
need=""
for package in mono-complete xvfb xauth postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build SuperBulkCopy.slnx -nologo -v q

export SBCP_SQL_PORT=${SBCP_SQL_PORT:-14330} SBCP_PG_PORT=${SBCP_PG_PORT:-54329}
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll "$SBCP_SQL_PORT" & standin=$!
pgdir=$(mktemp -d)
chown postgres "$pgdir"
su postgres -c "$(ls -d /usr/lib/postgresql/*/bin | tail -1)/initdb -D $pgdir/data -A trust" >/dev/null
su postgres -c "$(ls -d /usr/lib/postgresql/*/bin | tail -1)/pg_ctl -D $pgdir/data -l $pgdir/log -w start -o '-p $SBCP_PG_PORT -k $pgdir -c listen_addresses=127.0.0.1'" >/dev/null
trap 'kill $standin; su postgres -c "$(ls -d /usr/lib/postgresql/*/bin | tail -1)/pg_ctl -D $pgdir/data -m fast stop" >/dev/null' EXIT
for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$SBCP_SQL_PORT") 2>/dev/null && break
    sleep 0.2
done

# One test at a time: Mono's Windows Forms and libgdiplus (pango) crash when two threads draw at once.
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none
