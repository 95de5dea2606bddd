// Stand-in for the system's own server.js, which is not in this repository: a small
// Node.js server on 127.0.0.1:7890 that answers GET / with the system's page.
// `--no-open` is accepted; this stand-in never opens a browser anyway.
const http = require('http');

const PORT = 7890;
const TITLE = '示例工程资料管理系统';

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!DOCTYPE html><html><head><meta charset="utf-8"><title>' + TITLE +
      '</title></head><body><h1>' + TITLE + '</h1></body></html>');
  } else {
    res.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('not found');
  }
}).listen(PORT, '127.0.0.1', () => console.log('listening on http://127.0.0.1:' + PORT + '/'));
