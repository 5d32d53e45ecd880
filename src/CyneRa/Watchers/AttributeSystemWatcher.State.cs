/*
 * Provides synchronized access to the running, found and server fields by locking the instance,
 * the same lock SetFound and Reset hold while changing them. Only SetRunning has an effect beyond
 * the fields, and only on a change to true.
 */
using System.Runtime.CompilerServices;
using PelleRio.Net.Items;
using CyneRa.PelleRio;
using PelleRio.Net.Dictionaries;

namespace CyneRa.Watchers
{
    internal sealed partial class AttributeSystemWatcher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        private bool IsRunning()
        {
            lock (this)
            {
                return m_Running;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        private void SetRunning(bool value)
        {
            // The unlocked check avoids the lock when the value is unchanged. It is rechecked
            // inside because another thread may change it in between.
            if (m_Running == value)
                return;

            lock (this)
            {
                if (m_Running == value)
                    return;

                m_Debug.WriteLine(ItemCollectionItem.ComputeCustomer(296) + value, true);

                // Set before StartSearch, so the new thread's first IsRunning check sees true.
                m_Running = value;

                // Only a transition to true starts a search thread; setting false just lets
                // SearchLoop exit.
                if(value)
                    StartSearch();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public System.Net.IPAddress GetServerAddress()
        {
            lock (this)
            {
                // Gives IPAddress.None until a reply has been found, and again after Reset.
                return m_ServerAddress;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public bool IsFound()
        {
            lock (this)
            {
                return m_Found;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public string GetServerName()
        {
            lock (this)
            {
                return m_ServerName;
            }
        }
    }
}
