#!/usr/bin/env bash
# Builds the service, starts the alarm server stand-in, the ASP.NET FastCGI host and nginx,
# prints the service's URL and ends what it started on Ctrl-C.
set -e
cd "$(dirname "$0")"
root=$(pwd)
dotnet build -nologo -v q
mkdir -p .run
pids=()
stop() {
    kill "${pids[@]}" 2>/dev/null || true
    wait
}
trap 'stop; exit 0' INT TERM
mono stubs/AlarmServer/bin/AlarmServer.exe 58658 stubs/AlarmServer/AlarmServer.ini &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 &
pids+=($!)
nginx -p "$root/" -e .run/error.log -c host/nginx.conf &
pids+=($!)
echo "NimbusWS: http://127.0.0.1:8080/NimbusWS.asmx"
wait
