#!/usr/bin/env bash
# Stops the stand-in update server started by start.sh.
run=${BRADEVO_SERVER_RUN:-/tmp/bradevo-server}
if [ -f "$run/nginx.pid" ]; then kill "$(cat "$run/nginx.pid")" 2>/dev/null; while [ -f "$run/nginx.pid" ]; do sleep 0.1; done; fi
exit 0
