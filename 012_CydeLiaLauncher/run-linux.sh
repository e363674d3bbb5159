#!/bin/sh
# Starts the built Blazor launcher on Linux. Photino.Native 4.0.22 (the only one served) needs glibc 2.38 and
# GLIBCXX_3.4.31; on an older system (Debian 12) the launcher's own program file is pointed at Debian 13's
# loader and C/C++ libraries, unpacked (not installed) once into a private folder. Needs libwebkit2gtk-4.1-0,
# patchelf and a display (Xvfb). Usage: 012_CydeLiaLauncher/run-linux.sh [build output folder]
set -e
OUT=${1:-$(cd "$(dirname "$0")" && pwd)/bin/Debug/net10.0}
export DOTNET_ROOT=${DOTNET_ROOT:-$(dirname "$(readlink -f "$(command -v dotnet)")")}

if ldd --version | head -1 | awk '{ split($NF, v, "."); exit !(v[1] > 2 || v[2] >= 38) }'; then
    exec "$OUT/CydeLia.Launcher.Blazor"
fi

LIBS=${CYDELIA_LIBS:-$HOME/.cache/cydelia-launcher-libs}
R=$LIBS/root/usr/lib/x86_64-linux-gnu
if [ ! -f "$R/libstdc++.so.6" ]; then
    mkdir -p "$LIBS/lists/partial" "$LIBS/cache/archives/partial" "$LIBS/deb" "$LIBS/root"
    # The machine's own Debian mirror, its next release.
    URI=$(awk '/^URIs:/ { print $2; exit }' /etc/apt/sources.list.d/debian.sources)
    echo "deb [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $URI trixie main" > "$LIBS/sources.list"
    OPTS="-o Dir::Etc::SourceList=$LIBS/sources.list -o Dir::Etc::SourceParts=/dev/null -o Dir::State::Lists=$LIBS/lists -o Dir::Cache=$LIBS/cache"
    apt-get $OPTS update -qq
    (cd "$LIBS/deb" && apt-get $OPTS download libc6 libstdc++6 libgcc-s1)
    for deb in "$LIBS"/deb/*.deb; do dpkg-deb -x "$deb" "$LIBS/root"; done
fi

patchelf --set-interpreter "$R/ld-linux-x86-64.so.2" --force-rpath --set-rpath "$R" "$OUT/CydeLia.Launcher.Blazor"
exec "$OUT/CydeLia.Launcher.Blazor"
