#!/usr/bin/env python3
"""Makes an update release of the comment reader from a build output folder.

Writes into OUT: the package (every file of the build, zipped), one patch per older build given
with --from (only the files that differ from that build), and the feed
CylaVik-Comment-Reader-stable.json in the format ReaderRelease (src/ReaderRelease.cs) reads. The
version comes from the exe's file version. The files of OUT go to the folder the program reads its
feed from (https://updates.example/assets/downloads/), or to BASE_URL given with --base-url.

    python3 tools/make-release.py BUILD OUT [--from OLDER_BUILD ...] [--base-url URL]
"""
import argparse
import hashlib
import json
import os
import struct
import zipfile

EXE = "CylaVikCommentReader.exe"
FEED = "CylaVik-Comment-Reader-stable.json"
SKIP = ("_reader-update-", "_reader-backup-")


def files(root):
    """Relative paths of the build's files, leaving out the updater's own folders."""
    found = []
    for here, dirs, names in os.walk(root):
        dirs[:] = sorted(d for d in dirs if not (here == root and d.startswith(SKIP)))
        found += [os.path.relpath(os.path.join(here, n), root).replace(os.sep, "/") for n in sorted(names)]
    return found


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def file_version(exe):
    """The four-part file version from the exe's VS_FIXEDFILEINFO."""
    with open(exe, "rb") as f:
        data = f.read()
    at = data.find(struct.pack("<I", 0xFEEF04BD))
    if at < 0:
        raise SystemExit(exe + " has no version resource")
    ms, ls = struct.unpack_from("<II", data, at + 8)
    return "%d.%d.%d.%d" % (ms >> 16, ms & 0xFFFF, ls >> 16, ls & 0xFFFF)


def pack(build, names, out):
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for name in names:
            z.write(os.path.join(build, name), name)
    return {"size": os.path.getsize(out), "sha256": sha256(out)}


def main():
    p = argparse.ArgumentParser(description="Make an update release (feed, package, patches) from a build.")
    p.add_argument("build", help="build output folder holding " + EXE)
    p.add_argument("out", help="folder to write the release into")
    p.add_argument("--from", dest="older", action="append", default=[], help="an older build to make a patch from")
    p.add_argument("--base-url", default="https://updates.example/assets/downloads/", help="where OUT's files are served")
    a = p.parse_args()
    os.makedirs(a.out, exist_ok=True)
    version = file_version(os.path.join(a.build, EXE))
    names = files(a.build)
    package = "CylaVik-Comment-Reader-%s.zip" % version
    feed = {"version": version, "package": a.base_url.rstrip("/") + "/" + package}
    feed.update(pack(a.build, names, os.path.join(a.out, package)))
    feed["patches"] = []
    for older in a.older:
        old_exe = os.path.join(older, EXE)
        changed = [n for n in names if not os.path.isfile(os.path.join(older, n))
                   or sha256(os.path.join(older, n)) != sha256(os.path.join(a.build, n))]
        name = "CylaVik-Comment-Reader-%s-from-%s.zip" % (version, file_version(old_exe))
        patch = {"from": sha256(old_exe), "url": name}
        patch.update(pack(a.build, changed, os.path.join(a.out, name)))
        feed["patches"].append(patch)
    with open(os.path.join(a.out, FEED), "w", encoding="utf-8") as f:
        json.dump(feed, f, indent=2)
    print("%s: %s (%d bytes), %d patch(es)" % (FEED, package, feed["size"], len(feed["patches"])))


if __name__ == "__main__":
    main()
