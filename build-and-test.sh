#!/usr/bin/env bash
# Builds every project of Ralsalia.sln, then runs every test project under tests/ with xunit under Mono.
# Exits non-zero when the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Ralsalia.sln -nologo -v q -clp:ErrorsOnly
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
status=0
for proj in tests/*/*.Tests.csproj; do
  [ -e "$proj" ] || continue
  name=$(basename "$proj" .csproj)
  dll=$(dirname "$proj")/bin/Debug/net48/$name.dll
  echo "== $name"
  mono "$runner" "$dll" -nologo -noshadow || status=1
done
exit $status
