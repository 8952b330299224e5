namespace Headers {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using AttributeReaders;
    using Blocks;
    using FileAccessChecks;
    using Localization;
    using Zallara.GalsaRen.Common;
    using Zallara.GalsaRen.Common.Collections;
    using Zallara.GalsaRen.Dom;
    using Zallara.GalsaRen.Dom.Reader;
    using Zallara.GalsaRen.Exceptions;
    using Zallara.GalsaRen.Provider.Persist;
    using Book = Zallara.GalsaRen.Provider.Persist.Book;

    /// <summary>
    /// An object to read an graphic image resource, which could be either an ILG or PCX file.
    /// </summary>
    internal class PictureResourceReader : ResourceBase, IPictureResourceReader, IResourceReader, IDomReader {
        /// <summary>
        /// Null until a file is found; the constructor uses that to detect a missing graphic.
        /// </summary>
        private string resourceUrl;

        private string mimeType;

        private bool isVector;

        private byte[] data;

        private BookHeader bookHeader = new BookHeader();

        private GraphicHeader graphicHeader = new GraphicHeader();

        private CacheExpiryDependency cacheDependency;

        private string cacheKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="PictureResourceReader"/> class.</summary>
        /// <param name="bookReader">The book reader.</param>
        /// <param name="bookDetail">The book detail.</param>
        /// <param name="resourceReference">The resource reference.</param>
        /// <param name="resourceFileName">Name of the resource file.</param>
        public PictureResourceReader(
            BookHandle bookReader,
            Book bookDetail,
            string resourceReference,
            string resourceFileName) {
            // The ILG file is tried first. ChangeExtension then swaps only the last suffix, so
            // "fig1" is looked up as fig1.ilg and then as fig1.pcx.
            resourceFileName += ".ilg";

            using (Stream stream = bookDetail.OpenFile(resourceFileName)) {
                if (stream != null) {
                    // Assigned before reading because the book header read receives this path.
                    this.resourceUrl = bookDetail.GetPhysicalPath(resourceFileName);
                    // A null bookReader reads only the headers, leaving Data and MimeType null.
                    this.ReadIlg(new BinaryReader(stream), bookReader != null);
                } else {
                    resourceFileName = Path.ChangeExtension(resourceFileName, ".pcx");
                    using (Stream pcxStream = bookDetail.OpenFile(resourceFileName)) {
                        if (pcxStream != null) {
                            this.resourceUrl = bookDetail.GetPhysicalPath(resourceFileName);
                            this.ReadPcx(new BinaryReader(pcxStream), bookReader != null);
                        }
                    }
                }
            }

            // Without a bookReader a missing file is not an error, and CacheKey and
            // CacheDependency stay null.
            if (bookReader != null) {
                if (this.resourceUrl == null) {
                    throw new GraphicNotFoundException(
                        Translator.TranslateProperty(
                            "Exception_Provider_GraphicNotFound",
                            InstallerStrings.Exception_Provider_GraphicNotFound), 
                            resourceReference.ToUpperInvariant());
                }

                this.cacheKey = CreateResourceIdentity(bookReader.PublisherCode, bookReader.BookCode, resourceReference);
                // resourceUrl is non-null here, so the dependency never lists a null path.
                this.cacheDependency = new CacheExpiryDependency(bookReader.CacheKey, DateTime.MaxValue, new string[] { this.resourceUrl });
            }
        }

        private void ReadPcx(BinaryReader reader, bool isDataRequested) {
            // A legacy file has no book header, so PublishedDate returns the value of a BookHeader
            // that was never read.
            this.graphicHeader.ReadLegacyHeader(reader);
            if (isDataRequested) {
                using (RasterConverter converter = new RasterConverter()) {
                    converter.ConvertToPng(reader, this.graphicHeader);
                    this.data = converter.Data;
                    this.mimeType = converter.MimeType;
                }
            }
        }

        private void ReadIlg(BinaryReader reader, bool isDataRequested) {
            // Each step reads from where the previous one stopped, so the order must match the
            // file layout.
            this.ReadFileHeader(reader);
            this.ReadGraphicHeader(reader);
            this.ReadGraphicData(reader, isDataRequested);
        }

        private void ReadFileHeader(BinaryReader reader) {
            this.bookHeader.ReadHeader(reader, this.resourceUrl);
        }

        private void ReadGraphicHeader(BinaryReader reader) {
            this.graphicHeader.ReadHeader(reader);
        }

        private void ReadGraphicData(BinaryReader reader, bool isDataRequested) {
            switch (this.graphicHeader.GraphicType) {
                case global::Book.ImageKind.Raster:
                    if (isDataRequested) {
                        RasterConverter rasterConverter = new RasterConverter();
                        try {
                            rasterConverter.ConvertToPng(reader, this.graphicHeader);
                            this.data = rasterConverter.Data;
                            this.mimeType = rasterConverter.MimeType;
                            this.isVector = rasterConverter.IsVector;
                        } finally {
                            if (rasterConverter != null) {
                                rasterConverter.Dispose();
                            }
                        }
                    }

                    // Set unconditionally so IsVector is right even when no data was decoded.
                    this.isVector = false;
                    break;

                case global::Book.ImageKind.Vector:
                    if (isDataRequested) {
                        EmfConverter emfConverter = new EmfConverter();
                        emfConverter.ReadEmf(reader, this.graphicHeader);
                        this.data = emfConverter.Data;
                        this.mimeType = emfConverter.MimeType;
                    }

                    // Set even without decoding, so callers can tell the kind from the headers
                    // alone.
                    this.isVector = true;
                    break;

                // Not reached, because ReadHeader throws for any other graphic type.
                default:
                    break;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the image is a vector image.
        /// </summary>
        /// <value><c>true</c> if the image is a vector image; otherwise, <c>false</c>.</value>
        public bool IsVector {
            get {
                return this.isVector;
            }
        }

        /// <summary>
        /// Gets the top.
        /// </summary>
        /// <value>The top.</value>
        public int Top {
            get {
                return this.graphicHeader.OriginY;
            }
        }

        /// <summary>
        /// Gets the left.
        /// </summary>
        /// <value>The left.</value>
        public int Left {
            get {
                return this.graphicHeader.OriginX;
            }
        }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>The width.</value>
        public int Width {
            get {
                return this.graphicHeader.Width;
            }
        }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>The height.</value>
        public int Height {
            get {
                return this.graphicHeader.Height;
            }
        }

        /// <summary>
        /// Gets the DOM object.
        /// </summary>
        /// <value>The DOM object.</value>
        public override IPersist DomObject {
            get {
                // A new wrapper is built on every access.
                return new PictureResource(this);
            }
        }

        /// <summary>
        /// Gets the cache dependency.
        /// </summary>
        /// <value>The cache dependency.</value>
        public override CacheExpiryDependency CacheDependency {
            get {
                return this.cacheDependency;
            }
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public override string CacheKey {
            get {
                return this.cacheKey;
            }
        }

        /// <summary>
        /// Creates the identity of a resource from its publisher code, book code and reference.
        /// </summary>
        /// <param name="publisherCode">The publisher code.</param>
        /// <param name="bookCode">The book code.</param>
        /// <param name="resourceReference">The resource reference.</param>
        /// <returns>The text of the resource's <see cref="PersistIdentity"/>.</returns>
        public static string CreateResourceIdentity(string publisherCode, string bookCode, string resourceReference) {
            // Static, so the key that CacheKey holds can be computed without constructing a
            // reader, which opens the file.
            return PersistIdentity.Resource(publisherCode, bookCode, resourceReference).ToString();
        }

        #region IPictureResourceReader Members

        /// <summary>
        /// Gets the date the resource is published.
        /// </summary>
        /// <value>The date the resource is published.</value>
        public DateTime PublishedDate {
            get {
                return this.bookHeader.TimeStamp;
            }
        }

        /// <summary>
        /// Gets the image data.
        /// </summary>
        /// <value>An array of <see cref="byte"/>s containing the image data.</value>
        public byte[] Data {
            get {
                return this.data;
            }
        }

        /// <summary>
        /// Gets the mime type.
        /// </summary>
        /// <value>The mime type.</value>
        public string MimeType {
            get {
                return this.mimeType;
            }
        }

        /// <summary>
        /// Gets error messages.
        /// </summary>
        /// <value>A collection containing error messages.</value>
        public IEnumerable<BaseException> Errors {
            get {
                // Always empty; failures surface as exceptions from the constructor instead.
                return CollectionsHelper.ZeroElementEnumerable<BaseException>();
            }
        }

        #endregion

        #region IPictureResourceReader Members

        /// <summary>
        /// Gets the top of the picture.
        /// </summary>
        /// <value>The top of the picture.</value>
        public int PictureTop {
            get {
                return this.Top;
            }
        }

        /// <summary>
        /// Gets the left of the picture.
        /// </summary>
        /// <value>The left of the picture.</value>
        public int PictureLeft {
            get {
                return this.Left;
            }
        }

        /// <summary>
        /// Gets the width of the picture.
        /// </summary>
        /// <value>The width of the picture.</value>
        public int PictureWidth {
            get {
                return this.Width;
            }
        }

        /// <summary>
        /// Gets the height of the picture.
        /// </summary>
        /// <value>The height of the picture.</value>
        public int PictureHeight {
            get {
                return this.Height;
            }
        }

        #endregion
    }
}
