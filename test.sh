#!/usr/bin/env bash
# Restores, builds and runs every test of the solution from a clean checkout.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test LegalDesk.sln
