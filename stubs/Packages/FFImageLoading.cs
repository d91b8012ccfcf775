// Stand-in for FFImageLoading (Xamarin.FFImageLoading.Forms, not served by any registry here):
// CachedImage is a plain Xamarin.Forms Image, which keeps no cache of its own, so there is no
// cache entry for ImageService to invalidate and no loader for it to configure.
using System.Net.Http;
using System.Threading.Tasks;

namespace FFImageLoading.Forms {
    public class CachedImage : Xamarin.Forms.Image {
    }
}

namespace FFImageLoading.Config {
    public class Configuration {
        public HttpClient HttpClient { get; set; }
    }
}

namespace FFImageLoading.Cache {
    public enum CacheType { Memory, Disk, All }
}

namespace FFImageLoading {
    public class ImageService {
        public static ImageService Instance { get; } = new ImageService();

        public void Initialize(Config.Configuration configuration) {
        }

        public Task InvalidateCacheEntryAsync(string key, Cache.CacheType cacheType, bool removeSimilar = false) {
            return Task.CompletedTask;
        }
    }
}
