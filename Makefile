# 编译 src/ 下的代码为 src/bin/cyravan.dll, 站点的根目录是 src/
SOURCES = $(wildcard src/*.cs)
DLL = src/bin/cyravan.dll
DB = lfilesinfo.db
TESTDB = lfilesinfo-test.db

.PHONY: build run test

build: $(DLL)

$(DLL): $(SOURCES)
	mkdir -p src/bin
	mcs -target:library -out:$@ -r:System.Web -r:System.Data -r:System.Configuration $(SOURCES)

run: build
	host/serve.sh $(DB)

test: build
	rm -f $(TESTDB)
	UPLOAD_DIR=$(CURDIR)/src/uploadfiles host/serve.sh $(TESTDB) dotnet test tests
