#!/bin/sh
# Builds the program and runs its jobs as a process, each test in a temporary folder
# that holds its own com.txt and serverip.txt.
cd "$(dirname "$0")/.." || exit 1
root=$(pwd)
dotnet build src || exit 1
dll="$root/src/bin/Debug/net10.0/SNESControllerServer.dll"
passed=0
failed=0

check()
{
    if [ "$1" = 0 ]
    then
        passed=$((passed + 1)); echo "PASS: $2"
    else
        failed=$((failed + 1)); echo "FAIL: $2"
    fi
}

# Waits at most 10 seconds until the command given succeeds.
wait_for()
{
    tries=0
    until "$@"
    do
        tries=$((tries + 1))
        [ "$tries" -ge 100 ] && return 1
        sleep 0.1
    done
}

# Succeeds when file $1 has at least $3 lines that hold $2.
lines_at_least()
{
    [ "$(grep -c "$2" "$1" 2>/dev/null)" -ge "$3" ] 2>/dev/null
}

# Succeeds when the Arduino stand-in has received exactly $1.
received()
{
    [ "$(cat "$dir/arduino.txt")" = "$1" ]
}

# ERROR help: com.txt names a port that is not there; the program quits on Enter.
dir=$(mktemp -d)
echo "$dir/missing" > "$dir/com.txt"
echo 127.0.0.1 > "$dir/serverip.txt"
(cd "$dir" && echo | timeout 20 dotnet "$dll" > out.txt 2>&1) &&
grep -q "^ERROR: .*$dir/missing" "$dir/out.txt" &&
grep -q "Make sure the COM port in 'com.txt' is correct." "$dir/out.txt"
check $? "ERROR help, with its cause, when the port in com.txt is not there"
rm -rf "$dir"

# Start and relay: each input written on to the Arduino stand-in, also after a
# connection that the client drops with a reset.
dir=$(mktemp -d)
echo "$dir/ttyACM0" > "$dir/com.txt"
echo 127.0.0.1 > "$dir/serverip.txt"
sh stubs/arduino.sh "$dir/ttyACM0" > "$dir/arduino.txt" &
stub=$!
wait_for test -e "$dir/ttyACM0"
(cd "$dir" && exec dotnet "$dll" < /dev/null > out.txt 2>&1) &
program=$!
wait_for lines_at_least "$dir/out.txt" "Waiting for a connection" 1 &&
printf A | socat - tcp:127.0.0.1:80 &&
wait_for lines_at_least "$dir/out.txt" "Waiting for a connection" 2 &&
socat -u /dev/null tcp:127.0.0.1:80,linger=0,shut-close &&
wait_for lines_at_least "$dir/out.txt" "Waiting for a connection" 3 &&
printf START | socat - tcp:127.0.0.1:80 &&
wait_for lines_at_least "$dir/out.txt" "^INPUT: START$" 1 &&
wait_for received ASTART
check $? "start and relay to the Arduino, also after a dropped connection"
kill "$program" "$stub" 2>/dev/null
rm -rf "$dir"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
