// Stand-in for the platform store's ownership check. No store can be reached here, so every item
// answers unpaid; only a test's own call to SetOwnedForTest marks an item owned.
using System.Collections.Generic;

namespace PlatformStore
{
    public static class StoreOwnership
    {
        static readonly HashSet<string> g_owned = new HashSet<string>();

        public static bool IsOwned(string item_id)
        {
            return g_owned.Contains(item_id);
        }

        public static void SetOwnedForTest(string item_id, bool owned)
        {
            if (owned)
            {
                g_owned.Add(item_id);
            }
            else
            {
                g_owned.Remove(item_id);
            }
        }
    }
}
