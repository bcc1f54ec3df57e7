#!/bin/bash
# The README's test command: installs what is missing, starts the services, builds everything and runs the tests.
set -e
cd "$(dirname "$0")/.."
bash scripts/install.sh
bash scripts/services.sh
dotnet build LocalSignatures.sln
dotnet test tests/SELSARIO.Tests/SELSARIO.Tests.csproj --no-build
