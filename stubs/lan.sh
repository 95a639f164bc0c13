#!/usr/bin/env bash
# Stand-in printer network, for printers are devices that this machine lacks: two network namespaces
# joined by one veth pair, so that nothing reaches any other network.
#   npscan-pc:       the scanning computer, 192.168.77.10/24, default route via 192.168.77.1 (nobody).
#   npscan-printers: 192.168.77.21 and .22, Debian's snmpd with printer21.conf and printer22.conf;
#                    192.168.77.23, socat on the raw print port 9100 alone, with no SNMP agent.
# Usage, as root: stubs/lan.sh COMMAND...  runs COMMAND as the scanning computer, then stops what it
# started and removes the namespaces, passing on COMMAND's exit code.
set -u
here=$(cd "$(dirname "$0")" && pwd)
pc=npscan-pc
printers=npscan-printers
pids=()

cleanup()
{
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null; done
    wait
    ip netns del "$pc" 2>/dev/null
    ip netns del "$printers" 2>/dev/null
}

# A failed earlier run may have left the namespaces behind.
cleanup
trap cleanup EXIT
set -e
ip netns add "$pc"
ip netns add "$printers"
ip link add pc0 netns "$pc" type veth peer name printers0 netns "$printers"
ip -n "$pc" link set lo up
ip -n "$pc" link set pc0 up
ip -n "$pc" addr add 192.168.77.10/24 dev pc0
ip -n "$pc" route add default via 192.168.77.1
ip -n "$printers" link set lo up
ip -n "$printers" link set printers0 up
for host in 21 22 23; do ip -n "$printers" addr add "192.168.77.$host/24" dev printers0; done

for host in 21 22; do
    ip netns exec "$printers" snmpd -f -C -c "$here/printer$host.conf" -M /dev/null -Lf /dev/null &
    pids+=($!)
done
ip netns exec "$printers" socat -u TCP-LISTEN:9100,bind=192.168.77.23,reuseaddr,fork OPEN:/dev/null &
pids+=($!)

# Waits up to five seconds until both agents and the raw port listen.
for i in $(seq 50); do
    [ "$(ip netns exec "$printers" ss -Hlnut | grep -cE '192\.168\.77\.2[1-3]:(161|9100) ')" = 3 ] && break
    sleep 0.1
done
set +e
ip netns exec "$pc" "$@"
