# Liberty Hand: build the mod against the stand-in ScriptHook (stubs/) and lay out a game folder.
#   make          build everything and lay out build/game/ (default)
#   make stubs    only the stand-in (ScriptHookDotNet.dll, LibertyHandHost.exe, native libraries)
#   make run      cd build/game && mono LibertyHandHost.exe (commands on standard input)
#   make test     the tests
#   make clean
DOTNET ?= dotnet
CONFIG ?= Release
CC = gcc
GAME := build/game
BIN := build/bin
NATIVE := $(BIN)/native
DOTNET_FLAGS := -c $(CONFIG) -nologo -v q

.PHONY: all build stubs host natives mod layout layout-stubs run test clean
all: build
build: stubs mod layout

natives: $(NATIVE)/libLibertyHandWin32.so $(NATIVE)/LibertyHandAuraTrace.dll $(NATIVE)/LibertyHandAura.dll

$(NATIVE)/libLibertyHandWin32.so: stubs/native/win32.c
	@mkdir -p $(NATIVE)
	$(CC) -O2 -Wall -shared -fPIC -o $@ $< -ldl
$(NATIVE)/LibertyHandAuraTrace.dll: stubs/native/aura_trace.c
	@mkdir -p $(NATIVE)
	$(CC) -O2 -Wall -shared -fPIC -o $@ $<
$(NATIVE)/LibertyHandAura.dll: stubs/native/aura.c
	@mkdir -p $(NATIVE)
	$(CC) -O2 -Wall -shared -fPIC -o $@ $< -ldl

stubs: natives host layout-stubs

host:
	$(DOTNET) build stubs/Host/Host.csproj $(DOTNET_FLAGS)

mod:
	$(DOTNET) build LibertyHand.csproj $(DOTNET_FLAGS)

# The game folder: host and ScriptHook at the top, the mod and its natives in scripts/.
layout-stubs: natives host
	@mkdir -p $(GAME)/scripts
	cp $(BIN)/Host/LibertyHandHost.exe $(BIN)/Host/ScriptHookDotNet.dll $(GAME)/
	cp $(NATIVE)/libLibertyHandWin32.so $(NATIVE)/LibertyHandAura.dll $(NATIVE)/LibertyHandAuraTrace.dll $(GAME)/scripts/
	cp stubs/native/LibertyHand.net.dll.config $(GAME)/scripts/

layout: layout-stubs mod
	cp $(BIN)/LibertyHand/LibertyHand.net.dll $(GAME)/scripts/
	if [ -f src/LibertyHand.ini ]; then cp src/LibertyHand.ini $(GAME)/scripts/LibertyHand.ini; fi

run:
	cd $(GAME) && mono LibertyHandHost.exe

# The tests: xunit 2.9.3 on net48, run under Mono by xunit.runner.console from the NuGet cache.
NUGET_PACKAGES ?= $(shell $(DOTNET) nuget locals global-packages -l | sed 's/^global-packages: //')
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
test: build
	$(DOTNET) build tests/LibertyHand.Tests/LibertyHand.Tests.csproj $(DOTNET_FLAGS)
	mono $(XUNIT) $(BIN)/LibertyHand.Tests/LibertyHand.Tests.dll -parallel none -noshadow

clean:
	rm -rf build bin obj stubs/*/bin stubs/*/obj
