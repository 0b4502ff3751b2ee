#!/usr/bin/env bash
# Builds the application, the installer and the tests, then runs the tests under Mono with a
# virtual display, Dutch number input (LANG) and a scratch home folder, so the install test and
# the data folders stay out of the real one.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests -c Release -nologo -v:q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
scratch=$(mktemp -d)
LANG=nl_NL.UTF-8 HOME="$scratch" timeout 1200 xvfb-run -a -s "-screen 0 1600x1000x24" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/BudgetStudio.Tests.dll
