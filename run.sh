#!/usr/bin/env bash
# Builds, starts Azurite and the stand-in server (stubs/), runs the tests (./run.sh test) or the example
# (./run.sh example) with a HOME of their own (Mono keeps the registry under HOME/.mono/registry), then stops
# what it started.
set -euo pipefail
cd "$(dirname "$0")"
[ -x stubs/node_modules/.bin/azurite-table ] || (cd stubs && npm ci --no-audit --no-fund)
dotnet build stubs/CloudStandIn -nologo -v q -clp:ErrorsOnly
case "${1:-}" in
  test) dotnet build tests -nologo -v q -clp:ErrorsOnly; run=(dotnet test tests --no-build "${@:2}") ;;
  example) dotnet build example -nologo -v q -clp:ErrorsOnly; run=(mono example/bin/Debug/net48/Example.exe) ;;
  *) echo "usage: ./run.sh test|example" >&2; exit 2 ;;
esac

work=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; rm -rf "$work"' EXIT
wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.2; done; echo "port $1 did not open" >&2; exit 1; }

stubs/node_modules/.bin/azurite-table --tableHost 127.0.0.1 --tablePort 10002 --inMemoryPersistence --silent &
pids+=($!)
wait_port 10002
export OUTBOX="$work/outbox" STANDIN="$PWD/stubs/CloudStandIn/bin/Debug/net48/CloudStandIn.exe"
mono "$STANDIN" --port 8642 --outbox "$OUTBOX" &
pids+=($!)
wait_port 8642

mkdir "$work/home"
export DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
HOME="$work/home" "${run[@]}"
if [ "$1" = example ]; then
  for mail in "$OUTBOX"/*; do printf '\nOutbox %s:\n' "${mail##*/}"; cat "$mail"; done
fi
