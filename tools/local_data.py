"""Save, mod and shader cache actions of the launcher on one install folder.

Usage: local_data.py INSTALL COMMAND [ARGS...]. Prints one sentence saying what it did; an error
exits 1 with one sentence saying what to fix.
"""
import datetime, os, re, shutil, sys

install, command, arguments = sys.argv[1], sys.argv[2], sys.argv[3:]
data = os.path.join(install, "monado-data")
save = os.path.join(install, "save")


def valid_name(name):
    # The launcher's LocalFiles.ValidName: an ordinary Windows folder name, never a path.
    return (re.fullmatch(r"[A-Za-z0-9][A-Za-z0-9 _.-]{0,63}", name) is not None and not name.endswith((".", " "))
            and not re.fullmatch(r"(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])", name.split(".")[0].rstrip(), re.IGNORECASE))


def has_files(folder):
    return any(files for _, _, files in os.walk(folder))


def free_name(folder, name):
    # Makes the folder, then adds -2, -3 and so on to the name until it is not taken there.
    os.makedirs(folder, exist_ok=True)
    candidate, number = name, 1
    while os.path.lexists(os.path.join(folder, candidate)):
        number += 1
        candidate = "%s-%d" % (name, number)
    return os.path.join(folder, candidate)


def stamp():
    # Sorts oldest to newest as text.
    return datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f")


def backup(label=None):
    if not os.path.isdir(save) or not has_files(save):
        return None
    name = stamp() + ("-" + label if label else "")
    if not valid_name(name):
        sys.exit("Use a backup label with letters, numbers, dots, hyphens or underscores.")
    target = free_name(os.path.join(data, "save-backups"), name)
    shutil.copytree(save, target)
    return os.path.basename(target)


def package(profile, name):
    if not name:
        sys.exit("Enter a package name first.")
    if not valid_name(name):
        sys.exit("Use a package name with letters, numbers, spaces, dots, hyphens or underscores.")
    mods = os.path.join(data, "profiles", profile, "mods")
    if not valid_name(profile) or not os.path.isdir(mods):
        sys.exit("The profile %s has no mods folder; create the profile first." % profile)
    return os.path.join(mods, name)


if command == "backup":
    label = arguments[1] if arguments[:1] == ["--label"] else None
    made = backup(label)
    print("Saves backed up as %s." % made if made else "There are no save files to back up yet.")
elif command == "restore":
    snapshot = os.path.join(data, "save-backups", arguments[0])
    if not valid_name(arguments[0]) or not os.path.isdir(snapshot):
        sys.exit("There is no snapshot named %s; choose one from the list." % arguments[0])
    earlier = backup("before-restore")
    shutil.rmtree(save, ignore_errors=True)
    shutil.copytree(snapshot, save)
    print("Restored %s%s." % (arguments[0], "; the earlier save is backed up as " + earlier if earlier else ""))
elif command == "import-romfs":
    target = package(arguments[0], arguments[1])
    romfs = os.path.join(arguments[2], "romfs")
    if not os.path.isdir(romfs) or not has_files(romfs):
        sys.exit("Choose a folder that holds a romfs folder with the replacement files.")
    shutil.copytree(romfs, os.path.join(target, "romfs"), dirs_exist_ok=True)
    print("RomFS files imported into %s." % arguments[1])
elif command == "import-cheats":
    target = package(arguments[0], arguments[1])
    build = os.path.splitext(os.path.basename(arguments[2]))[0].upper()
    if not re.fullmatch(r"[0-9A-F]{16}", build) or not arguments[2].lower().endswith(".txt"):
        sys.exit("Choose a cheat file named for its build ID, such as 0123456789ABCDEF.txt.")
    with open(arguments[2], encoding="utf-8", errors="replace") as file:
        if not re.search(r"^\[([^\]\r\n\t]+)\]\s*$", file.read(), re.MULTILINE):
            sys.exit("The cheat file holds no [Cheat name] entries.")
    installed = None
    if os.path.isfile(os.path.join(install, "launch.env")):
        with open(os.path.join(install, "launch.env")) as file:
            installed = next((line.strip()[14:].upper() for line in file if line.startswith("XCDE_BUILD_ID=")), None)
    if build != installed:
        sys.exit("These cheats are for build %s, but the installed game is build %s; choose the file for the installed build." % (build, installed or "unknown"))
    os.makedirs(os.path.join(target, "cheats"), exist_ok=True)
    shutil.copyfile(arguments[2], os.path.join(target, "cheats", build + ".txt"))
    print("Cheats for build %s imported into %s." % (build, arguments[1]))
elif command == "remove-mod":
    source = package(arguments[0], arguments[1])
    if not os.path.isdir(source):
        sys.exit("There is no package named %s in this profile." % arguments[1])
    target = free_name(os.path.join(data, "removed-mods", arguments[0]), arguments[1])
    shutil.move(source, target)
    print("Moved %s to the removed mods folder as %s." % (arguments[1], os.path.basename(target)))
elif command == "archive-cache":
    cache = os.path.join(install, "user", "shader")
    if not os.path.isdir(cache):
        print("There is no shader cache to archive.")
    else:
        target = free_name(os.path.join(data, "shader-cache-archive"), stamp())
        shutil.move(cache, target)
        print("Shader cache archived as %s; shaders compile again on the next run." % os.path.basename(target))
else:
    sys.exit("Unknown command %s." % command)
