/*
 * Tests two parts of Program: IsLocal, which decides which URIs navigation may reach, and Field
 * and JsonString, which read string values from the page's JSON and write strings back as JSON
 * literals. The constructor builds a Web folder under the test base directory, holding probe.html
 * and an empty subfolder, so allowed and refused cases resolve against real files.
 */
using System;
using System.IO;
using Xunit;

namespace IxsaNex.SchodyPro.Tests
{
    // The navigation lock: only files under Web on the virtual host, and about: and data:.
    public class NavigationLockTests
    {
        public NavigationLockTests()
        {
            string web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
            Directory.CreateDirectory(Path.Combine(web, "folder"));
            File.WriteAllText(Path.Combine(web, "probe.html"), "<p>probe</p>");
        }

        [Theory]
        [InlineData("https://demo.ixsanex.local/probe.html")]
        [InlineData("about:blank")]
        [InlineData("data:text/html,<p>x</p>")]
        public void Allowed(string uri) { Assert.True(Program.IsLocal(uri)); }

        /// <summary>
        /// Refused: another host, plain http, a missing file, a directory, the root, text that is
        /// no URI, and percent-encoded slashes or dot segments, even a/../probe.html, which would
        /// lead back to an existing file.
        /// </summary>
        [Theory]
        [InlineData("https://other.example/probe.html")]
        [InlineData("http://demo.ixsanex.local/probe.html")]
        [InlineData("https://demo.ixsanex.local/missing.html")]
        [InlineData("https://demo.ixsanex.local/folder")]
        [InlineData("https://demo.ixsanex.local/")]
        [InlineData("https://demo.ixsanex.local/..%2Fprobe.html")]
        [InlineData("https://demo.ixsanex.local/a%2F%2E%2E%2Fprobe.html")]
        [InlineData("not a uri")]
        public void Refused(string uri) { Assert.False(Program.IsLocal(uri)); }
    }

    // The web messages: fields read from the page's JSON, and strings written into replies and scripts.
    public class WebMessageTests
    {
        [Fact]
        public void FieldReadsStringFields()
        {
            // The id value is the JSON text "a\"b\\c", which Field must unescape to a"b\c.
            string json = "{\"channel\":\"ixsanex-files\",\"cmd\":\"pelny-ekran\",\"id\":\"a\\\"b\\\\c\"}";
            Assert.Equal("ixsanex-files", Program.Field(json, "channel"));
            Assert.Equal("pelny-ekran", Program.Field(json, "cmd"));
            Assert.Equal("a\"b\\c", Program.Field(json, "id"));
        }

        [Fact]
        public void FieldGivesNullForMissingNonStringAndNull()
        {
            Assert.Null(Program.Field("{\"channel\":\"ixsanex-okno\"}", "id"));
            // Only string values are returned; a number gives null.
            Assert.Null(Program.Field("{\"id\":5}", "id"));
            Assert.Null(Program.Field(null, "channel"));
        }

        [Fact]
        public void JsonStringEscapesAndFieldReadsItBack()
        {
            string text = "„Schody” \"1\"\\2\n\t\u0001";
            Assert.Equal("\"„Schody” \\\"1\\\"\\\\2\\u000a\\u0009\\u0001\"", Program.JsonString(text));
            Assert.Equal("null", Program.JsonString(null));
            Assert.Equal(text, Program.Field("{\"id\":" + Program.JsonString(text) + "}", "id"));
        }
    }
}
