/*
 * Base for task providers: it creates a logger named after the concrete subclass and builds no
 * client, leaving Client for subclasses to set.
 */
using FT.Logging;
using OBNELIX.Clients;

namespace OBNELIX.Providers.Base
{
    public abstract class SyncTaskProvider
    {
        protected SyncTaskProvider(ProviderDescription providerDescription)
        {
            Log = new TraceLogger(GetType().Name);
        }

        public BaseClient Client { get; protected set; }

        protected IAbstractLogger Log { get; }
    }
}
