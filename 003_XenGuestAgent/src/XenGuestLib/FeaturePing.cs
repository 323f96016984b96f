using System;

namespace XenGuestLib
{
    /// <summary>
    /// Answers control/ping by removing it.
    /// </summary>
    public class FeaturePing : Feature
    {
        public FeaturePing(XenStore store)
            : base(store, null, "control/ping")
        {
        }

        protected override void OnRequest() => Store.Remove("control/ping");
    }

    /// <summary>
    /// Collects garbage when control/garbagecollect is written, then removes it.
    /// </summary>
    public class FeatureGC : Feature
    {
        public FeatureGC(XenStore store)
            : base(store, null, "control/garbagecollect")
        {
        }

        protected override void OnRequest()
        {
            GC.Collect();
            Store.Remove("control/garbagecollect");
        }
    }
}
