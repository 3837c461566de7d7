#!/usr/bin/env bash
# Builds both projects, then drives the real service under mono-service with the GalnoRiaServer stand-in: one check a job.
set -u
cd "$(dirname "$0")/.."
out=$PWD/src/AldaVo/bin/Debug/net48
log=/usr/share/GalnoRia/service.log
lock=$(mktemp -u) svc= started= passed=0 failed=0
dotnet build -v q src/AldaVo >/dev/null && dotnet build -v q stubs/GalnoRiaServer -o "$out" >/dev/null || exit 1

within() { for _ in $(seq 30); do "$@" 2>/dev/null && return; sleep 1; done; false; }
check() { if within "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
server() { pgrep -P "$svc"; }
start() { mono-service -d:"$out" -l:"$lock" AldaVo.exe && within test -s "$lock" && svc=$(cat "$lock"); }
stop() { last=$(server); started="$started $last"; kill -TERM "$svc"; within eval '! kill -0 "$svc"' || kill -KILL "$svc"; }
cleanup() { kill -KILL $started $(server) $svc 2>/dev/null; rm -f "$lock"; }
trap cleanup EXIT

rm -rf "${log%/*}"
start
check "start: stand-in's stdout and stderr lines are in service.log" \
  eval 'grep -q "GalnoRiaServer pid [0-9]* in $out$" "$log" && grep -q "GalnoRiaServer stderr line" "$log"'
first=$(server)
kill -KILL "$first"
check "restart: a new server runs after the old one is killed" eval 'server | grep -vqx "$first"'
second=$(server)
mv "$out/GalnoRiaServer.exe" "$out/away.exe" && kill -KILL "$second" && sleep 11 && mv "$out/away.exe" "$out/GalnoRiaServer.exe"
check "restart: a failed relaunch is tried again" eval 'server | grep -vqx "$second"'
stop
check "stop: the last server process is gone" eval '! kill -0 "$last"'

truncate -s 6M "$log"
start
check "rotate: a service.log over 5 MB is started afresh" \
  eval '[ $(stat -c %s "$log") -lt 1000 ] && grep -q "GalnoRiaServer pid" "$log"'
stop

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
