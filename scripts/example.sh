#!/usr/bin/env bash
# Starts the database (scripts/db.sh), then runs the example.
set -euo pipefail
source "$(dirname "$0")/db.sh"
dotnet run --project "$root/example"
