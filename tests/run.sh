#!/bin/bash
# 编译并运行全部测试（Mono 下的 xunit）。要用 RabbitMQ（没在跑就启动）和显示（没有 DISPLAY 就用 Xvfb）。
set -e
cd "$(dirname "$0")/.."
dotnet build tests/QualaRix.Tests/QualaRix.Tests.csproj -c Release -nologo -v q
rabbitmq-diagnostics -q ping >/dev/null 2>&1 || service rabbitmq-server start
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
RUNNER="$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/QualaRix.Tests/bin/Release/net48
if [ -n "$DISPLAY" ]; then
    exec mono "$RUNNER" QualaRix.Tests.dll -noshadow
fi
exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$RUNNER" QualaRix.Tests.dll -noshadow
