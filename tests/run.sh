#!/usr/bin/env bash
# Builds everything, then runs the tests with the device stand-ins up, under Xvfb, on a fresh HOME
# (the licence state and its logs are per user, so no run touches the user's own).
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" bash stubs/with-devices.sh xvfb-run -a dotnet test tests/Tests.csproj --no-build "$@"
