#!/bin/bash
# 018 module tests: socat makes the pty pair that the stand-in module answers on; cc builds the
# pty modem-line stand-in (stubs/ModuleStandIn/ptymodem.c) that the test host preloads.
set -e
if ! command -v socat >/dev/null || ! command -v cc >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq socat gcc libc6-dev >/dev/null
fi
