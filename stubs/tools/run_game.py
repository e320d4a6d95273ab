"""Stand-in for the game itself, tools\\run_game.py --play --saved: checks that it was built and
prints the saved settings and key bindings it would start with."""
import json
import os
import sys

if not os.path.isfile(os.path.join("build", "recomp-program-mingw", "recomp_program_runner.exe")):
    print("The game is not built: build/recomp-program-mingw/recomp_program_runner.exe is missing")
    sys.exit(1)
try:
    with open(os.path.join("private", "launcher.json"), encoding="utf-8") as f:
        settings = json.load(f)
    if not isinstance(settings, dict):
        raise ValueError("not a settings object")
except (OSError, ValueError) as error:
    print("Cannot read private/launcher.json: " + str(error))
    sys.exit(1)
for key in sorted(settings):
    print("setting %s = %s" % (key, json.dumps(settings[key])))
keyboard = os.path.join("private", "keyboard.json")
if os.path.isfile(keyboard):
    with open(keyboard, encoding="utf-8") as f:
        for button, key in json.load(f).items():
            print("key %s = %s" % (button, key or "-"))
