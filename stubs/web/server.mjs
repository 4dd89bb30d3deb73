// Stand-in for the record book's own server, which is not part of this project: plain Node with no
// packages. It serves one page naming the data folder, announces its address once it listens, and
// exits by itself once the program that started it (SITEBOOK_PARENT_PID) no longer runs.
import http from 'node:http';

const host = process.env.HOST;
const page = `<!doctype html>
<html><head><meta charset="utf-8"><title>Sitebook</title></head>
<body>
<h1>Sitebook</h1>
<p>The record book kept in ${process.env.ENJOY_APP_DATA}</p>
<button id="open-recent-records">Open Recent</button>
</body></html>
`;

const server = http.createServer((request, response) => {
  if (request.method !== 'GET' || request.url !== '/') {
    response.writeHead(404, { 'Content-Type': 'text/plain' });
    response.end('Not found');
    return;
  }
  response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  response.end(page);
});
server.listen(Number(process.env.PORT), host, () => {
  console.log(`Listening on http://${host}:${server.address().port}`);
});

setInterval(() => {
  try {
    process.kill(Number(process.env.SITEBOOK_PARENT_PID), 0);
  } catch {
    process.exit(0);
  }
}, 1000);
