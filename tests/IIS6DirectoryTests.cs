/*
 * Serves one fixed IIS 6 style directory listing from an HttpListener on a free loopback port and
 * checks what IIS6Directory makes of it. The listener answers a single request. The assertion
 * expects only the three files, with name, size and time, and no entries for the parent link or
 * the subdirectory.
 */
namespace taltaTro.Hurricane.Net.Tests
{
    using System.Linq;
    using System.Net;
    using System.Text;
    using Web;
    using Xunit;

    public class IIS6DirectoryTests
    {
        /// <summary>
        /// Dates are month/day/year with 12-hour times, so "3:04 PM" is expected back as 15:04. The
        /// directory line shows its size as the escaped text &amp;lt;dir&amp;gt;. "café.txt" holds
        /// a character outside ASCII, so the page's charset matters.
        /// </summary>
        private const string Listing = "<html><head><title>127.0.0.1 - /files/</title></head><body><H1>127.0.0.1 - /files/</H1><hr>\r\n\r\n"
                                       + "<pre><A HREF=\"/\">[To Parent Directory]</A><br><br>"
                                       + " 3/5/2026   9:30 AM            6 <A HREF=\"/files/a.txt\">a.txt</A><br>"
                                       + " 3/5/2026   3:04 PM        12345 <A HREF=\"/files/big.bin\">big.bin</A><br>"
                                       + " 3/6/2026   8:00 AM            7 <A HREF=\"/files/café.txt\">café.txt</A><br>"
                                       + "12/13/2026   6:21 PM        &lt;dir&gt; <A HREF=\"/files/sub/\">sub</A><br></pre><hr></body></html>";

        [Fact]
        public void ListingGivesTheFilesWithSizesAndTimes()
        {
            var url = $"http://127.0.0.1:{Wait.FreePort()}/files/";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // BeginGetContext handles one request only, so IIS6Directory gets a single chance
                // to fetch the page.
                server.BeginGetContext(result =>
                {
                    var response = server.EndGetContext(result).Response;
                    response.ContentType = "text/html; charset=iso-8859-1";
                    // The bytes are encoded as ISO-8859-1 to match the declared charset, so é is
                    // sent as a single byte.
                    var page = Encoding.GetEncoding("iso-8859-1").GetBytes(Listing);
                    response.OutputStream.Write(page, 0, page.Length);
                    response.Close();
                }, null);

                // Reading DirectoryItems is what requests the page from the listener.
                var items = new IIS6Directory(url).DirectoryItems;

                // Each item's Url is the listing's URL rather than the file's own link. The
                // expected order is the order of the listing.
                Assert.Equal(new[] { $"a.txt {url} 6 2026-03-05 09:30", $"big.bin {url} 12345 2026-03-05 15:04", $"café.txt {url} 7 2026-03-06 08:00" },
                             items.Select(item => $"{item.Filename} {item.Url} {item.Size} {item.TimeStamp:yyyy-MM-dd HH:mm}"));
            }
        }
    }
}
