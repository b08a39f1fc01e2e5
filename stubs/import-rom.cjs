// Stand-in for the game's ROM converter, which is not part of this repository: a plain conversion of
// the chips in the folder argv[2] into the four assets that Setup checks, under argv[3]/assets.
const fs = require("fs"), path = require("path");
const [chips, out] = process.argv.slice(2), assets = path.join(out, "assets");
const chip = name => fs.readFileSync(path.join(chips, name));
// Two bit planes, one chip each, make one 2-bit pixel a bit, high bit first.
const planes = (a, b) => Array.from({ length: a.length * 8 }, (_, i) => (a[i >> 3] >> (7 - (i & 7)) & 1) | (b[i >> 3] >> (7 - (i & 7)) & 1) << 1);
const wav = data => {
  const h = Buffer.alloc(44);
  h.write("RIFF", 0); h.writeUInt32LE(36 + data.length, 4); h.write("WAVEfmt ", 8); h.writeUInt32LE(16, 16);
  h.writeUInt16LE(1, 20); h.writeUInt16LE(1, 22); h.writeUInt32LE(11025, 24); h.writeUInt32LE(11025, 28);
  h.writeUInt16LE(1, 32); h.writeUInt16LE(8, 34); h.write("data", 36); h.writeUInt32LE(data.length, 40);
  return Buffer.concat([h, data]);
};
fs.mkdirSync(path.join(assets, "music"), { recursive: true });
fs.writeFileSync(path.join(assets, "pixels.json"), JSON.stringify({
  tiles: planes(chip("v_5h_b.bin"), chip("v_3pt.bin")),
  sprites: planes(Buffer.concat([chip("l_4m_b.bin"), chip("l_4n_b.bin")]), Buffer.concat([chip("l_4r_b.bin"), chip("l_4s_b.bin")]))
}));
fs.writeFileSync(path.join(assets, "boards.json"), JSON.stringify({ program: Array.from(Buffer.concat(["c_5et_g.bin", "c_5ct_g.bin", "c_5bt_g.bin", "c_5at_g.bin"].map(chip))) }));
fs.writeFileSync(path.join(assets, "music", "intro.wav"), wav(chip("s_3j_b.bin")));
fs.writeFileSync(path.join(assets, "music", "barrels.wav"), wav(chip("s_3i_b.bin")));
