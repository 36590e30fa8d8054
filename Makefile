# Сборка всего решения и заглушки stubs/native, запуск тестов под Mono (см. README.md)
XUNIT = $(shell dotnet nuget locals global-packages -l | sed "s/^global-packages: //")xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

build:
	dotnet build Security.sln
	$(MAKE) -C stubs/native

test: build
	cd bin/Debug && LANG=C.UTF-8 MONO_IOMAP=all xvfb-run -a mono $(XUNIT) Security.Tests.dll -xml ../../tests/results.xml -parallel none -noshadow -appdomains denied

.PHONY: build test
