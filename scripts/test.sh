#!/usr/bin/env bash
# Starts the database (scripts/db.sh), then builds and runs the tests.
set -euo pipefail
source "$(dirname "$0")/db.sh"
dotnet test "$root/tests"
