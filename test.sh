#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests under Xvfb with a temporary home folder, so
# that no test reads or writes the real pairing file or logs.
set -e
cd "$(dirname "$0")"
bash install.sh
dotnet build tests
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME=$home xvfb-run -a dotnet test tests --no-build --logger "console;verbosity=normal"
