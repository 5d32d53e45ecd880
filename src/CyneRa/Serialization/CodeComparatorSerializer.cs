/*
 * Holds the outcome of a license check (customer name, standard-license flag, trial-expired flag,
 * days left and licensed major version) as read-only values. The type initializer compares a value
 * computed from the assembly's public key token against a fixed string first, and stalls the first
 * use of the type when they differ.
 */
using System;
using CyneRa.Definitions;
namespace CyneRa.Serialization
{

    class CodeComparatorSerializer
    {
        readonly System.String m_Algo;
        readonly System.Int32 _Setter;
        readonly System.Boolean m_Proxy;
        readonly System.Boolean m_Template;
        readonly System.Int32 composer;
        /// <summary>
        /// Each argument goes into its own field: daysLeft is returned by ChangeInstance,
        /// isStandard by ConcatInstance and isTrialExpired by RevertInstance.
        /// </summary>
        internal CodeComparatorSerializer(System.String customer, System.Boolean isStandard, System.Boolean isTrialExpired, System.Int32 daysLeft, System.Int32 version)
        {
            m_Algo = customer;
            m_Proxy = isStandard;
            m_Template = isTrialExpired;
            _Setter = daysLeft;
            composer = version;
        }

        internal System.String Customer => m_Algo;
        internal System.Int32 ChangeInstance()
        {
            return _Setter;
        }

        internal System.Boolean ConcatInstance()
        {
            return m_Proxy;
        }

        internal System.Boolean RevertInstance()
        {
            return m_Template;
        }

        internal System.Int32 Version => composer;
        static CodeComparatorSerializer()
        {
            // On a mismatch the initializer never returns, so any thread touching this type blocks
            // inside the loop.
            if (ExceptionPoolDef.ManageTag(Convert.ToBase64String((typeof(CodeComparatorSerializer)).Assembly.GetName().GetPublicKeyToken()), "NH") != "2wCH3oXsaLLL1cziLv9ZhHlmb9Wc9pJdrdXS58OQ+jU=")
            {
                while (true)
                {
                    ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        /// <summary>
        /// Returns a constant true and reads no state.
        /// </summary>
        internal static bool SearchInitializer()
        {
            return true;
        }

        /// <summary>
        /// Returns a constant false and reads no state.
        /// </summary>
        internal static bool PublishInitializer()
        {
            return false;
        }
    }
}
