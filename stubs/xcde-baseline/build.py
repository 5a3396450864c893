"""Stand-in for the runtime release's build entry, whose recompiling toolchain can't be had here.

It walks the same steps and writes the same files as the real build, so the launcher's setup,
progress and Ready check run for real: setup/status.json through every step, the build ID read
from the NUP, and xcde.exe (the stand-in game beside this file), launch.env, xc2_rt.dll and,
unless --no-streamline, the DLSS interposer as placeholders.
"""
import argparse, datetime, hashlib, json, os, shutil, sys

parser = argparse.ArgumentParser()
parser.add_argument("--install", required=True)
parser.add_argument("--nup", required=True)
parser.add_argument("--check-only", action="store_true")
parser.add_argument("--no-streamline", action="store_true")
args = parser.parse_args()
started = datetime.datetime.now(datetime.timezone.utc).isoformat()


def status(state, step=None, percent=0):
    path = os.path.join(args.install, "setup", "status.json")
    now = datetime.datetime.now(datetime.timezone.utc).isoformat()
    with open(path + ".tmp", "w") as file:
        json.dump({"state": state, "step": step, "progress": {"percent": percent}, "started_at": started, "updated_at": now}, file)
    # Replaced whole, so the launcher never reads half a status.
    os.replace(path + ".tmp", path)


def build_id(report):
    digest, done, reported = hashlib.sha256(), 0, -1
    try:
        size = os.path.getsize(args.nup)
        with open(args.nup, "rb") as nup:
            for chunk in iter(lambda: nup.read(1 << 20), b""):
                digest.update(chunk)
                done += len(chunk)
                if 100 * done // size > reported:
                    reported = 100 * done // size
                    report(reported)
    except OSError as error:
        sys.exit("Preflight failed. The NUP file can't be read: %s." % error.strerror)
    return digest.hexdigest()[:16].upper()


def placeholder(*parts):
    path = os.path.join(args.install, *parts)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as file:
        file.write("placeholder written by the build stand-in\n")


if args.check_only:
    print("The NUP holds build %s, ready to install." % build_id(lambda percent: None))
    sys.exit(0)
for step in ("tools", "doctor"):
    status("running", step)
print("Extracting game files...")
identity = build_id(lambda percent: status("running", "ingest", percent))
print("Build ID %s." % identity)
status("running", "lift")
status("running", "link")
shutil.copy2(os.path.join(os.path.dirname(os.path.abspath(__file__)), "xcde.exe"), os.path.join(args.install, "xcde.exe"))
with open(os.path.join(args.install, "launch.env"), "w") as file:
    file.write("XCDE_BUILD_ID=%s\n" % identity)
placeholder("xc2_rt.dll")
status("running", "link", 100)
if not args.no_streamline:
    status("running", "streamline")
    placeholder("user", "streamline", "sl.interposer.dll")
status("done")
print("The game is built in %s." % args.install)
