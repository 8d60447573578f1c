# Builds the program and the stand-ins in stubs/, then runs the tests under Mono.
export MONO_IOMAP := all
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin

test: build
	dotnet test tests

build: stubs/bin/libole32.so stubs/bin/libshell32.so stubs/bin/Ringfall.exe
	dotnet build src

stubs/bin/lib%.so: stubs/shell.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -Wall -o $@ $<

stubs/bin/Ringfall.exe: stubs/Ringfall.cs
	mkdir -p stubs/bin
	mcs -out:$@ $<

.PHONY: test build
