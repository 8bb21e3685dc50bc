#!/usr/bin/env bash
# Builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test MelreVan.slnx
node --test tests/web/
