"""Stand-in for the Connect package's connection probe (status_probe.py in the payload).

Reads the saved pairing and the device's state at the Connect service stand-in (the folder in
ZALNONIA_SERVICE, file devices/ID). Exit codes: 0 online, 10 unpaired (no pairing file or no record),
11 offline until --timeout seconds have passed, 12 status unreadable, 13 revoked. --since is
accepted; the stand-in service keeps no contact times.
"""
import argparse
import json
import os
import sys
import time

parser = argparse.ArgumentParser()
parser.add_argument("--timeout", type=float, default=0)
parser.add_argument("--since", type=float, default=0)
args = parser.parse_args()
pairing = os.path.join(os.path.expanduser("~"), ".zalnonia-remote", "device.json")
if not os.path.isfile(pairing):
    sys.exit(10)
service = os.environ.get("ZALNONIA_SERVICE", "")
if not os.path.isdir(service):
    sys.exit(12)
with open(pairing, encoding="utf-8") as saved:
    record = os.path.join(service, "devices", json.load(saved)["device"])
deadline = time.monotonic() + args.timeout
while True:
    if not os.path.isfile(record):
        sys.exit(10)
    with open(record, encoding="utf-8") as device:
        state = device.read().strip()
    if state != "offline":
        sys.exit({"online": 0, "revoked": 13}.get(state, 12))
    if time.monotonic() >= deadline:
        sys.exit(11)
    time.sleep(1)
