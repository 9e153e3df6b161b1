# make test: builds the program, its tests and the stand-ins of stubs/, then runs the tests.
# make run: builds, starts the stand-in Explorer when none runs, then the program (ARGS=--background).
STUBS = stubs/libuser32.so stubs/explorer.exe
export PATH := $(CURDIR)/stubs:$(PATH)
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)

stubs/libuser32.so: stubs/user32.c
	gcc -shared -fPIC -O2 -o $@ $<

stubs/explorer.exe: stubs/explorer.c
	gcc -O2 -o $@ $<

test: $(STUBS)
	xvfb-run -a dotnet test tests

run: $(STUBS)
	dotnet build src
	pgrep -x explorer.exe >/dev/null || explorer.exe >/dev/null 2>&1 &
	mono src/bin/Debug/net48/TaskbarClockGuard.exe $(ARGS)

.PHONY: test run
