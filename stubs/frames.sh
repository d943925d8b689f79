#!/bin/sh
# Feeds the camera stand-in (CAPTURE_FRAMES): writes 320x240 frames cut from astronaut.png grown to
# 170 % into the folder given: the face moving a little to the side and back, holding still long
# enough for a dwell click, then the band across both eyes squeezed for three frames, as in a blink.
set -e
out=${1:?usage: frames.sh FOLDER}
here=$(cd "$(dirname "$0")" && pwd)
sh "$here/astronaut.sh"
mkdir -p "$out"
rm -f "$out"/frame*.png
convert "$here/astronaut.png" -resize 170% "$out/grown.png"
n=0
frame() {
    x=$((170 + $1))
    shift
    convert "$out/grown.png" -crop "320x240+$x+60" +repage "$@" "$out/frame$(printf %03d $n).png"
    n=$((n + 1))
}
for dx in 0 0 0 2 4 6 8 10 8 6 4 2; do frame $dx; done
while [ $n -lt 100 ]; do frame 0; done
for i in 1 2 3; do
    frame 0 \( +clone -crop 150x70+140+80 +repage -resize '150x62!' \) -geometry +140+84 -composite
done
rm "$out/grown.png"
