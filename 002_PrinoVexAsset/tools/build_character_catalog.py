#!/usr/bin/env python3
"""Writes catalog.json for the character packs published under release/update-server/jarvis/character-packs."""
import hashlib
import json
import zipfile
from pathlib import Path

packs_root = Path(__file__).resolve().parent.parent / "release" / "update-server" / "jarvis" / "character-packs"
entries = []
for folder in sorted(p for p in packs_root.iterdir() if (p / "character-pack.zip").is_file()):
    pack = folder / "character-pack.zip"
    with zipfile.ZipFile(pack) as archive:
        index = json.loads(archive.read("pack-index.json"))
    listing = json.loads((folder / "listing.json").read_text(encoding="utf-8"))
    data = pack.read_bytes()
    entries.append({
        "packId": index["packId"],
        "version": index["packVersion"],
        "title": listing["title"],
        "subtitle": listing["subtitle"],
        "sha256": hashlib.sha256(data).hexdigest(),
        "sizeBytes": len(data),
        "url": pack.relative_to(packs_root).as_posix(),
    })
catalog = packs_root / "catalog.json"
catalog.write_text(json.dumps({"schemaVersion": 1, "packs": entries}, indent=2), encoding="utf-8")
print(f"Catalogo: {len(entries)} pack in {catalog}")
