// Stand-in for a converter node script under Lightweight/ConvertScript: it runs the converter
// stand-in (converter.exe, in this folder or one above) with this script's path and arguments.
const path = require('path');
const fs = require('fs');
const { spawnSync } = require('child_process');

let dir = __dirname;
while (!fs.existsSync(path.join(dir, 'converter.exe')) && path.dirname(dir) !== dir) {
    dir = path.dirname(dir);
}
const result = spawnSync(path.join(dir, 'converter.exe'), [__filename, ...process.argv.slice(2)], { stdio: 'inherit' });
process.exit(result.status === null ? 1 : result.status);
