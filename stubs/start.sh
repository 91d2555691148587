#!/usr/bin/env bash
# Start command for this machine. Builds the launcher and the python.exe stand-in, lays out the
# app folder run/app (launcher, stand-in main.py and requirements.txt), packs the stand-in Python
# zip and get-pip.py into run/www, serves that folder on a loopback port, points
# SubVisionAI.exe.config at it and starts the launcher with the given arguments. The server stops
# when the launcher exits.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
run=$stubs/../run
app=$run/app
www=$run/www

dotnet build "$stubs/../src" -nologo -v q -o "$run/launcher" >/dev/null
dotnet build "$stubs/python" -nologo -v q -o "$run/python" >/dev/null

mkdir -p "$app" "$www" "$run/zip"
cp "$run/launcher/SubVisionAI.exe" "$stubs/main.py" "$stubs/requirements.txt" "$app/"
cp "$run/python/python.exe" "$run/zip/python.exe"
cp "$run/python/python.exe" "$run/zip/pythonw.exe"
cp "$stubs/python311._pth" "$run/zip/"
rm -f "$www/python-3.11.9-embed-amd64.zip"
(cd "$run/zip" && python3 -m zipfile -c "$www/python-3.11.9-embed-amd64.zip" python.exe pythonw.exe python311._pth)
cp "$stubs/get-pip.py" "$www/"

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 --directory "$www" "$port" >"$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/get-pip.py')" 2>/dev/null; do
  sleep 0.2
done

cat >"$app/SubVisionAI.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="PythonEmbedUrl" value="http://127.0.0.1:$port/python-3.11.9-embed-amd64.zip" />
    <add key="GetPipUrl" value="http://127.0.0.1:$port/get-pip.py" />
  </appSettings>
</configuration>
XML

if [ -n "${DISPLAY:-}" ]; then
  mono "$app/SubVisionAI.exe" "$@"
else
  xvfb-run -a mono "$app/SubVisionAI.exe" "$@"
fi
