#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel ca-certificates-mono >/dev/null
fi

dotnet build tests/Belvero.Tests -nologo -v q
set +e
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/Belvero.Tests/bin/Debug/net48/Belvero.Tests.dll | tee /tmp/belvero-tests.log
status=${PIPESTATUS[0]}
set -e
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/belvero-tests.log | tail -n 1 |
  awk -F'[:,] *' '{ printf "xunit: %d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
exit "$status"
