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
	# aborts a reader thread, or throws from Novell.Directory.Ldap.Connection.shutdown when that thread
	# ends first. Such a crash, or a run whose every failing test shows that method in its stack trace,
	# gets one more run; any other failing test fails the run.
	grep -q "Test host process crashed" "$LOG" || awk '/^  Failed /{n++; st=0} /^  Stack Trace:/{st=1}
		/^  Standard (Output|Error) Messages:/{st=0} st && /Novell\.Directory\.Ldap\.Connection\.shutdown/{ldap[n]=1}
		END{for (i = 1; i <= n; i++) if (!ldap[i]) exit 1; exit (n == 0)}' "$LOG" || exit 1
	echo "test.sh: the test host crashed or Mono's LDAP client threw from Connection.shutdown (Mono runtime); running the tests once more"
	dotnet test tests/SELSARIO.Tests/SELSARIO.Tests.csproj --no-build
fi
