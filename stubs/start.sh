#!/bin/sh
# Starts the exe as a user would, under Xvfb, with the stand-ins: a fresh home (XDG_CONFIG_HOME)
# trusting the test CA, stubs/server.py for every host, and http_proxy pointing at it. The exe runs
# from a copy in the same temporary folder, since an update replaces it.
# OFFER_VERSION and OFFER_EXE make the server offer that exe as an update of that version.
# Usage: stubs/start.sh [arguments for the launcher]
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
for p in src stubs/javaw; do
  dotnet build -v q -nologo "$root/$p" > "$tmp/build.log" || { cat "$tmp/build.log"; exit 1; }
done
mkdir "$tmp/app" && cp "$root/src/bin/Debug/net48/Landaren.exe" "$tmp/app/"
sh "$root/stubs/trust.sh" "$tmp/certs" "$tmp/config"
python3 "$root/stubs/server.py" --runtime "$root/stubs/runtime" --certs "$tmp/certs" \
  ${OFFER_VERSION:+--offer-version "$OFFER_VERSION" --offer-exe "$OFFER_EXE"} > "$tmp/port" 2>"$tmp/server.log" &
server=$!
trap 'kill $server' EXIT
while [ ! -s "$tmp/port" ]; do sleep 0.1; done
echo "exe: $tmp/app/Landaren.exe, home: $tmp/config/.landaren" >&2
# The exe returns once javaw is started; cat waits for the launcher's output to end.
{ XDG_CONFIG_HOME=$tmp/config MONO_IOMAP=all http_proxy=http://127.0.0.1:$(cat "$tmp/port") \
  xvfb-run -a mono "$tmp/app/Landaren.exe" "$@" && echo "exit code: 0" >&2 || echo "exit code: $?" >&2; } | cat
