MCS = mcs -nologo -r:System.Windows.Forms.dll -r:System.Drawing.dll -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -r:System.Web.Extensions.dll
SRC = src/Setup.cs src/RemoveGame.cs
PAYLOAD = build/payload/Uninstall.exe build/payload/DonkeyKong.exe build/payload/tools/node.exe build/payload/tools/import-rom.cjs build/payload/docs/INSTALLATION.html build/payload/docs/SETUP.html

all: build/Setup.exe build/Uninstall.exe build/dkong.zip

build/Uninstall.exe: $(SRC)
	mkdir -p build && $(MCS) -target:winexe -main:RemoveGame -out:$@ $(SRC)

build/Setup.exe: $(SRC) build/payload.zip stubs/rom-manifest.json
	$(MCS) -target:winexe -main:Setup -resource:build/payload.zip,payload.zip -resource:stubs/rom-manifest.json,rom-manifest.json -out:$@ $(SRC)

build/payload.zip: $(PAYLOAD)
	rm -f $@ && cd build/payload && zip -qr ../payload.zip .

build/payload/Uninstall.exe: build/Uninstall.exe
	mkdir -p $(@D) && cp $< $@

build/payload/DonkeyKong.exe: stubs/DonkeyKong.cs
	mkdir -p $(@D) && $(MCS) -target:winexe -out:$@ $<

build/payload/tools/node.exe: stubs/node.cs
	mkdir -p $(@D) && $(MCS) -target:exe -out:$@ $<

build/payload/tools/import-rom.cjs: stubs/import-rom.cjs
	mkdir -p $(@D) && cp $< $@

build/payload/docs/%.html: stubs/docs/%.html
	mkdir -p $(@D) && cp $< $@

# The stand-in ROM set: each chip of the manifest is its name repeated to its length.
build/dkong.zip: stubs/rom-manifest.json
	rm -rf build/rom $@ && mkdir -p build/rom
	node -e 'for (const [n, c] of Object.entries(require("./stubs/rom-manifest.json"))) console.log(n, c.length)' | while read n l; do yes $$n | head -c $$l > build/rom/$$n; done
	zip -qj $@ build/rom/*

test: all
	xvfb-run -a bash tests/run.sh

clean:
	rm -rf build

.PHONY: all test clean
