#!/usr/bin/env bash
# Runs bin/GTX4CMD.exe (and the stand-in bin/libGTX4Api.so) as a user does, in a temporary
# folder with a printer folder printers/127.0.0.1; `make test` builds both and runs this.
# tests/rgb.png: 20x10 at 600 dpi, its top left quarter red, the rest white; tests/rgba.png: top half opaque blue, bottom half transparent.
export TZ=UTC
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work" || exit 1
cp "$root/option.xml" "$root"/tests/*.png .
passed=0 failed=0

gt() { mono "$root/bin/GTX4CMD.exe" "$@"; }
# check NAME EXPECTED ACTUAL
check() {
	if [ "$2" == "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: expected [$2], got [$3]"; fi
}
# code EXPECTED-RESULT ARGS...: the exit code against the command's result (Linux keeps its low byte)
code() {
	local want=$(($1 & 255)); shift
	gt "$@" > /dev/null 2>&1
	check "$*" "$want" "$?"
}
field() { sed -n "s:.*<$2>\(.*\)</$2>.*:\1:p" "$1"; }
# fields JOB NAME...: the header fields of a job file, as extract writes them
fields() {
	local job=$1 f out=; shift
	gt extract -A "$job" -X x.xml > /dev/null
	for f in "$@"; do out+="$f=$(field x.xml "$f") "; done
	echo "$out"
}
# box JOB: the preview's size, and the size and place of what is inked in it
box() { gt extract -A "$1" -I box.png > /dev/null && identify -format '%wx%h %@' box.png; }
# corner: the colour at the top left of the image in the last box
corner() { identify -format '%[pixel:p{4190,0}]' box.png; }
option() { sed "$1" option.xml > "$2"; }
option 's:<byInk>0:<byInk>2:' both.xml
option 's:<byInk>0:<byInk>2:; s:<bPause>false:<bPause>true:; s:<byHighlight>0:<byHighlight>7:' poly.xml
option 's:<byInk>0:<byInk>2:; s:<bPause>false:<bPause>true:; s:<byDoublePrint>0:<byDoublePrint>1:' rev.xml
option 's:<bPause>false:<bPause>true:' pause.xml

# Checks before the printer library
code 0
code -3002 frobnicate
code -3103 print -X option.xml -I none.png -A job.arx4 -R 1000
code -3104 print -X option.xml -I rgb.png -P 127.0.0.1 -N localhost -R 1000
code -3108 print -X option.xml -I rgb.png -A job.arx4 -R 1000 -S 01000100
code -3107 print -X option.xml -I rgb.png -A job.arx4 -R 1000 -L 12x
echo '<other/>' > other.xml
code -3201 print -X other.xml -I rgb.png -A job.arx4 -R 1000

# print to a job file, and extract
code 0 print -X option.xml -I rgb.png -A job.arx4 -R 1000
check "print: centred at the top" "8400x10 10x5+4190+0 srgb(255,0,0)" "$(box job.arx4) $(corner)"
check "print: header" "szJobName=rgb.png byInk=0 byWInkVer=1 szPlatenSize=14x16 " \
	"$(fields job.arx4 szJobName byInk byWInkVer szPlatenSize)"
gt print -X option.xml -I rgb.png -A job.arx4 -R 1000 -L 01000200
check "print -L" "8400x482 10x5+236+472" "$(box job.arx4)"
gt print -X option.xml -I rgb.png -A job.arx4 -R 1000 -L 100,200 -D 90
check "print -D" "8400x487 5x10+246+467" "$(box job.arx4)"
gt print -X option.xml -I rgb.png -A job.arx4 -R 1000 -O -127,127
check "print -O" "8400x310 10x5+3890+300" "$(box job.arx4)"
gt print -X option.xml -I rgb.png -A job.arx4 -S 00850042
check "print -S" "8400x99" "$(box job.arx4 | cut -d' ' -f1)"
gt print -X option.xml -I rgb.png -A job.arx4 -R 1000 -W
check "print -W: white inked" "8400x10 20x10+4190+0" "$(box job.arx4)"
gt print -X option.xml -I rgba.png -A job.arx4 -R 1000
check "print alpha, ink 0" "8400x10 20x5+4190+0" "$(box job.arx4)"
gt print -X both.xml -I rgba.png -A job.arx4 -R 1000
check "print alpha through the mask job" "8400x10 20x5+4190+0" "$(box job.arx4)"
code 0 print -X both.xml -I rgb.png -AW white.arx4 -AC colour.arx4 -R 1000
check "print -AW -AC" "byInk=1 byInk=0 " "$(fields white.arx4 byInk)$(fields colour.arx4 byInk)"
gt print -X both.xml -I rgb.png -A all.arx4 -AW white.arx4 -R 1000
check "print -A -AW" "byInk=2 byInk=1 " "$(fields all.arx4 byInk)$(fields white.arx4 byInk)"
check "extract -X to standard output" "rgb.png" "$(gt extract -A all.arx4 -X | field /dev/stdin szJobName)"
gt extract -A all.arx4 -I small.png -S 08400100
check "extract -I -S" "840x1" "$(identify -format '%wx%h' small.png)"
sed '/byWInkVer/d' option.xml > nover.xml
sed 's:<byWInkVer>1:<byWInkVer>2:' option.xml > ver2.xml
gt print -X nover.xml -I rgb.png -A v1.arx4 -R 1000
gt print -X ver2.xml -I rgb.png -A v2.arx4 -R 1000
check "byWInkVer defaults to 1" "byWInkVer=1 byWInkVer=2 " "$(fields v1.arx4 byWInkVer)$(fields v2.arx4 byWInkVer)"
code -1999 extract -A option.xml -X x.xml

# print modes, each let through and refused
code 0 print -X both.xml -I rgb.png -A mmb.arx4 -R 1000 -MMB
check "print -MMB" "byInk=2 byChoke=10 " "$(fields mmb.arx4 byInk byChoke)"
code -1106 print -X option.xml -I rgb.png -A mmb.arx4 -R 1000 -MMB
code 0 print -X both.xml -I rgb.png -A mmc.arx4 -R 1000 -MMC
code -1106 print -X option.xml -I rgb.png -A mmc.arx4 -R 1000 -MMC
code 0 print -X poly.xml -I rgb.png -A poly.arx4 -R 1000 -POLY
check "print -POLY" "byInk=2 byHighlight=7 " "$(fields poly.arx4 byInk byHighlight)"
code -1108 print -X both.xml -I rgb.png -A poly.arx4 -R 1000 -POLY
code 0 print -X rev.xml -I rgb.png -A rev.arx4 -R 1000 -REVERSAL
check "print -REVERSAL" "byInk=2 byDoublePrint=1 " "$(fields rev.arx4 byInk byDoublePrint)"
check "print -REVERSAL: mirrored" "8400x10 10x5+4200+0" "$(box rev.arx4)"
code -1119 print -X both.xml -I rgb.png -A rev.arx4 -R 1000 -REVERSAL

# merge and separate
code 0 merge -I white.arx4 -A colour.arx4 -W 5 -O merged.arx4
check "merge" "byInk=2 " "$(fields merged.arx4 byInk)"
code 0 separate -I merged.arx4 -W w.arx4 -C c.arx4
check "separate" "byInk=1 byInk=0 " "$(fields w.arx4 byInk)$(fields c.arx4 byInk)"

# The printer
printer=printers/127.0.0.1
mkdir -p $printer
echo G4X123456 > $printer/serial
echo 00:80:77:12:34:56 > $printer/mac
log() { cut -d' ' -f2- $printer/log | tr '\n' ';'; }
code 0 print -X option.xml -I rgb.png -N localhost -R 1000
code 0 print -X option.xml -I rgba.png -P 127.0.0.1 -R 1000
check "print to a printer" "print rgb.png;print rgba.png;" "$(log)"
check "the printer keeps the job" "byInk=0 szJobName=rgba.png " "$(fields $printer/job.arx4 byInk szJobName)"
rm $printer/log
gt print -X both.xml -I rgb.png -N localhost -R 1000 -MMB
gt print -X poly.xml -I rgb.png -N localhost -R 1000 -POLY
gt print -X rev.xml -I rgb.png -N localhost -R 1000 -REVERSAL
check "print modes to a printer" "print rgb.png;print rgb.png;print rgb.png;" "$(log)"
rm $printer/log $printer/job.arx4
code 0 send -N localhost -A merged.arx4 -D
check "send -D: not kept" "print rgb.png;none" "$(log)$(ls $printer/job.arx4 2> /dev/null || echo none)"
code 0 send -N localhost -A mmb.arx4 -D no
code 0 send -P 127.0.0.1 -A poly.arx4
check "send: kept" "byHighlight=7 " "$(fields $printer/job.arx4 byHighlight)"
code -3306 send -N no-such-host.invalid -A poly.arx4
rm $printer/log
for control in circulation autocleaning flush printdisable menulock; do code 0 $control -N localhost; done
check "controls" "maintenance circulation;maintenance autocleaning;maintenance flush;operation printdisable;operation menulock;" "$(log)"
code 0 status -N localhost -S st.txt -O opt.txt -M mt.txt
check "status" "print disabled;menu locked;job rgb.png;ink 2;resolution 0;platen 14x16;circulation 1;autocleaning 1;flush 1;" \
	"$(cat st.txt opt.txt mt.txt | tr '\n' ';')"
gt printenable -P 127.0.0.1
gt menuunlock -N localhost
check "status after printenable, menuunlock" "print enabled;menu unlocked;" "$(gt status -N localhost -S | tr '\n' ';')"
gt print -X option.xml -I rgb.png -N localhost -R 1000
code 0 number -N localhost -D digit.txt -S serial.txt -M mac.txt
check "number" "1;G4X123456;00:80:77:12:34:56;" "$(cat digit.txt serial.txt mac.txt | tr '\n' ';')"
code 0 getlog -N localhost -L got.txt
check "getlog" "$(cat $printer/log)" "$(cat got.txt)"
code -4503 printstart -N localhost -K wrong-key
for job in "print -X option.xml -I rgb.png -R 1000" "print -X poly.xml -I rgb.png -R 1000 -POLY" \
	"print -X rev.xml -I rgb.png -R 1000 -REVERSAL" "print -X pause.xml -I rgb.png -R 1000 -REVERSAL" \
	"send -A poly.arx4" circulation "status -S" "number -D" "getlog -L got.txt"; do
	code -1999 $job -N 127.0.0.2
done

# picklog: a log of 1 Jan, 1 Mar 12:00, 2 Mar and 1 May 2026, in seconds since 2000
printf '%s\n' "820540800 print a" "825681600 operation menulock" "825724800 maintenance flush" \
	"830908800 print b" > picked.log
code 0 picklog -L picked.log -P prints.txt -O opers.txt -M maints.txt -S 1/2/2026 -E "2/3/2026 0:0:0"
check "picklog" "|825681600 operation menulock|825724800 maintenance flush" \
	"$(cat prints.txt)|$(cat opers.txt)|$(cat maints.txt)"

echo "$passed passed, $failed failed"
[ "$failed" == 0 ]
