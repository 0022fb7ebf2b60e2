# PadWin: build everything (stubs included), run the tests, start the program. See README.md.
CONFIG ?= Debug
APP := src/bin/$(CONFIG)/net48
TESTS := tests/PadWin.Tests/bin/$(CONFIG)/net48
XUNIT := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48
export MONO_IOMAP := all

.PHONY: build test run selftest clean

build:
	$(MAKE) -C stubs && mkdir -p stubs/out
	dotnet build tests/PadWin.Tests/PadWin.Tests.csproj -c $(CONFIG) -nologo -v q
	find stubs/out -name '*.so' -exec cp {} $(APP)/ \; -exec cp {} $(TESTS)/ \;

# The runner sits beside the tests and runs them in its own AppDomain, not a new one: the base
# directory is the tests' (where the stubs are) and no AppDomain unload has to stop their threads.
test: build
	cp $(XUNIT)/xunit.console.exe $(XUNIT)/xunit.console.exe.config $(XUNIT)/xunit.runner.*.dll $(TESTS)/
	xvfb-run -a mono $(TESTS)/xunit.console.exe $(TESTS)/PadWin.Tests.dll -parallel none -noappdomain

run: build
	$(if $(DISPLAY),,xvfb-run -a) mono $(APP)/PadWin.exe $(ARGS)

selftest: build
	mono $(APP)/PadWin.exe --selftest

clean:
	$(MAKE) -C stubs clean
	rm -rf src/bin src/obj tests/PadWin.Tests/bin tests/PadWin.Tests/obj
