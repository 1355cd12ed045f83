// Stand-in for the browser extension (Chrome or Edge), which runs inside the browser and is not
// part of this project. It plays the extension's side of the WebSocket protocol:
//   node --experimental-websocket stubs/extension.js CHROME|EDGE
// It sends CONNECTED, prints each message it receives and sends each line of its standard input
// as it is. It closes the socket on Ctrl+C or SIGTERM, and exits by itself when UNINSTALL arrives
// or the server closes the connection.
const readline = require('readline');

const browser = process.argv[2] || 'CHROME';
const socket = new WebSocket('ws://localhost:47811/');

socket.onopen = () => {
  socket.send(JSON.stringify({ Browser: browser, Command: 'CONNECTED', Value: '' }));
  readline.createInterface({ input: process.stdin }).on('line', (line) => socket.send(line));
};
socket.onmessage = (event) => {
  console.log(event.data);
  let message = {};
  try { message = JSON.parse(event.data); } catch (e) { }
  if (message.Command === 'UNINSTALL') socket.close();
};
socket.onclose = () => process.exit(0);
socket.onerror = () => console.error('extension: connection error on ws://localhost:47811/');

process.on('SIGINT', () => socket.close());
process.on('SIGTERM', () => socket.close());
