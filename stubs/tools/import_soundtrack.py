"""Stand-in for the soundtrack ripper, tools\\import_soundtrack.py [--detect] DISC. It reads no
real disc: the game is read from the image's file name. An import writes a few silent tracks and
tracks.txt to jukebox/<game>/."""
import os
import sys

from media import adx, readable, write

disc = sys.argv[-1] if len(sys.argv) > 1 else ""
if not readable(disc):
    print("Cannot read the disc image: " + disc)
    sys.exit(1)
name = os.path.basename(disc).lower()
game = next((g for g in ("doaxbv", "doa3", "doa4") if g in name), "unknown")
if sys.argv[1] == "--detect":
    print(game)
    sys.exit(0)
if game == "unknown":
    print("Not a DOA3, DOA4 or DOAXBV disc: " + os.path.basename(disc))
    sys.exit(1)
folder = os.path.join("jukebox", game)
lines = ["#title\t" + game.upper() + " Soundtrack"]
for number, seconds in enumerate((3, 2, 4), 1):
    file = "track%02d.adx" % number
    write(os.path.join(folder, file), adx(seconds, rate=44100, channels=2))
    lines.append("%s\t%s\t%d\tTrack %d" % (file, os.path.basename(disc), seconds, number))
    print("Imported " + file)
with open(os.path.join(folder, "tracks.txt"), "w", encoding="utf-8") as f:
    f.write("\n".join(lines) + "\n")
