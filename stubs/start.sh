#!/usr/bin/env bash
# Starts the stand-in publisher API and CDN on port $PORT (8470) with the sample publication, or
# with the folder given first, and the program pointed at it; further arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
folder=$(realpath "${1:-stubs/sample}")
port=${PORT:-8470}

dotnet build stubs/StubServer >/dev/null
mono stubs/StubServer/bin/Debug/net48/StubServer.exe "$port" "$folder" &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.5; done

export EVVOMEX_ADMIN_URL="http://127.0.0.1:$port/" EVVOMEX_CDN_URL="http://127.0.0.1:$port/"
if [ -n "${DISPLAY:-}" ]; then
    mono src/bin/Debug/net48/EvvoMex.Win.exe "${@:2}"
else
    xvfb-run -a mono src/bin/Debug/net48/EvvoMex.Win.exe "${@:2}"
fi
