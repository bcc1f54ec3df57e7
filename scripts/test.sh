#!/bin/bash
# The README's test command: installs what is missing, starts the services, builds everything and runs the tests.
set -e -o pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
bash scripts/services.sh
dotnet build LocalSignatures.sln
LOG=$(mktemp)
if ! dotnet test tests/SELSARIO.Tests/SELSARIO.Tests.csproj --no-build 2>&1 | tee "$LOG"; then
	# Mono 6.8 now and then aborts the whole test host when its LDAP client (System.DirectoryServices)
	# aborts a reader thread. Such a crash, not a failing test, gets one more run.
	grep -q "Test host process crashed" "$LOG" || exit 1
	echo "test.sh: the test host crashed (Mono runtime); running the tests once more"
	dotnet test tests/SELSARIO.Tests/SELSARIO.Tests.csproj --no-build
fi
