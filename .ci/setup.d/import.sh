#!/usr/bin/env bash
# Import tests (tests/Import.Tests): cabextract and gcab (makes a test .cab), and the expand.exe stand-in
# on PATH under the name 001 CabinetFile starts.
set -euo pipefail
cd "$(dirname "$0")/../.."
if ! command -v cabextract >/dev/null || ! command -v gcab >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cabextract gcab >/dev/null
fi
install -m 755 stubs/expand/expand.exe '/usr/local/bin/c:\windows\system32\expand.exe'
