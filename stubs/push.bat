#!/bin/sh
# Stand-in for Windows starting a batch file by its name: runs the lines of the push.bat that the
# program wrote into the working folder (Mono finds this one on PATH, as that file has no run bit).
tr -d '\r' < ./push.bat | sh
