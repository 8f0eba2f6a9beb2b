#!/usr/bin/env bash
# Builds the stand-ins and the solution, then runs every test under Mono with the stand-ins'
# environment. Usage: ./test.sh [extra dotnet test arguments]
set -uo pipefail
cd "$(dirname "$0")"
make -s -C stubs || exit 1
source ./stubs/env.sh
# The tests' registry (Mono keeps it in files) goes to a temporary folder, not the machine's.
export MONO_REGISTRY_PATH="$(mktemp -d)"
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
dotnet build All.sln -nologo -v q || exit 1
dotnet test All.sln --no-build -nologo "$@" | tee /tmp/test-output.$$
status=${PIPESTATUS[0]}
# One closing line over all test assemblies.
grep -oE '(Passed|Failed)!.*Failed: +[0-9]+, Passed: +[0-9]+' /tmp/test-output.$$ |
  awk -F'[:,]' '{ f += $2; p += $4 } END { printf "tests: %d passed, %d failed\n", p, f }'
rm -f /tmp/test-output.$$
exit "$status"
