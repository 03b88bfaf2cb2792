#!/usr/bin/env bash
# The service's file-upload tests: openssh-server (the SFTP peer, started by the test on loopback)
# and its test user.
set -euo pipefail
if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
id gamsftp >/dev/null 2>&1 || useradd -m -s /bin/sh gamsftp
echo 'gamsftp:gamsftp-test' | chpasswd
mkdir -p /run/sshd
