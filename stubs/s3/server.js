// Stand-in for Amazon S3 and Cloudflare R2 on this machine: @20minutes/s3rver does the work.
// Serves HTTPS on 127.0.0.1 with the certificate given, creates the buckets named in S3_BUCKETS
// (comma-separated) at start, and writes the port it listens on to the file given.
// Usage: node server.js DATA_DIR KEY_FILE CERT_FILE PORT_FILE
const fs = require('node:fs')
const S3rver = require('@20minutes/s3rver')

const [directory, keyFile, certFile, portFile] = process.argv.slice(2)

new S3rver({
  address: '127.0.0.1',
  port: 0,
  key: fs.readFileSync(keyFile),
  cert: fs.readFileSync(certFile),
  silent: true,
  directory,
  vhostBuckets: false,
  allowMismatchedSignatures: true,
  configureBuckets: (process.env.S3_BUCKETS || '').split(',').filter(Boolean).map((name) => ({ name })),
})
  .run()
  .then(({ port }) => fs.writeFileSync(portFile, String(port)))
