#!/usr/bin/env bash
# ./run.sh install | start | test | stop
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
src=$top/src
run=/tmp/belsatix

install() {
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel mono-fastcgi-server4 nginx-light postgresql >/dev/null
    command -v maildev >/dev/null || npm install -g --silent maildev@3.0.0
}

stop() {
    [ -f $run/nginx.pid ] && nginx -c $run/nginx.conf -s stop 2>/dev/null || true
    for name in fastcgi maildev; do
        [ -f $run/$name.pid ] && kill "$(cat $run/$name.pid)" 2>/dev/null || true
        rm -f $run/$name.pid
    done
    sleep 1
}

start() {
    stop
    mkdir -p $run
    dotnet build "$src/BelsaTix.csproj" -nologo -v q
    # PostgreSQL stands in for SQL Server; the database is made anew from the site's SQL file.
    service postgresql start >/dev/null
    su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'belsatix'\"" | grep -q 1 ||
        su postgres -c "psql -qc \"CREATE ROLE belsatix LOGIN PASSWORD 'belsatix'\""
    su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'belsatix'\"" | grep -q 1 ||
        su postgres -c "psql -qc \"CREATE DATABASE belsatix OWNER belsatix ENCODING 'UTF8' LC_COLLATE 'C.UTF-8' LC_CTYPE 'C.UTF-8' TEMPLATE template0\""
    PGPASSWORD=belsatix psql -h 127.0.0.1 -U belsatix -d belsatix -q -v ON_ERROR_STOP=1 -f "$src/App_Data/BelsaTix.sql"
    # maildev stands in for the mail server, with the user and password of Web.config.
    nohup maildev --smtp 1025 --web 1080 --ip 127.0.0.1 --incoming-user belsatix --incoming-pass belsatix >$run/maildev.log 2>&1 &
    echo $! >$run/maildev.pid
    # fastcgi-mono-server4 behind nginx stands in for IIS.
    nohup fastcgi-mono-server4 /applications=/:"$src" /socket=tcp:127.0.0.1:9000 >$run/fastcgi.log 2>&1 &
    echo $! >$run/fastcgi.pid
    sed "s|@SRC@|$src|; s|@RUN@|$run|g" "$top/stubs/nginx.conf" >$run/nginx.conf
    nginx -c $run/nginx.conf
    for i in $(seq 1 120); do
        curl -sf -o /dev/null http://127.0.0.1:8080/Admin/login && curl -sf -o /dev/null http://127.0.0.1:1080/api/email && break
        sleep 1
    done
    echo "The site answers on http://127.0.0.1:8080/Admin/login; maildev shows the mail on http://127.0.0.1:1080"
}

test() {
    start
    dotnet test "$top/tests/BelsaTix.Tests.csproj" -nologo
}

"$@"
