/*
 * Tests NfePost against a local HttpListener: one test checks the request it sends and the body it
 * returns, the other checks that a refused connection raises a WebException with the same message
 * as a plain WebRequest.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class NfePostTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is read and then released, so
    /// nothing is listening there afterwards.
    /// </summary>
    static string FreeUrl()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port + "/";
        socket.Stop();
        return url;
    }

    [Fact]
    public async Task PostsEmptyFormAndReturnsBody()
    {
        string url = FreeUrl();
        using (var server = new HttpListener())
        {
            server.Prefixes.Add(url);
            server.Start();
            // Handles exactly one request and returns it, so its method, content type and query
            // can be checked after NfePost finishes.
            var serving = Task.Run(() =>
            {
                var context = server.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("<retorno>ok</retorno>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                return context.Request;
            });

            Assert.Equal("<retorno>ok</retorno>", UserDefinedFunctions.NfePost(url + "nfe?chave=123&x=y").Value);
            var seen = await serving;
            Assert.Equal("POST", seen.HttpMethod);
            Assert.Equal("application/x-www-form-urlencoded", seen.ContentType);
            // Url.Query keeps the leading "?", so this shows the query string reached the server
            // unchanged.
            Assert.Equal("?chave=123&x=y", seen.Url.Query);
        }
    }

    [Fact]
    public void RefusedConnectionThrowsItsMessage()
    {
        string url = FreeUrl();
        // The expected message comes from a direct request to the same closed port, so the
        // assertion does not depend on the OS wording.
        var refused = Record.Exception(() => WebRequest.Create(url).GetResponse());
        Assert.Equal(refused.Message, Assert.Throws<WebException>(() => UserDefinedFunctions.NfePost(url)).Message);
    }
}
