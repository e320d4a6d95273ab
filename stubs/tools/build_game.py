"""Stand-in for the game's recompiling build, tools\\build_game.py DISC: checks the disc image,
prints its stages, then writes what the launcher and the Jukebox Editor read after a build (the
runner, and a small disc's music). No game is built."""
import os
import sys
import time

from media import adx, afs, readable, write

disc = sys.argv[1] if len(sys.argv) > 1 else ""
if not readable(disc):
    print("Cannot read the disc image: " + disc)
    sys.exit(1)
for stage in ("Reading " + os.path.basename(disc), "Lifting the game's code", "Compiling", "Linking"):
    print(stage)
    time.sleep(0.5)
write(os.path.join("build", "recomp-program-mingw", "recomp_program_runner.exe"),
      ("Stand-in for the game built from " + os.path.basename(disc) + "\n").encode())
write(os.path.join("private", "play-disc", "DOA2", "bgm.afs"),
      afs([("title.adx", adx(2)), ("stage_01.adx", adx(3, channels=2)), ("ending.adx", adx(2))]))
for name, seconds in (("opening.adx", 2), ("select.adx", 1.5)):
    write(os.path.join("private", "play-disc", "DOA1", "Sound", name), adx(seconds))
print("Build complete")
