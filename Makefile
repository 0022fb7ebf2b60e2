# PadWin: build everything (stubs included), run the tests, start the program. See README.md.
CONFIG ?= Debug
APP := src/bin/$(CONFIG)/net48
TESTS := tests/PadWin.Tests/bin/$(CONFIG)/net48
XUNIT := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export MONO_IOMAP := all

.PHONY: build test run selftest clean

build:
	$(MAKE) -C stubs && mkdir -p stubs/out
	dotnet build tests/PadWin.Tests/PadWin.Tests.csproj -c $(CONFIG) -nologo -v q
	find stubs/out -name '*.so' -exec cp {} $(APP)/ \; -exec cp {} $(TESTS)/ \;

test: build
	xvfb-run -a mono $(XUNIT) $(TESTS)/PadWin.Tests.dll -parallel none -noshadow

run: build
	$(if $(DISPLAY),,xvfb-run -a) mono $(APP)/PadWin.exe $(ARGS)

selftest: build
	mono $(APP)/PadWin.exe --selftest

clean:
	$(MAKE) -C stubs && mkdir -p stubs/out clean
	rm -rf src/bin src/obj tests/PadWin.Tests/bin tests/PadWin.Tests/obj
