#!/usr/bin/env bash
# Starts the stand-in server on a copy of its sample data and the example host for
# word, excel or powerpoint, with the add-in loaded, under Mono.
set -euo pipefail
cd "$(dirname "$0")"
kind="${1:?usage: ./start.sh word|excel|powerpoint}"
port="${GARNERA_PORT:-8780}"
dotnet build GarneRa.slnx -c Release -nologo -v q >/dev/null
run="${TMPDIR:-/tmp}/garnera-run"
mkdir -p "$run/data"
[ -f "$run/data/data.xml" ] || cp stubs/Server/data/data.xml "$run/data/"
cat > "$run/client.xml" <<XML
<client root="$run/work">
  <server id="1" address="http://127.0.0.1:$port/" user="1" token="alice-token"/>
  <profile key="DsNsx\MSOfficeDlgApps\Files\WINWORD.EXE" name="DefaultFileTypes" editor="MS Word 2007" value="Word Document (*.docx); Word 97-2003 Document (*.doc)"/>
  <profile key="DsNsx\MSOfficeDlgApps\Files\EXCEL.EXE" name="DefaultFileTypes" editor="MS Excel 2007" value="Excel Workbook (*.xlsx); CSV (Comma delimited) (*.csv)"/>
  <profile key="DsNsx\MSOfficeDlgApps\Files\POWERPNT.EXE" name="DefaultFileTypes" editor="MS PowerPoint 2007" value="PowerPoint Presentation (*.pptx)"/>
</client>
XML
export MONO_IOMAP=all GARNERA_CLIENT_SETTINGS="$run/client.xml"
mono stubs/Server/bin/Release/net48/GarneRa.Server.exe "$port" "$run/data" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
echo "server data: $run/data/data.xml"
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a -s "-screen 0 1280x800x24" mono stubs/Host/bin/Release/net48/GarneRa.Host.exe "$kind"
else
    mono stubs/Host/bin/Release/net48/GarneRa.Host.exe "$kind"
fi
