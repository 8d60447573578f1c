#!/usr/bin/env python3
"""Stand-in for the Ringfall download server.

    release.py FOLDER VERSION [PORT]

Makes a release of VERSION in FOLDER: Ringfall-VERSION.zip, holding the stand-in game as
Ringfall/Ringfall.exe and the built Setup as Ringfall/RingfallSetup.exe, and latest.json naming
it with its SHA-256 and size. With a PORT it then serves FOLDER on 127.0.0.1 with Python's
http.server until it is stopped; run it again without a PORT to move the same server to a new
version.
"""
import functools, hashlib, http.server, json, os, sys, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
GAME = os.path.join(HERE, "bin", "Ringfall.exe")
SETUP = os.path.join(HERE, "..", "src", "bin", "Debug", "net48", "RingfallSetup.exe")


def release(folder, version):
    os.makedirs(folder, exist_ok=True)
    name = "Ringfall-%s.zip" % version
    path = os.path.join(folder, name)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        z.write(GAME, "Ringfall/Ringfall.exe")
        z.write(SETUP, "Ringfall/RingfallSetup.exe")
    with open(path, "rb") as f:
        data = f.read()
    latest = {"version": version, "zip": name, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}
    # Written aside and renamed, so a running server never hands out half a file.
    with open(os.path.join(folder, "latest.json.tmp"), "w") as f:
        json.dump(latest, f)
    os.replace(os.path.join(folder, "latest.json.tmp"), os.path.join(folder, "latest.json"))


if __name__ == "__main__":
    if len(sys.argv) not in (3, 4):
        sys.exit(__doc__)
    release(sys.argv[1], sys.argv[2])
    if len(sys.argv) == 4:
        handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
        http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3])), handler).serve_forever()
