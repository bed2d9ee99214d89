#!/bin/sh
# Stand-in for a PC's network connections: a network namespace NS whose links are veth pairs, the
# peers living in NS-peer so that only the connections show in NS, and a DNS search domain in
# /etc/netns/NS/resolv.conf (Mono takes every interface's DNS suffix from resolv.conf).
#   stubs/netns.sh add NS DOMAIN [LINK ADDRESS/PREFIX|-]...
#       (no links given: eth1 192.168.10.2/24, Wireless0 10.20.0.2/16 and ppp0 without address)
#   stubs/netns.sh del NS
set -e
cmd=$1 ns=$2
case $cmd in
add)
	domain=$3; shift 3
	[ $# -gt 0 ] || set -- eth1 192.168.10.2/24 Wireless0 10.20.0.2/16 ppp0 -
	ip netns add "$ns"
	ip netns add "$ns-peer"
	ip -n "$ns" link set lo up
	while [ $# -ge 2 ]; do
		ip -n "$ns" link add "$1" type veth peer name "p$1" netns "$ns-peer"
		ip -n "$ns-peer" link set "p$1" up
		ip -n "$ns" link set "$1" up
		[ "$2" = - ] || ip -n "$ns" addr add "$2" dev "$1"
		shift 2
	done
	mkdir -p "/etc/netns/$ns"
	echo "search $domain" > "/etc/netns/$ns/resolv.conf"
	;;
del)
	ip netns del "$ns-peer" 2>/dev/null || true
	ip netns del "$ns" 2>/dev/null || true
	rm -rf "/etc/netns/$ns"
	;;
*)
	sed -n 's/^#   //p' "$0"; exit 2
	;;
esac
