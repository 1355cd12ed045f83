#!/usr/bin/env bash
# Builds the program and its tests, then runs each test in a process of its own:
# TrackingController is static and owns one listener on a fixed port.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build --nologo -v q -clp:ErrorsOnly || exit 1
passed=0; failed=0
for test in $(dotnet test --no-build --list-tests | sed -n 's/^    //p'); do
  if out=$(dotnet test --no-build --nologo --filter "FullyQualifiedName=$test" 2>&1); then
    passed=$((passed + 1)); echo "passed: $test"
  else
    failed=$((failed + 1)); echo "FAILED: $test"; echo "$out"
  fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
