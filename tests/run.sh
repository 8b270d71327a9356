#!/usr/bin/env bash
# Builds the solution and runs every test. The payment-terminal tests need a private LAN address of this
# machine's own: the tests run in a network namespace made here (as root), where the address below is added
# to the loopback device and handed to the tests through DALMETEC_TEST_TERMINAL_ADDRESS.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build QuameVia.slnx
export DALMETEC_TEST_TERMINAL_ADDRESS="${DALMETEC_TEST_TERMINAL_ADDRESS:-10.77.0.1}"
unshare -n bash -c 'set -e
ip link set lo up
ip addr add "$DALMETEC_TEST_TERMINAL_ADDRESS/32" dev lo
dotnet test QuameVia.slnx --no-build'
