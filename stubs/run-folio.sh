#!/usr/bin/env bash
# Starts FENVAREX Folio with what it needs from stubs/: the stage-2 decision server stand-in on
# loopback and the two OCR settings pointing at the OCR stand-ins. Arguments go to the program.
set -eu
cd "$(dirname "$0")/.."
export FENVAREX_OCR_HELPER="${FENVAREX_OCR_HELPER:-$PWD/stubs/ocr/fenvarex-ocr}"
export FENVAREX_MINERU_CLI="${FENVAREX_MINERU_CLI:-$PWD/stubs/ocr/mineru}"
port="${FENVAREX_LAYA_PORT:-8642}"
export FENVAREX_LAYA_URL="${FENVAREX_LAYA_URL:-http://localhost:$port}"
python3 stubs/stage2/laya-server.py --port "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
dotnet run --project 004_DalviZaDesktop -- "$@"
