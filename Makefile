# make test: builds the stand-ins' C pieces, both projects and the tests, then runs the tests.
# make run: starts the controller stand-in on loopback and the program (see README.md).
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
MONO_ENV = MONO_IOMAP=all LD_PRELOAD=$(CURDIR)/stubs/serial/libptyserial.so
OUT = VirtualHMI/bin/Debug/net48

build: stubs/serial/libptyserial.so stubs/ftd2xx/libFTD2XX.so
	dotnet build tests/Tests.csproj

stubs/serial/libptyserial.so: stubs/serial/ptyserial.c
	gcc -shared -fPIC -O2 -o $@ $< -ldl

stubs/ftd2xx/libFTD2XX.so: stubs/ftd2xx/ftd2xx.c
	gcc -shared -fPIC -O2 -o $@ $<

test: build
	cd tests/bin/Debug/net48 && $(MONO_ENV) xvfb-run -a mono $(XUNIT) Tests.dll -noshadow

run: build
	python3 stubs/device/device.py 1 2 --tcp-server 502 & dev=$$!; sleep 1; \
	socat pty,link=/dev/ttyS9,rawer tcp:127.0.0.1:502 & line=$$!; \
	cd $(OUT) && $(MONO_ENV) mono VirtualHMI.exe; kill $$dev $$line

.PHONY: build test run
