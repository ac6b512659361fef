# Builds the program for net48, the stand-ins beside it and the tests, and runs the tests under
# Mono and Xvfb, on loopback only. `make run` starts the program under Xvfb with its stand-ins,
# on loopback only.
OUT := bin/Release/net48
TESTS := tests/TCPViewerPro.Tests/bin/Release/net48
RUNNER := $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe
DISPLAY_CMD := xvfb-run -a -s "-screen 0 1500x900x24"
# The program checks for updates when it starts; it runs in a network namespace of its own with
# loopback only, so that nothing leaves this machine. NET= runs it in the machine's own network.
NET := unshare -n sh -c 'ip link set lo up && exec "$$@"' sh
# The tests' namespace also has a mount namespace of its own, in which tests/hosts points GitHub's
# names at the release stand-in on loopback.
TEST_NET := unshare -n -m sh -c 'ip link set lo up && mount --bind "$(CURDIR)/tests/hosts" /etc/hosts && exec "$$@"' sh

.PHONY: build check run
build:
	dotnet build TCPViewerPro.csproj -c Release -nologo -v q
	dotnet build tests/TCPViewerPro.Tests/TCPViewerPro.Tests.csproj -c Release -nologo -v q
	gcc -shared -fPIC -O2 -Wall -o $(OUT)/libiphlpapi.so stubs/iphlpapi/iphlpapi.c
	cp stubs/netsh/netsh.exe $(OUT)/netsh.exe
	cp $(OUT)/libiphlpapi.so $(OUT)/netsh.exe $(TESTS)/

check: build
	cd $(TESTS) && HOME=$$(mktemp -d) MONO_IOMAP=all $(TEST_NET) $(DISPLAY_CMD) mono $(RUNNER) TCPViewerPro.Tests.dll -noshadow -parallel none

run:
	cd $(OUT) && MONO_IOMAP=all $(NET) $(DISPLAY_CMD) mono TCPViewerPro.exe
