/*
 * Tests ShareApiClient's chunked upload and error mapping against an HttpListener on a free
 * loopback port that returns scripted answers. The test fields set what the server says. _missing
 * is the resume list, _chunkStatus picks each chunk PUT's status from its index and attempt, and
 * _initStatus answers the upload start. ServeAsync records every chunk index in _puts so tests can
 * assert the exact send order, repeats included. xUnit builds a new instance per test, so the
 * listener, the scripts and the 250-byte temp file belong to one test only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RevitLiteShare.Api;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>ShareApiClient's chunk resume, retry, 400 and error mapping, against a scripted loopback server.</summary>
    public sealed class ApiClientRulesTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        /// <summary>
        /// Chunk indexes in the order the client sent them, with retries appearing again.
        /// </summary>
        private readonly List<int> _puts = new List<int>();
        /// <summary>
        /// JSON array text returned as missingChunks. By default all three chunks are missing, so a
        /// plain upload sends 0, 1 and 2.
        /// </summary>
        private string _missing = "[0,1,2]";
        /// <summary>
        /// Takes the chunk index and how many times it has been sent so far, counting this send (1
        /// on the first), and returns the HTTP status for that PUT.
        /// </summary>
        private Func<int, int, int> _chunkStatus = (index, attempt) => 200;
        private int _initStatus = 200;
        private readonly string _file = Path.GetTempFileName();

        public ApiClientRulesTests()
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(_url + "/");
            _listener.Start();
            // The serve loop runs without being awaited. It ends when Dispose closes the listener.
            _ = ServeAsync();
            // 250 bytes with the 100-byte chunk size the server announces gives chunks of 100, 100
            // and 50 bytes, matching totalChunks 3.
            File.WriteAllBytes(_file, new byte[250]);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener makes the pending wait throw, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string path = ctx.Request.Url.AbsolutePath, body = "{}";
                int status = 200;
                if (path == "/api/plugin/uploads")
                {
                    status = _initStatus;
                    // A failed start answers with HTML, so the client has no JSON error to parse.
                    body = status == 200 ? "{\"uploadId\":\"u1\",\"chunkSize\":100,\"totalChunks\":3}" : "<html>Bad Gateway</html>";
                }
                else if (path == "/api/plugin/uploads/u1") body = "{\"missingChunks\":" + _missing + "}";
                else if (path.Contains("/chunks/"))
                {
                    // The index is the last path segment, so a path ending in /chunks/2 gives 2.
                    int index = int.Parse(path.Substring(path.LastIndexOf('/') + 1));
                    _puts.Add(index);
                    // This PUT was already added to _puts, so the first send of index 0 counts as
                    // attempt 1.
                    status = _chunkStatus(index, _puts.FindAll(i => i == index).Count);
                    if (status != 200) body = "{\"error\":\"chunk refused\",\"code\":\"CHUNK\"}";
                }
                else if (path.EndsWith("/complete")) body = "{\"model\":{\"id\":\"m1\",\"numBlocks\":2,\"fileSize\":250}}";
                ctx.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        private Task<UploadedModel> Upload() => new ShareApiClient(_url).UploadModelAsync(_file, "m", "Revit 2025");

        [Fact]
        public async Task ResumeSendsOnlyTheChunksTheServerLacks()
        {
            // The server reports chunks 0 and 1 as already stored, so only chunk 2 is sent before
            // completing.
            _missing = "[2]";
            var model = await Upload();
            Assert.Equal(new[] { 2 }, _puts);
            Assert.Equal("m1", model.Id);
            Assert.Equal(2, model.NumBlocks);
            Assert.Equal(250, model.FileSize);
        }

        [Fact]
        public async Task AFailedChunkIsRetriedButA400IsNot()
        {
            // Chunk 0 gets 503 on attempts 1 and 2 and 200 on attempt 3. The client must keep
            // retrying it before moving on to chunks 1 and 2.
            _chunkStatus = (index, attempt) => index == 0 && attempt < 3 ? 503 : 200;
            await Upload();
            Assert.Equal(new[] { 0, 0, 0, 1, 2 }, _puts);

            _puts.Clear();
            // A 400 ends the upload at the first PUT with no retry. The JSON body's code and error
            // text become the exception's Code and Message.
            _chunkStatus = (index, attempt) => 400;
            var ex = await Assert.ThrowsAsync<ApiException>(Upload);
            Assert.Equal(new[] { 0 }, _puts);
            Assert.Equal("CHUNK", ex.Code);
            Assert.Equal("chunk refused", ex.Message);
        }

        [Fact]
        public async Task ANonJsonErrorBodyBecomesAnHttpStatusMessage()
        {
            // The HTML body is not JSON, so the exception has no Code and its message is built
            // from the status.
            _initStatus = 502;
            var ex = await Assert.ThrowsAsync<ApiException>(Upload);
            Assert.Equal(HttpStatusCode.BadGateway, ex.Status);
            Assert.Null(ex.Code);
            Assert.Contains("HTTP 502", ex.Message);
        }

        public void Dispose()
        {
            // Closing the listener also stops ServeAsync. The temp file is removed afterwards.
            _listener.Close();
            File.Delete(_file);
        }
    }
}
