#!/bin/bash
# Starts MariaDB with the schema, then the site under fastcgi-mono-server4 behind nginx on
# http://127.0.0.1:${AMS_PORT:-8080}. With --wait it stays until stopped (Ctrl-C), then stops what it started.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${AMS_PORT:-8080}"
fcgi="${FCGI_PORT:-9000}"
run="$root/run/$port"
mkdir -p "$run"

if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql < "$root/src/App_Data/schema.sql"

[ -f "$root/src/bin/AmsServer.dll" ] || dotnet build "$root/src/AmsServer.csproj" -nologo -v q

"$root/scripts/stop.sh" >/dev/null 2>&1 || true
sed -e "s#@RUN@#$run#g" -e "s#@PORT@#$port#g" -e "s#@FCGI@#$fcgi#g" -e "s#@SRC@#$root/src#g" \
    "$root/scripts/nginx.conf" > "$run/nginx.conf"
# The site runs in its own folder: uploads go to src/upload/temp (the current folder) and src/upload/file.
cd "$root/src"
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fcgi \
    > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"

# The first request makes Mono load the site, which takes several seconds.
for i in $(seq 120); do
    code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/api/none" || true)
    [ "$code" != "000" ] && [ "$code" != "502" ] && [ "$code" != "504" ] && break
    sleep 1
done
echo "AmsServer on http://127.0.0.1:$port"
if [ "$1" = "--wait" ]; then
    trap '"$root/scripts/stop.sh"; exit 0' INT TERM
    while true; do sleep 3600 & wait $!; done
fi
