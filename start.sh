#!/usr/bin/env bash
# Builds and starts the SQL Server stand-in, fastcgi-mono-server4 and nginx; then waits, or runs its arguments
# against the site and stops what it started: ./start.sh dotnet test tests
set -e
cd "$(dirname "$0")"
mkdir -p run
dotnet build src -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 stub.db > run/stub.log 2>&1 &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:9000 > run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$PWD/" -c nginx.conf -e run/nginx-error.log > run/nginx.log 2>&1 &
pids+=($!)
for i in $(seq 120); do
  case $(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/) in
    000|502|503|504) sleep 1 ;;
    *) break ;;
  esac
  if [ "$i" = 120 ]; then echo "the site did not answer within 120 seconds; see run/" >&2; exit 1; fi
done
echo "serving http://127.0.0.1:8080/"
if [ $# = 0 ]; then
  wait
else
  "$@"
fi
