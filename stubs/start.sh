#!/bin/bash
# Starts the stand-in servers on loopback, unless they already run: the SQL Server stand-in
# (TDS, port 14330) and the web service stand-ins (HTTP, port 8088). Their logs go to
# /tmp/telnoria-stubs/. Run after the build.
cd "$(dirname "$0")"
mkdir -p /tmp/telnoria-stubs
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
# The servers keep none of the caller's descriptors, so a caller reading this script's output
# doesn't wait for them.
detached() { for fd in /proc/self/fd/*; do fd=${fd##*/}; [ "$fd" -gt 2 ] && eval "exec $fd>&-"; done 2>/dev/null; setsid "$@" < /dev/null & }
if ! listening 14330; then
  (cd SqlServer/bin && detached mono TelnoriaSqlServer.exe > /tmp/telnoria-stubs/sqlserver.log 2>&1)
fi
if ! listening 8088; then
  (cd WebServices && detached mono bin/TelnoriaWebServices.dll 8088 . > /tmp/telnoria-stubs/webservices.log 2>&1)
fi
for port in 14330 8088; do
  for i in $(seq 60); do listening $port && break; sleep 0.5; done
  listening $port || { echo "stand-in on port $port did not start" >&2; exit 1; }
done
