#!/bin/sh
# Starts ValvaRio under Mono against the example simulator of this folder: the SimConnect
# stand-in plays world.txt (copied to run/world.txt, which you may edit while it runs; add a
# line such as "D1" to run/world.keys to press that simulator key), the DirectInput stand-in
# reads joysticks.txt, and "Prepar3D v4" with scenery.cfg and the add-on package addon/ is the
# simulator installation whose scenery the program scans.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=$here/run
mkdir -p "$run"
export MONO_REGISTRY_PATH="$run/registry" XDG_CONFIG_HOME="$run/config"
key="$MONO_REGISTRY_PATH/LocalMachine/software/lockheed martin/prepar3d v4"
mkdir -p "$key" "$XDG_CONFIG_HOME/Lockheed Martin/Prepar3D v4" "/usr/share/Lockheed Martin/Prepar3D v4"
printf '<values>\n<value name="SetupPath"\ntype="string">%s</value>\n</values>\n' "$here/Prepar3D v4" > "$key/values.xml"
cp "$here/scenery.cfg" "/usr/share/Lockheed Martin/Prepar3D v4/scenery.cfg"
printf '[Package.0]\nPATH=%s\nTITLE=Example airports\nACTIVE=TRUE\n' "$here/addon" > "$XDG_CONFIG_HOME/Lockheed Martin/Prepar3D v4/add-ons.cfg"
cp "$here/world.txt" "$run/world.txt"
: > "$run/world.keys"
export SIMCONNECT_WORLD="$run/world.txt" DIRECTINPUT_JOYSTICKS="$here/joysticks.txt"
cd "$here/../../src/bin/Debug/net48"
exec mono ValvaRio.exe
