#!/bin/sh
# Regenerates Content/: placeholder .xnb files (this tool) and the hud SpriteFont (dotnet-mgcb 3.8.3, fonts-dejavu-core).
set -e
cd "$(dirname "$0")/../.."
dotnet build tools/ContentGen/ContentGen.csproj --artifacts-path /tmp/contentgen-art -v q
dotnet /tmp/contentgen-art/bin/ContentGen/debug/ContentGen.dll Content
MGCB=${MGCB:-/tmp/mgcb/mgcb}
[ -x "$MGCB" ] || dotnet tool install --tool-path /tmp/mgcb dotnet-mgcb --version 3.8.3
(cd Content && $MGCB /platform:DesktopGL /profile:HiDef /outputDir:. /intermediateDir:/tmp/contentgen-mgcb /importer:FontDescriptionImporter /processor:FontDescriptionProcessor /build:Fonts/hud.spritefont)
