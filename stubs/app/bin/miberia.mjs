// Stand-in for the Miberia command line (app/bin/miberia.mjs), which is another program and not in this
// repository. It answers only the calls that the Windows manager makes, and keeps its state in
// computer-mcp/ under the user's config folder. No tunnel, main computer, phone app, update server or
// licence server is reached: connections, codes and releases are records here, and every Pro key is refused.
import { randomBytes } from 'node:crypto';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import qrcode from 'qrcode-generator';

const RELEASE = '1.1.0';
const dir = path.join(process.env.APPDATA || process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config'), 'computer-mcp');
const stateFile = path.join(dir, 'state.json'), quickFile = path.join(dir, 'quick.json'), versionFile = path.join(dir, 'installed-version');
fs.mkdirSync(dir, { recursive: true });
const state = fs.existsSync(stateFile) ? JSON.parse(fs.readFileSync(stateFile, 'utf8')) : { invites: {} };
const save = () => fs.writeFileSync(stateFile, JSON.stringify(state, null, 2));
const random = (length, letters = 'ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-') =>
  [...randomBytes(length)].map(b => letters[b % letters.length]).join('');
const fail = message => { console.error(message); process.exit(1); };
const args = process.argv.slice(2);
const has = name => args.includes(name);
const option = name => has(name) ? args[args.indexOf(name) + 1] : undefined;
const hub = os.hostname().toLowerCase();

function quick() {
  if (!fs.existsSync(quickFile)) return null;
  const record = JSON.parse(fs.readFileSync(quickFile, 'utf8'));
  try { process.kill(record.pid, 0); return record; } catch { return null; }
}
function newer(a, b) {
  const [x, y] = [a, b].map(v => v.split('.').map(Number));
  for (let i = 0; i < 3; i++) if (x[i] !== y[i]) return x[i] > y[i];
  return false;
}

switch (args[0]) {
  case 'quick': {
    const host = random(16, 'abcdefghijklmnopqrstuvwxyz0123456789') + '.trycloudflare.com', key = random(32);
    fs.writeFileSync(quickFile, JSON.stringify({ pid: process.pid, name: option('--name'), host, key, proxy: option('--proxy') }));
    console.log(`Temporary connection is up: https://${host}/t/${key}/mcp`);
    setInterval(() => {}, 1 << 30);
    break;
  }
  case 'link': {
    const connection = has('--quick') ? quick() : state.fixed;
    if (!connection) fail(has('--quick') ? 'The temporary connection is not running.' : 'No fixed domain is set up.');
    console.log(has('--address') ? `https://${connection.host}/mcp` : has('--key') ? connection.key : `https://${connection.host}/t/${connection.key}/mcp`);
    break;
  }
  case 'setup':
    state.fixed = { name: args[1], host: option('--domain'), key: random(32), cloudflared: option('--cloudflared'), proxy: option('--proxy') };
    save();
    console.log(`Fixed connection set up for ${state.fixed.host}.`);
    break;
  case 'desktop':
    state.desktop = { proxy: option('--proxy') };
    save();
    console.log('Desktop control and OCR are installed.');
    break;
  case 'shell':
    if (!['powershell', 'bash'].includes(args[1])) fail(`Unknown shell: ${args[1]}`);
    state.shell = { name: args[1], proxy: option('--proxy') };
    save();
    console.log(`The AI shell is now ${args[1]}.`);
    break;
  case 'app': {
    state.appToken = state.appToken || random(24);
    save();
    const text = has('--iphone') ? `https://${hub}/app#${state.appToken}` : `cmcp://${hub}/${state.appToken}`;
    const qr = qrcode(0, 'M');
    qr.addData(text);
    qr.make();
    const size = qr.getModuleCount();
    console.log(text);
    for (let row = 0; row < size; row++) console.log(Array.from({ length: size }, (_, column) => qr.isDark(row, column) ? 1 : 0).join(''));
    break;
  }
  case 'invite': {
    if (has('--cancel')) {
      for (const code in state.invites) state.invites[code].revoked = true;
      save();
      console.log('Every joiner and pairing code is revoked.');
      break;
    }
    const code = random(8, 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789');
    state.invites[code] = { permanent: has('--permanent') };
    save();
    const file = path.join(dir, has('--exe') ? `Miberia-Join-${code}.exe` : `join-${code}.json`);
    if (has('--exe')) fs.writeFileSync(file, `#!/bin/sh\n# Stand-in one-click joiner: joins this computer to ${hub}.\nexec node "${process.argv[1]}" join "${hub}/${code}" "$@"\n`, { mode: 0o755 });
    else fs.writeFileSync(file, JSON.stringify({ origin: `https://${hub}`, code }));
    console.log(file);
    break;
  }
  case 'join': {
    let target = args[1];
    if (target === '--file') {
      const file = JSON.parse(fs.readFileSync(args[2], 'utf8'));
      target = `${new URL(file.origin).host}/${file.code}`;
    }
    const [host, code] = target.split('/'), invite = state.invites[code];
    if (host !== hub || !invite || invite.revoked || invite.used) fail(`The main computer ${host} did not accept this code.`);
    invite.used = !invite.permanent;
    state.joined = { host, proxy: option('--proxy') };
    save();
    console.log(`This computer joined ${host}.`);
    break;
  }
  case 'update': {
    const installed = fs.existsSync(versionFile) ? fs.readFileSync(versionFile, 'utf8').trim() : '1.0.0';
    if (has('--check')) console.log(newer(RELEASE, installed) ? `available\n${RELEASE}\nReconnects faster after sleep.` : `up to date\n${installed}`);
    else if (!newer(RELEASE, installed)) fail('Miberia is up to date.');
    else {
      const file = path.join(dir, `Miberia-Setup-${RELEASE}.exe`);
      fs.writeFileSync(file, `#!/bin/sh\n# Stand-in installer of Miberia ${RELEASE}: with /UPDATE=1 it records that version as installed.\ncase " $* " in *" /UPDATE=1 "*) printf ${RELEASE} > "${versionFile}" ;; esac\n`, { mode: 0o755 });
      console.log(`Downloaded Miberia ${RELEASE}.`);
      console.log(file);
    }
    break;
  }
  case 'license':
    console.log(JSON.stringify({ plan: 'free' }));
    break;
  case 'pro':
    if (has('--json')) console.log(JSON.stringify({ connected: false }));
    else if (has('--link') || has('--address') || has('--key')) fail('This computer is not on Miberia Pro.');
    else fail('The licence server refused the key: this computer stays on the free plan.');
    break;
  default:
    fail(`Unknown command: ${args[0]}`);
}
