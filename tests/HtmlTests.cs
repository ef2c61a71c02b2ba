/*
 * Checks that GetHTML returns the body unchanged, with its newline kept, and returns null when no
 * server listens.
 */
using System.Collections.Generic;
using System.Text;
using settlers_installer.shared.html;
using Xunit;

namespace settlers_installer.shared.Tests
{
    public class HtmlTests
    {
        [Fact]
        public void GetHTMLReturnsTheBodyOrNullWhenTheServerCannotBeReached()
        {
            using (TestServer server = new TestServer(new Dictionary<string, byte[]> { ["/version"] = Encoding.ASCII.GetBytes("1.2.3\n") }))
            {
                Assert.Equal("1.2.3\n", Html.GetHTML(server.Url + "version"));
            }
            // The port is free, so the connection is refused.
            Assert.Null(Html.GetHTML($"http://127.0.0.1:{TestServer.FreePort()}/version"));
        }
    }
}
