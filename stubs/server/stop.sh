#!/usr/bin/env bash
# Stops the stand-in update server started by start.sh; a pid file left by a server that is gone is removed.
run=${BRADEVO_SERVER_RUN:-/tmp/bradevo-server}
if [ -f "$run/nginx.pid" ]; then pid=$(cat "$run/nginx.pid"); kill "$pid" 2>/dev/null; while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done; rm -f "$run/nginx.pid"; fi
exit 0
