#!/usr/bin/env bash
# The service's start script (OBLAVIK.Melletor.GasAnalyserManager.Service/start.sh) applies its database with sqlite3 and makes its certificate with openssl.
command -v sqlite3 >/dev/null && command -v openssl >/dev/null && exit 0
apt-get update -qq >/dev/null
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq sqlite3 openssl >/dev/null
