#!/usr/bin/env bash
# Installs what ValnoLin needs (Mono, the Firebird 3 server), starts Firebird and the stand-ins in
# stubs/, creates the databases (valnolin.fdb for config.env, valnolin-test.fdb for the tests)
# from src/schema.sql, and builds. Safe to run again: it only does what is not done yet.
set -euo pipefail
cd "$(dirname "$0")"
DATA=/var/lib/firebird/3.0/data
PASSWORD=$(sed -n 's/^Password1=//p' src/config.env)

listening() { (exec 3<>"/dev/tcp/localhost/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "porta $1 não respondeu" >&2; exit 1; }

if ! command -v mono-service >/dev/null || ! command -v isql-fb >/dev/null; then
    debconf-set-selections <<DEBCONF
firebird3.0-server shared/firebird/enabled boolean true
firebird3.0-server shared/firebird/sysdba_password/first_install password $PASSWORD
firebird3.0-server shared/firebird/sysdba_password/new_password password $PASSWORD
DEBCONF
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete firebird3.0-server
fi

if ! listening 3050; then
    install -d -o firebird -g firebird /run/firebird3.0
    su -s /bin/sh firebird -c "/usr/sbin/fbguard -daemon -forever"
    wait_for 3050
fi

for db in valnolin valnolin-test; do
    if [ ! -f "$DATA/$db.fdb" ]; then
        echo "CREATE DATABASE 'localhost:$DATA/$db.fdb';" | isql-fb -q -user SYSDBA -password "$PASSWORD"
        isql-fb -q -user SYSDBA -password "$PASSWORD" -i src/schema.sql "localhost:$DATA/$db.fdb"
    fi
done

if ! listening 5080; then
    nohup python3 stubs/servers.py /var/lib/valnolin 5080 5081 "$(sed -n 's/^KeyFcm=//p' src/config.env)" >/dev/null 2>&1 &
    wait_for 5080
fi

dotnet build -v q -nologo tests/ValnoLin.Tests
