#!/usr/bin/env bash
# Starts BelraRel on this machine with its stand-ins: the IB Gateway stand-in on its sample data
# (127.0.0.1:4001), the AppData server stand-in (http://127.0.0.1:5180) and the launcher that runs
# MauiProgram.CreateMauiApp and serves the window's BlazorWebView at http://127.0.0.1:5200/.
# Ctrl+C stops all three.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BelraRel.slnx -v q -nologo
bin() { echo "stubs/$1/bin/Debug/net10.0/$1.dll"; }
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet "$(bin IbGateway)" stubs/IbGateway/data --port 4001 &
dotnet "$(bin AppDataServer)" --urls http://127.0.0.1:5180 &
dotnet "$(bin BelraRel.Launcher)" --port "${PORT:-5200}"
