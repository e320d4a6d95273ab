"""Stand-in for the release server, tools\\update.py check|install: the newest release's version is
the first line of the file named by the environment variable RELEASE_FEED."""
import os
import re
import sys


def numbers(version):
    parts = [int(p) for p in re.findall(r"\d+", version)]
    while parts and parts[-1] == 0:
        parts.pop()
    return parts


try:
    with open(os.environ["RELEASE_FEED"], encoding="utf-8") as f:
        newest = f.readline().strip()
except (KeyError, OSError):
    print("Could not reach the release server")
    sys.exit(1)
with open("VERSION", encoding="utf-8") as f:
    current = f.readline().strip()
newer = numbers(newest) > numbers(current)
if sys.argv[1:] == ["install"]:
    if not newer:
        print("Version " + current + " is already the newest")
        sys.exit(1)
    with open("VERSION", "w", encoding="utf-8") as f:
        f.write(newest + "\n")
    print(newest)
elif newer:
    print(newest)
