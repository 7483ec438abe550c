#!/usr/bin/env bash
# Builds everything, starts the stand-in server, then the launcher (under Xvfb when there is no
# display); the stand-in stops when the launcher ends. Arguments go on to the launcher.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build GameLauncher.slnx -v q -nologo >/dev/null
export MONO_IOMAP=all
# explorer.exe (open game folder) is the stand-in script in stubs/bin.
export PATH="$PWD/stubs/bin:$PATH"
mono stubs/StubServer/bin/Debug/net48/StubServer.exe 18080 stubs/data &
STUB_PID=$!
trap 'kill $STUB_PID 2>/dev/null' EXIT
# Wait until the stand-in answers (it publishes its files first).
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 0.2; done
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then
  mono GameLauncher.exe "$@"
else
  xvfb-run -a -s "-screen 0 1280x900x24" mono GameLauncher.exe "$@"
fi
