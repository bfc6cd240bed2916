#!/usr/bin/env bash
# Starts Debian's ActiveMQ broker (package activemq) with a STOMP connector on 127.0.0.1:61613,
# which AsyncPollingHandler's subscriber (stubs/ActiveMqUtils) and the tests use. Needs root.
# Stop it with: /etc/init.d/activemq stop
set -eu
instance=/etc/activemq/instances-available/main
grep -q 'name="stomp"' $instance/activemq.xml ||
    sed -i 's|^\(\s*\)<transportConnector name="openwire".*$|&\n\1<transportConnector name="stomp" uri="stomp://127.0.0.1:61613"/>|' $instance/activemq.xml
ln -sfn $instance /etc/activemq/instances-enabled/main

/etc/init.d/activemq start
for i in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/61613) 2>/dev/null && exit 0
    sleep 1
done
echo "ActiveMQ did not open 127.0.0.1:61613" >&2
exit 1
