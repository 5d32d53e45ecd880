using System;
using System.Runtime.CompilerServices;
using PelleRio.Net.Items;
using PelleRio.Net.Consumers;

namespace CyneRa.Watchers
{
    internal sealed partial class AttributeSystemWatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AttributeSystemWatcher()
        {
            // Initialization continues only when the transformed public key token matches this
            // value; otherwise the call below loops forever.
            if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(AttributeSystemWatcher).Assembly.GetName().GetPublicKeyToken()), "lC") != "4dcLd7E8G9tMGMBqAfro+T921sarzUwpx6UmAQp36mU=")
            {
                while (true)
                    ItemCollectionItem.ce4DmfsmSrOT856tDgfrkMb();
            }

            RoleCustomer.Initialize();

            // Created last; GetInstance locks on it, so the type cannot be used until this line
            // runs.
            m_SyncRoot = new object();
        }
    }
}
