# make: builds bin/GTX4CMD.exe and the stand-in bin/libGTX4Api.so; make test: runs the tests too.
all:
	dotnet build src/GTX4CMD.csproj -o bin
	gcc -O2 -shared -fPIC -o bin/libGTX4Api.so stubs/GTX4Api.c -lpng -lz

test: all
	bash tests/run.sh

.PHONY: all test
