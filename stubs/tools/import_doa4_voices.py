"""Stand-in for the voice ripper and mapping writer.
tools\\import_doa4_voices.py DISC: writes silent clips for each fighter into
private/doa4-voice-all/<prefix>/, and copies them into <prefix>/selections/ where that does not
exist yet.
tools\\import_doa4_voices.py SND_AFS --save-selections --out ROOT: writes each fighter's chosen
clips and voice.ini values to tools/doa4_voice_selections.json."""
import json
import os
import shutil
import sys

from media import readable, wav, write

FIGHTERS = (("aya", "ayane"), ("bas", "bass"), ("bay", "bayman"), ("ein", "ein"), ("gen", "genfu"),
            ("hel", "helena"), ("kor", "hitomi"), ("jan", "jannlee"), ("kas", "kasumi"),
            ("lei", "leifang"), ("leo", "leon"), ("ryu", "hayabusa"), ("tng", "tengu"),
            ("tin", "tina"), ("zac", "zack"))

source = sys.argv[1] if len(sys.argv) > 1 else ""
if not readable(source):
    print("Cannot read " + source)
    sys.exit(1)
if "--save-selections" in sys.argv:
    root = sys.argv[sys.argv.index("--out") + 1]
    mapping, clips = {}, 0
    for prefix, _ in FIGHTERS:
        folder = os.path.join(root, prefix, "selections")
        if not os.path.isdir(folder):
            continue
        names = sorted(n for n in os.listdir(folder) if n.lower().endswith(".wav"))
        settings = {}
        if os.path.isfile(os.path.join(folder, "voice.ini")):
            with open(os.path.join(folder, "voice.ini"), encoding="utf-8") as f:
                for line in f:
                    key, equals, value = line.strip().partition("=")
                    if equals and not key.startswith("#"):
                        settings[key.strip()] = float(value)
        mapping[prefix] = {"clips": names, "settings": settings}
        clips += len(names)
    os.makedirs("tools", exist_ok=True)
    with open(os.path.join("tools", "doa4_voice_selections.json"), "w", encoding="utf-8") as f:
        json.dump(mapping, f, indent=2)
    print("Saved %d fighters and %d clips to tools/doa4_voice_selections.json" % (len(mapping), clips))
    sys.exit(0)
for prefix, stem in FIGHTERS:
    folder = os.path.join("private", "doa4-voice-all", prefix)
    names = [stem + "_" + tag + "_01.wav" for tag in ("HIT_LV1", "HIT_LV2", "HIT_LV3", "KO")]
    for name in names:
        write(os.path.join(folder, name), wav(0.25))
    selections = os.path.join(folder, "selections")
    if not os.path.isdir(selections):
        os.makedirs(selections)
        for name in names:
            shutil.copy(os.path.join(folder, name), selections)
    print("Imported %d clips for %s" % (len(names), prefix))
