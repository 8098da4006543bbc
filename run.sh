#!/bin/bash
# 启动 QualaRix：编译，启动 RabbitMQ、课堂平台替身（stubs/server）、接收器替身（stubs/zpen）和 WMI 替身的设备表，再运行程序。
# 用法：./run.sh [QualaRix.exe 的参数]；没有显示器时：xvfb-run -s "-screen 0 1280x800x24" ./run.sh
set -e
cd "$(dirname "$0")"
dotnet build src/QualaRix.csproj -c Release -nologo -v q
RUN=$PWD/run
mkdir -p "$RUN"
rabbitmq-diagnostics -q ping >/dev/null 2>&1 || service rabbitmq-server start
if ! (exec 3<>/dev/tcp/127.0.0.1/8090) 2>/dev/null; then
    python3 stubs/server/server.py --out "$RUN/server" >> "$RUN/server.log" 2>&1 &
    sleep 1
fi
export ZPEN_IN=${ZPEN_IN:-$RUN/zpen_in.bin} ZPEN_OUT=${ZPEN_OUT:-$RUN/zpen_out.bin} ZPEN_TABLE=${ZPEN_TABLE:-$RUN/zpen_table.bin}
export WMI_PNP_DEVICES=${WMI_PNP_DEVICES:-$RUN/pnp_devices.txt}
touch "$ZPEN_IN"
[ -f "$WMI_PNP_DEVICES" ] || echo 'USB\VID_2FE3&PID_0100\5&1A2B3C4D&0&1' > "$WMI_PNP_DEVICES"
# Mono 下别的进程的进程名取自运行时程序的文件名：用名为 QualaRix 的 mono 运行时副本启动，
# 程序里按进程名做的“已经在运行”检查和 elrazoapserver://close 才找得到其它实例
cmp -s "$(readlink -f "$(command -v mono)")" "$RUN/QualaRix" || cp "$(readlink -f "$(command -v mono)")" "$RUN/QualaRix"
exec "$RUN/QualaRix" src/bin/Release/net48/QualaRix.exe "$@"
