// Starts s3rver, the S3 stand-in, with the test bucket, decoding the chunk-signed uploads of the AWS SDK for .NET
// (Content-Encoding: aws-chunked) as S3 does; s3rver alone would store the chunk headers with the data.
const S3rver = require('s3rver');
const { PassThrough } = require('stream');

const [port, directory, bucket] = process.argv.slice(2);
const server = new S3rver({ address: '127.0.0.1', port: Number(port), directory, silent: true, configureBuckets: [{ name: bucket }] });

server.middleware.unshift(async (ctx, next) => {
	if (/^STREAMING-/.test(ctx.get('x-amz-content-sha256'))) {
		const chunks = [];
		for await (const chunk of ctx.req) {
			chunks.push(chunk);
		}
		let encoded = Buffer.concat(chunks), decoded = [], size;
		while ((size = parseInt(encoded.toString('latin1', 0, encoded.indexOf(';')), 16)) > 0) {
			const start = encoded.indexOf('\r\n') + 2;
			decoded.push(encoded.subarray(start, start + size));
			encoded = encoded.subarray(start + size + 2);
		}
		const body = new PassThrough();
		body.headers = { ...ctx.req.headers, 'content-length': String(Buffer.concat(decoded).length) };
		delete body.headers['content-encoding'];
		body.end(Buffer.concat(decoded));
		ctx.req = body;
	}
	await next();
});
server.run();
