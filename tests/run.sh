#!/usr/bin/env bash
# Builds Moodline and its tests, then runs the tests in a private network namespace: the LAN sync
# broadcasts loop back on this machine through a veth pair and reach nothing else.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/Moodline.Tests

# As root a plain network namespace; otherwise one inside a user namespace where we are root.
as_root=(); [ "$(id -u)" = 0 ] || as_root=(--map-root-user)
unshare --net "${as_root[@]}" bash -euo pipefail -c '
ip link set lo up
ip link add mood0 type veth peer name mood1
ip addr add 10.203.0.1/24 broadcast 10.203.0.255 dev mood0
ip link set mood0 up
ip link set mood1 up
ip route add default dev mood0
dotnet test tests/Moodline.Tests --no-build "$@"
' run-tests "$@"
