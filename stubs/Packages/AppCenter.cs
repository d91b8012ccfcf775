// Stand-in for Microsoft.AppCenter (analytics and crash reporting, not served by any registry
// here): Start takes the app secret and the services, and reports nowhere.
using System;

namespace Microsoft.AppCenter {
    public static class AppCenter {
        public static void Start(string appSecret, params Type[] services) {
        }
    }
}

namespace Microsoft.AppCenter.Analytics {
    public class Analytics {
    }
}

namespace Microsoft.AppCenter.Crashes {
    public class Crashes {
    }
}
