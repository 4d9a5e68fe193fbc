namespace taltaTro.Hurricane.Net.Web
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Mime;
    using System.Text;

    /// <summary>
    /// Abstracts an IIS Directory
    /// </summary>
    public abstract class IISDirectory
    {
        /// <summary>
        /// The _web client
        /// </summary>
        private readonly WebClient _webClient;

        /// <summary>
        /// The _directory items
        /// </summary>
        private IEnumerable<IISDirectoryItem> _directoryItems;

        /// <summary>
        /// Initializes a new instance of the <see cref="IISDirectory" /> class.
        /// </summary>
        /// <param name="url">The URL to the directory folder.</param>
        protected IISDirectory(string url)
        {
            _webClient = new WebClient();
            _directoryItems = new List<IISDirectoryItem>();
            // The listing is downloaded in the constructor, so building an instance blocks on the
            // network and throws on HTTP errors.
            Initialize(url);
        }

        /// <summary>
        /// Gets or sets the directory items.
        /// </summary>
        /// <value>The directory items.</value>
        public IEnumerable<IISDirectoryItem> DirectoryItems
        {
            get { return _directoryItems; }
            set { _directoryItems = value; }
        }

        /// <summary>
        /// Parses the stream.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="stringStream">The string stream.</param>
        /// <param name="directoryItems">The directory items.</param>
        protected abstract void ParseStream(string url, string stringStream, List<IISDirectoryItem> directoryItems);

        /// <summary>
        /// Initializes the specified directory url.
        /// </summary>
        /// <param name="url">The URL.</param>
        private void Initialize(string url)
        {
            byte[] htmlStream = _webClient.DownloadData(url);
            // Decoding uses the charset the server sends, or the system ANSI code page when it
            // sends none.
            var charset = new ContentType(_webClient.ResponseHeaders[HttpResponseHeader.ContentType] ?? "text/html").CharSet;
            var stringStream = (charset == null ? Encoding.Default : Encoding.GetEncoding(charset)).GetString(htmlStream);
            _webClient.Dispose();

            var directoryItems = new List<IISDirectoryItem>();

            // The derived parser fills a local list, and the field is replaced only after the
            // parse returns, never left half-filled.
            ParseStream(url, stringStream, directoryItems);

            _directoryItems = directoryItems;
        }
    }
}
