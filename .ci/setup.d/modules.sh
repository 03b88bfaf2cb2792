#!/bin/bash
# 018 module tests: socat makes the pty pair that the stand-in module answers on.
set -e
if ! command -v socat >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq socat >/dev/null
fi
