#!/bin/bash
# Builds everything and runs the tests under Mono: the stand-in servers are started if they don't
# run, forms go to a virtual display, the service control and regsvr32 stand-ins are on the paths.
set -e
cd "$(dirname "$0")/.."
dotnet build TELNORIA.sln -nologo -v q
bash stubs/start.sh
packages=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export PATH="$PWD/stubs/regsvr32:$PATH" MONO_PATH="$PWD/stubs/ServiceProcess/bin" MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:/tmp/telnoria-tests/eventlog"
xvfb-run -a mono "$runner" bin/TelnoriaTests.dll -noshadow "$@"
