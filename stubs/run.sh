#!/usr/bin/env bash
# Runs RuntimeTool here on the Windows stand-ins: builds src into stubs/out, lays stubs/alllibs beside
# it, serves stubs/www on 127.0.0.1:8765 and keeps the registry in stubs/out/registry.reg between runs.
# Usage: stubs/run.sh [--reset] [install [NAME...]]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
out="$stubs/out"
mkdir -p "$out"
if [ "${1:-}" = --reset ]; then
    cp "$stubs/registry.reg" "$out/registry.reg"
    shift
fi
[ -f "$out/registry.reg" ] || cp "$stubs/registry.reg" "$out/registry.reg"
if ! log=$(dotnet build "$stubs/../src" -o "$out" -nologo 2>&1); then
    echo "$log" >&2
    exit 1
fi
rm -rf "$out/alllibs"
cp -r "$stubs/alllibs" "$out/alllibs"

python3 -m http.server 8765 --bind 127.0.0.1 --directory "$stubs/www" >/dev/null 2>&1 &
server=$!
trap 'kill "$server" 2>/dev/null || true' EXIT
for _ in $(seq 50); do
    (: </dev/tcp/127.0.0.1/8765) 2>/dev/null && break
    sleep 0.1
done

export PATH="$stubs:$PATH" RUNTIMETOOL_REGISTRY="$out/registry.reg"
"$out/RuntimeTool" "$@"
