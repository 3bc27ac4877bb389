#!/bin/bash
# Stand-in launcher, not part of the program. It builds the stand-ins into stubs/bin (and puts the
# bossac stand-in beside the program the command starts, as bossac.exe) and makes a test
# PC in private namespaces, removed when the command ends; nothing leaves the machine:
# - its own /dev, where the only serial ports are the module stand-in's;
# - two network namespaces joined by a veth pair: clc-pc for the program (10.77.0.1 on the module's
#   access-point network, 10.77.1.10 on the router's) and clc-module for the module stand-ins
#   (access-point addresses 10.77.0.15 and .16, router addresses 10.77.1.50 and .51).
# It starts the module stand-in (USB port /dev/ttyACM0, WiFi access point 10.77.0.15 port 80; it sees
# the routers "home", password nicehome, and "office", password work1234, and gets 10.77.1.50), points
# settings.ini's DefaultHost and, the first time, Host at it, then runs the command in clc-pc with the
# serial shim preloaded.
#   stubs/run.sh [--no-module | stand-in options --] command [args]
# While it runs, the stand-in takes control lines (unplug, plug, silent, answer) from
# stubs/bin/module.ctl, e.g.  echo unplug > stubs/bin/module.ctl
set -e
here=$(cd "$(dirname "$0")" && pwd)
bin=$here/bin
if [ -z "$CLC_TEST_PC" ]; then exec env CLC_TEST_PC=1 unshare -m --propagation private "$0" "$@"; fi

mkdir -p "$bin"
[ "$bin/ptyshim.so" -nt "$here/ptyshim.c" ] || gcc -shared -fPIC -O2 -o "$bin/ptyshim.so" "$here/ptyshim.c" -ldl
[ "$bin/CalibLightModule.exe" -nt "$here/CalibLightModule.cs" ] || mcs -nologo -out:"$bin/CalibLightModule.exe" "$here/CalibLightModule.cs"
[ "$bin/bossac.exe" -nt "$here/Bossac.cs" ] || mcs -nologo -out:"$bin/bossac.exe" "$here/Bossac.cs"
# the bossac stand-in goes beside the program it starts, where the firmware dialog looks for it
for a in "$@"; do case $a in *.exe) cp "$bin/bossac.exe" "$(dirname "$a")/bossac.exe";; esac; done

module=yes
opts=()
if [ "$1" = "--no-module" ]; then module=no; shift
elif [[ " $* " == *" -- "* ]]; then
    while [ "$1" != "--" ]; do opts+=("$1"); shift; done
    shift
fi

# the private /dev: the basic devices, the terminals, and no serial port until a stand-in makes one
dev=$(mktemp -d)
mount -t tmpfs -o mode=755 clc-dev "$dev"
for n in null zero full random urandom tty; do touch "$dev/$n"; mount --bind /dev/$n "$dev/$n"; done
for d in pts shm mqueue; do if [ -d /dev/$d ]; then mkdir "$dev/$d"; mount --bind /dev/$d "$dev/$d"; fi; done
ln -s pts/ptmx "$dev/ptmx"; ln -s /proc/self/fd "$dev/fd"
ln -s fd/0 "$dev/stdin"; ln -s fd/1 "$dev/stdout"; ln -s fd/2 "$dev/stderr"
mount --move "$dev" /dev
rmdir "$dev"

cleanup() {
    # opened read-write, the fifo never blocks, even when the stand-in is already gone
    [ -n "$pid" ] && { echo quit 1<> "$bin/module.ctl"; wait "$pid" 2>/dev/null || true; }
    ip netns del clc-pc 2>/dev/null || true
    ip netns del clc-module 2>/dev/null || true
}
pid=
trap cleanup EXIT
trap "exit 130" INT TERM
cleanup
ip netns add clc-pc
ip netns add clc-module
ip link add clc-pc0 netns clc-pc type veth peer name clc-mod0 netns clc-module
for a in 10.77.0.1/24 10.77.1.10/24; do ip -n clc-pc addr add $a dev clc-pc0; done
for a in 10.77.0.15/24 10.77.0.16/24 10.77.1.50/24 10.77.1.51/24; do ip -n clc-module addr add $a dev clc-mod0; done
for n in clc-pc clc-module; do ip -n $n link set lo up; done
ip -n clc-pc link set clc-pc0 up
ip -n clc-module link set clc-mod0 up

if [ $module = yes ]; then
    rm -f "$bin/module.ctl"; mkfifo "$bin/module.ctl"
    ip netns exec clc-module mono "$bin/CalibLightModule.exe" --ap 10.77.0.15 --router 10.77.1.50 \
        --networks "home/nicehome/-52/6/4;office/work1234/-71/11/4" "${opts[@]}" <> "$bin/module.ctl" > "$bin/module.log" 2>&1 &
    pid=$!
    for i in $(seq 50); do grep -q ready "$bin/module.log" 2>/dev/null && break; sleep 0.2; done
    # the program's default module address (settings.ini DefaultHost) is the stand-in's access point,
    # and so is the WiFi address field (Host) until settings.ini holds one
    conf=${XDG_CONFIG_HOME:-$HOME/.config}/CalibLightControl
    mkdir -p "$conf"; touch "$conf/settings.ini"
    sed -i '/^DefaultHost=/d' "$conf/settings.ini"; echo DefaultHost=10.77.0.15 >> "$conf/settings.ini"
    grep -q '^Host=' "$conf/settings.ini" || echo Host=10.77.0.15 >> "$conf/settings.ini"
fi
status=0
ip netns exec clc-pc env LD_PRELOAD="$bin/ptyshim.so" MONO_IOMAP=all "$@" || status=$?
exit $status
