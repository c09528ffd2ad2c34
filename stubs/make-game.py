#!/usr/bin/env python3
"""Stand-in for the game, which can't be had here: writes a plain fused sardoinky.exe to the given path,
a 123904-byte prefix followed by a zip of the four scripts that the installer replaces.
Its SHA-256 is not the supported build's, so the installer answers "unsupported version"."""
import io, sys, zipfile

PREFIX_SIZE = 123904
SCRIPTS = {
    "main.lua": 'require("subscene")\nrequire("floatingtext")\nrequire("typewriter")\n',
    "subscene.lua": "return {}\n",
    "floatingtext.lua": "return {}\n",
    "typewriter.lua": "return {}\n",
}

payload = io.BytesIO()
with zipfile.ZipFile(payload, "w", zipfile.ZIP_DEFLATED) as archive:
    for name, text in SCRIPTS.items():
        archive.writestr(name, text)
with open(sys.argv[1], "wb") as game:
    game.write(b"MZ".ljust(PREFIX_SIZE, b"\0") + payload.getvalue())
