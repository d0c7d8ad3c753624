#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything, starts the stand-ins in a network
# namespace of their own and runs all tests under Mono in a second one, joined to the first by a
# veth pair. Everything it sets up is removed at the end, on failure too.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel ca-certificates-mono iproute2 openssl >/dev/null
fi

dotnet build tests/Belvero.Tests -nologo -v q -clp:ErrorsOnly
dotnet build stubs/Machine -nologo -v q -clp:ErrorsOnly
dotnet build stubs/UpdateServer -nologo -v q -clp:ErrorsOnly

stubs=belvero-stubs tests=belvero-tests
machine_ip=10.203.0.1 test_ip=10.203.0.2
work=$(mktemp -d)
certs=/usr/local/share/ca-certificates/belvero

cleanup() {
  for pid in ${pids:-}; do kill "$pid" 2>/dev/null || true; done
  ip netns del "$stubs" 2>/dev/null || true
  ip netns del "$tests" 2>/dev/null || true
  if [ -d "$certs" ]; then rm -rf "$certs"; update-ca-certificates >/dev/null 2>&1 || true; fi
  rm -rf "$work" "/etc/netns/$tests"
}
trap cleanup EXIT

ip netns add "$stubs"
ip netns add "$tests"
ip link add bv-stubs type veth peer name bv-tests
ip link set bv-stubs netns "$stubs"
ip link set bv-tests netns "$tests"
ip -n "$stubs" addr add "$machine_ip/24" dev bv-stubs
ip -n "$tests" addr add "$test_ip/24" dev bv-tests
for ns in "$stubs" "$tests"; do ip -n "$ns" link set lo up; done
ip -n "$stubs" link set bv-stubs up
ip -n "$tests" link set bv-tests up

# Inside the test namespace the update server's name leads to the stand-ins.
mkdir -p "/etc/netns/$tests"
printf '127.0.0.1 localhost\n%s updates.example\n' "$machine_ip" >"/etc/netns/$tests/hosts"

# Self-signed certificates for the machine's address and the update server's name, trusted for
# this run only. Mono matches an address against the common name, so each has a certificate.
mkdir -p "$certs"
for site in "machine IP:$machine_ip" "updates DNS:updates.example"; do
  set -- $site
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=${2#*:}" -addext "subjectAltName=$2" \
    -keyout "$work/$1.key" -out "$work/$1.crt" 2>/dev/null
  cp "$work/$1.crt" "$certs/$1.crt"
done
update-ca-certificates >/dev/null 2>&1

ip netns exec "$stubs" dotnet stubs/Machine/bin/Debug/net10.0/Machine.dll \
  SPS-II 0123456789 10.8.0.7 operator s3cret "$work/machine.crt" "$work/machine.key" 3 >"$work/machine.log" 2>&1 &
pids="$!"
ip netns exec "$stubs" dotnet stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll "$work/updates.crt" "$work/updates.key" >"$work/updates.log" 2>&1 &
pids="$pids $!"
for port in 50301 443; do
  for _ in $(seq 100); do ip netns exec "$stubs" ss -ltn | grep -q ":$port " && break; sleep 0.1; done
done

set +e
ip netns exec "$tests" env SOLVANO_MACHINE="$machine_ip" SOLVANO_INTERFACE=bv-tests \
  mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/Belvero.Tests/bin/Debug/net48/Belvero.Tests.dll | tee "$work/tests.log"
status=${PIPESTATUS[0]}
set -e
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$work/tests.log" | tail -n 1 |
  awk -F'[:,] *' '{ printf "xunit: %d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
exit "$status"
