#!/usr/bin/env bash
# Starts the tray under Mono with the stand-ins: the Dravodex server stand-in, the print spooler
# stand-in and Windows Installer's. Builds first; starts Xvfb and a system tray when there is no
# display. Runtime files (state, certificate, spooled documents, logs) go to $DRAVODEX_STUB_HOME.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
export DRAVODEX_STUB_HOME="${DRAVODEX_STUB_HOME:-$HOME/.dravodex-stub}"
export WINSPOOL_PRINTERS="${WINSPOOL_PRINTERS:-$root/stubs/winspool/printers.txt}"
export WINSPOOL_SPOOL="${WINSPOOL_SPOOL:-$DRAVODEX_STUB_HOME/spool}"
mkdir -p "$DRAVODEX_STUB_HOME" "$WINSPOOL_SPOOL" "$root/stubs/winspool/build"

command -v mono gcc curl Xvfb trayer > /dev/null \
    || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel gcc curl xvfb trayer; }

dotnet build "$root/Dravodex.sln" -v quiet -nologo
gcc -shared -fPIC -O2 -o "$root/stubs/winspool/build/libwinspool.drv.so" "$root/stubs/winspool/winspool.c"

# Mono's registry stands in for the Windows one: give it the machine's MachineGuid once.
registry=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if [ ! -f "$registry/values.xml" ]; then
    mkdir -p "$registry"
    echo "<values><value name=\"MachineGuid\" type=\"string\">$(cat /proc/sys/kernel/random/uuid)</value></values>" > "$registry/values.xml"
fi

# The server stand-in, unless it is already running; then have Mono trust its certificate.
if ! curl -sf http://127.0.0.1:8080/stub/state > /dev/null; then
    nohup dotnet "$root/stubs/DravodexServer/bin/Debug/net10.0/DravodexServer.dll" >> "$DRAVODEX_STUB_HOME/server.log" 2>&1 &
    for _ in $(seq 50); do curl -sf http://127.0.0.1:8080/stub/state > /dev/null && break; sleep 0.2; done
fi
cert-sync --quiet --user "$DRAVODEX_STUB_HOME/localhost.pem"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:42
    Xvfb "$DISPLAY" -screen 0 1280x800x24 > "$DRAVODEX_STUB_HOME/xvfb.log" 2>&1 &
    sleep 1
    trayer --edge top --align left --width 10 --height 32 --transparent false > /dev/null 2>&1 &
    sleep 1
fi

export LD_LIBRARY_PATH="$root/stubs/winspool/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
echo "Server stand-in: https://localhost:8443 (controls on http://127.0.0.1:8080/stub/); display $DISPLAY"
exec mono "$root/Dravodex.Tray/bin/Debug/net48/Dravodex.Tray.exe"
