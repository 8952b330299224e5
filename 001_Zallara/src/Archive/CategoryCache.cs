using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using AttributeReaders;
using Catalogue.Publishing;
using FileAccessChecks;
using Zallara.GalsaRen.Content;
using Zallara.GalsaRen.Content.File;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Notes;

namespace Archive
{
    /// <summary>
    /// Holds the categories for one publisher and access level, together with the button images
    /// that go with them. Callers only ever get deep copies of the collection, so the cached
    /// instance is never changed from outside.
    /// </summary>
    internal class CategoryCache : ResourceBase
    {
        #region Constants

        internal const string PublicCategoryFile = "category.pub";
        internal const string PrivateCategoryFile = "category.pri";

        #endregion

        #region Fields

        private string _categoryCacheKey;
        private CacheExpiryDependency _cacheDependency;
        private CategoryCollection _domObject = new CategoryCollection();

        #endregion

        #region Public Constructors

        /// <summary>
        /// Merges several caches into one. A later reader's categories are merged after the earlier
        /// ones, and a later reader's images replace the earlier ones only when it has any.
        /// </summary>
        public CategoryCache(IList<CategoryCache> categoryReaders)
        {
            foreach (CategoryCache reader in categoryReaders)
            {
                // Move on if this reader doesn't actually exist (it's just a collection).
                if (reader == null) continue;

                var collection = reader.DomObject as CategoryCollection;

                // Copy the categories from the collection.
                _domObject.Merge(collection);

                // Even if new supplied or private images are not specified, a custom image could have accompanied
                // the category in one of the preceding collections, so don't overwrite those images with null here.
                if (collection.PrivateImages != null) _domObject.PrivateImages = collection.PrivateImages;
                if (collection.SuppliedImages != null) _domObject.SuppliedImages = collection.SuppliedImages;
            }
        }

        /// <summary>
        /// Loads categories by access level. GalsaRen reads man.def and buttons.bmp through the
        /// publisher detail. Private reads category.pri and buttons.bmp from the directory. Project
        /// reads category.pub only and has no images. Library IO exceptions are traced and
        /// swallowed, which leaves an empty collection that still gets a cache key.
        /// </summary>
        public CategoryCache(IPersistIdentity identity, PublisherReader publisherReader, string directory, Encoding encoding)
        {
            Stream csvStream = null;
            try
            {
                var fileName = string.Empty;
                string categoryButtonsPath;

                switch (identity.NoteAccess)
                {
                    case Access.GalsaRen:
                        {
                            var publisher = publisherReader.PublisherDetail;

                            csvStream = publisher.OpenPublisherFile("man.def");
                            fileName = Path.Combine(publisher.Location, "man.def");
                            categoryButtonsPath = Path.Combine(publisher.Location, "buttons.bmp");

                            using (var stream = publisher.OpenPublisherFile("buttons.bmp"))
                            {
                                if (stream == null)
                                {
                                    _domObject.SuppliedImages = null;
                                }
                                else
                                {
                                    // The bytes are copied into a MemoryStream that is never
                                    // disposed, because GDI+ needs an image's source stream to
                                    // stay open for the image's lifetime. The publisher file
                                    // stream is closed when the using block ends.
                                    var data = new byte[stream.Length];
                                    stream.Read(data, 0, data.Length);

                                    var buffer = new MemoryStream(data);
                                    try
                                    {
                                        // All predefined categories are currently stored in one image.
                                        var image = Image.FromStream(buffer) as Bitmap;

                                        // Ensure all icons have equal width/height and that no images are left half drawn by clipping any
                                        // excess off the right hand side if necessary to ensure this.
                                        if (image != null && image.Width % image.Height != 0)
                                        {
                                            // Icons are square slices of the strip, each as wide
                                            // as the image is high. For example, a 100x16 strip
                                            // has 100 % 16 = 4 columns left over, so it is clipped
                                            // to 96 pixels, which gives 6 icons.
                                            var clipped =
                                                image.Clone(
                                                    new Rectangle(0, 0, image.Width - (image.Width % image.Height),
                                                                  image.Height), image.PixelFormat);
                                            image.Dispose();
                                            image = clipped;
                                        }
                                        _domObject.SuppliedImages = image;
                                    }
                                    catch (System.ArgumentException)
                                    {
                                    }
                                }
                            }

                            // This dependency is tied to the publisher's cache key rather than to
                            // any file.
                            _cacheDependency = new CacheExpiryDependency(publisherReader.CacheKey, DateTime.MaxValue);
                        }
                        break;

                    case Access.Private:
                        {
                            fileName = Path.Combine(directory, PrivateCategoryFile);
                            categoryButtonsPath = Path.Combine(directory, "buttons.bmp");

                            // Without buttons.bmp the private images stay null, so the merge
                            // constructor keeps images from earlier collections.
                            var image = SafeIO.FileExists(categoryButtonsPath) ? Image.FromFile(categoryButtonsPath) as Bitmap : null;

                            // Ensure all icons have equal width/height and that no images are left half drawn by clipping any
                            // excess off the right hand side if necessary to ensure this.
                            if (image != null && image.Width % image.Height != 0)
                            {
                                var clipped = image.Clone(new Rectangle(0, 0, image.Width - (image.Width % image.Height), image.Height), image.PixelFormat);
                                image.Dispose();
                                image = clipped;
                            }

                            _domObject.PrivateImages = image;
                            // Depends on both files, so a change to either the category file or
                            // the bitmap invalidates the entry.
                            _cacheDependency = new CacheExpiryDependency(DateTime.MaxValue, fileName, categoryButtonsPath);
                        }
                        break;
                    case Access.Project:
                        {
                            fileName = Path.Combine(directory, PublicCategoryFile);
                            _cacheDependency = new CacheExpiryDependency(DateTime.MaxValue, fileName);
                        }
                        break;
                }

                // Writability is judged on fileName. For GalsaRen that is man.def in the publisher
                // location. For an access level not handled above it is an empty path.
                _domObject.SetCanWrite(identity.NoteAccess, WritableCheck.IsFileWritable(fileName));

                // Only GalsaRen supplies an open stream. The other access levels read the file if
                // it exists, and a missing file leaves the collection empty.
                if (csvStream != null)
                {
                    using (var reader = SafeIO.CreateStreamReader(csvStream, encoding))
                    {
                        var csv = new Csv(SafeIO.ReadToEnd(reader), true);
                        Read(csv, identity.NoteAccess, identity.PublisherCode);
                    }
                    csvStream.Dispose();
                }
                else if (SafeIO.FileExists(fileName))
                {
                    var csv = new Csv(SafeIO.ReadAllText(fileName, encoding), true);
                    Read(csv, identity.NoteAccess, identity.PublisherCode);
                }
            }
            catch (Zallara.GalsaRen.Exceptions.IOException ex)
            {
                // catch the exception and carry on so that the note with an unsupported category field can still
                // be opened.
                if (Zallara.GalsaRen.Provider.Tracing.TraceSwitch.TraceInfo)
                {
                    Zallara.GalsaRen.Common.Tracing.TraceCall(TraceLevel.Error, ex.Message);
                }
            }
            finally
            {
                // Disposing twice is harmless, so the stream is closed on every path.
                if (csvStream != null) csvStream.Dispose();
            }

            // This is computed outside the try block, so the key is set even when reading failed.
            _categoryCacheKey = ComputeCacheKey(identity.PublisherCode, identity.NoteAccess);
        }

        #endregion

        #region Private/Internal methods.

        /// <summary>
        /// Only ANNO_CAT records become categories, and every other record is skipped. One
        /// annotation object is reused, because ReadRecord overwrites all of its fields for each
        /// matching record.
        /// </summary>
        private void Read(Csv csv, Access access, string publisher)
        {
            var cat = new CategoryAnnotation();
            while (csv.More)
            {
                if (CategoryAnnotation.IsAnnotationRecord(csv))
                {
                    cat.ReadRecord(csv);
                    var category = new Category(access, cat.Code, publisher, cat.ImageId, cat.IsPredefinedImage,
                                                  cat.Visibility, cat.LanguageCode, cat.Translation, cat.TimeStamp)
                    {
                        Status = Status.User
                    };

                    _domObject.Add(category);
                }
                csv.Next();
            }
        }

        #endregion

        #region Public Methods/Properties

        public override IPersist DomObject
        {
            get { return _domObject != null ? Utility.DeepClone(_domObject) as IPersist : null; }
        }

        public override CacheExpiryDependency CacheDependency
        {
            get { return _cacheDependency; }
        }

        public override string CacheKey
        {
            get { return _categoryCacheKey; }
        }

        /// <summary>
        /// The key depends only on the publisher code and the access level, so all caches for the
        /// same pair share one entry.
        /// </summary>
        public static string ComputeCacheKey(string publisherCode, Access access)
        {
            return PersistIdentity.Categories(publisherCode, string.Empty, access).ToString();
        }

        #endregion
    }
}
