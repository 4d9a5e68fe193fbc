namespace taltaTro.Hurricane.Net.Web
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Extensions;

    /// <summary>
    /// Implements an IIS 6 directory structure
    /// </summary>
    public class IIS6Directory : IISDirectory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IIS6Directory" /> class.
        /// </summary>
        /// <param name="url">The URL.</param>
        public IIS6Directory(string url)
            : base(url)
        {
        }

        /// <summary>
        /// Parses the stream.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="stringStream">The string stream.</param>
        /// <param name="directoryItems">The directory items.</param>
        protected override void ParseStream(string url, string stringStream, List<IISDirectoryItem> directoryItems)
        {
            // Each anchor ends with this exact upper-case closing tag, so a page that uses other
            // casing yields a single part and no items.
            var lineSplit = stringStream.Split(new[] { "</A><br>" }, StringSplitOptions.None);
            foreach (var part in lineSplit)
            {
                var path = part.Extract("<A HREF=\"", "\"");

                // Only hrefs that contain a slash are taken as entries; any other text from the
                // split is skipped.
                if (path.Contains("/"))
                {
                    var filename = Path.GetFileName(path);
                    // An href ending in a slash gives an empty file name, so folder links are left
                    // out.
                    if (!String.IsNullOrEmpty(filename))
                    {
                        // The text between the first space and the anchor holds the date and size,
                        // as in "1/2/2010 3:04 PM 1234".
                        var extraInformation = part.Extract(" ", "<A HREF=");

                        var iisDirecotryItem = new IISDirectoryItem { Filename = filename, Url = url };
                        AddExtraInformations(iisDirecotryItem, extraInformation);
                        directoryItems.Add(iisDirecotryItem);
                    }
                }
            }
        }


        /// <summary>
        /// Adds the extra informations.
        /// </summary>
        /// <param name="directoryItem">The directory item.</param>
        /// <param name="extraInformation">The extra information.</param>
        private static void AddExtraInformations(IISDirectoryItem directoryItem, string extraInformation)
        {
            try
            {
                // The split can leave the rest of a br tag in front of the date, which would make
                // the date parse fail.
                if (extraInformation.ToLower().StartsWith("br>"))
                {
                    // Remove crappy tag
                    extraInformation = extraInformation.Substring(3);
                }


                var extraInformationPart = extraInformation.Trim();
                // Splitting on PM/AM gives the date on the left, kept with its PM/AM, and the size
                // on the right; a directory row has no numeric size, so long.Parse throws.
                var date = extraInformationPart.Substring(0, extraInformationPart.Split(new[] { "PM", "AM" }, StringSplitOptions.RemoveEmptyEntries)[0].Length + 2)
                                               .Trim();
                var size = extraInformationPart.Split(new[] { "PM", "AM" }, StringSplitOptions.RemoveEmptyEntries)[1]
                                               .Trim();

                // Any parse failure is swallowed, so an item keeps size 0 and a default timestamp
                // but is still added.
                directoryItem.Size = long.Parse(size);
                directoryItem.TimeStamp = DateTime.Parse(date);
            }
            catch (Exception)
            {
                // no implementation needed here
            }
        }
    }
}
