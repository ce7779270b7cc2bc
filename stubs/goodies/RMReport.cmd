#!/bin/sh
# Stand-in for the report script: writes one report file, an archive of the agent's log folder,
# into the folder given as /path=<folder>. It lies in <root>/goodies/, beside <root>/SQL/ (InstallPath).
for a in "$@"; do case "$a" in /path=*) out="${a#/path=}";; esac; done
root="$(cd "$(dirname "$0")/.." && pwd)"
mkdir -p "$out" && tar -czf "$out/RMReport_$(hostname)_$(date +%Y%m%d%H%M%S).tar.gz" -C "$root/SQL" Log
