namespace AttributeReaders {
    using Zallara.GalsaRen.Dom;
    using Zallara.GalsaRen.Dom.Reader;

    // Base for a resource that is stored inside the cache.
    internal abstract class ResourceBase {
        /// <summary>
        /// Implementations may return a new object on each access, as PictureResourceReader does.
        /// </summary>
        public abstract IPersist DomObject { get; }

        public abstract FileAccessChecks.CacheExpiryDependency CacheDependency { get; }

        public abstract string CacheKey { get; }
    }
}
