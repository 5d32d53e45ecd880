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
        private bool ChangeMapping()
        {
            lock (this)
            {
                return _Rules;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        private void RunMapping(bool endpoint)
        {
            // Unlocked fast path; the check is repeated under the lock because another thread may
            // change the state in between.
            if (_Rules == endpoint)
                return;

            lock (this)
            {
                if (_Rules == endpoint)
                    return;

                // Logged only on an actual state change, after both checks.
                identifier.WriteLine(ItemCollectionItem.ComputeCustomer(296) + endpoint, true);

                _Rules = endpoint;

                // Only a transition to true starts a search thread; setting false just makes
                // CloneMapping's loop exit.
                if(endpoint)
                    SearchMapping();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public System.Net.IPAddress ComputeMapping()
        {
            lock (this)
            {
                return _Val;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public bool ManageMapping()
        {
            lock (this)
            {
                return m_Tokenizer;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public string IncludeMapping()
        {
            lock (this)
            {
                return _Writer;
            }
        }
    }
}
