#!/usr/bin/env bash
# Builds the program and its tests, starts the stand-in site (stubs/server.py) and runs every test
# under Xvfb with the program pointed at it.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${STUB_PORT:-8089}
dotnet build tests/TrainTimeTable.Tests
python3 stubs/server.py "$port" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
http_proxy=http://127.0.0.1:$port MONO_IOMAP=all xvfb-run -a dotnet test tests/TrainTimeTable.Tests --no-build
