#!/bin/sh
# Builds the stand-in Paper server (PaperServer.java) into <output folder>/paper.jar.
# Usage: build.sh [output folder]; the default is build/ beside this script. Needs javac and jar.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/build}
mkdir -p "$out/classes"
javac -d "$out/classes" "$here/PaperServer.java"
jar --create --file "$out/paper.jar" --main-class PaperServer -C "$out/classes" .
