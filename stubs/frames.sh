#!/bin/sh
# Feeds the camera stand-in (CAPTURE_FRAMES): writes 320x240 frames cut from astronaut.png into
# the folder given, the face moving a little to the side and back, then holding still.
set -e
out=${1:?usage: frames.sh FOLDER}
here=$(cd "$(dirname "$0")" && pwd)
sh "$here/astronaut.sh"
mkdir -p "$out"
rm -f "$out"/frame*.png
n=0
for dx in 0 0 0 2 4 6 8 10 8 6 4 2 0 0 0 0 0 0 0 0 0 0 0 0 0 0 0 0 0 0; do
    convert "$here/astronaut.png" -crop "320x240+$((66 + dx))+0" +repage "$out/frame$(printf %03d $n).png"
    n=$((n + 1))
done
