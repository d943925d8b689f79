#!/bin/sh
# Feeds the camera stand-in and the tests: puts astronaut.png (from Debian's python3-skimage
# package, never committed) at stubs/astronaut.png.
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/astronaut.png" ] && exit 0
tmp=$(mktemp -d)
chmod 755 "$tmp"
(cd "$tmp" && apt-get download python3-skimage >/dev/null && dpkg-deb -x python3-skimage_*.deb x)
cp "$(find "$tmp/x" -name astronaut.png | head -n 1)" "$here/astronaut.png"
rm -rf "$tmp"
