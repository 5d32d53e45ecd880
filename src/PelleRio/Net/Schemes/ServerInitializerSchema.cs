using CyneRa.Authentication;
using System;
using System.Reflection;

namespace PelleRio.Net.Schemes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.Assembly, Inherited = false, AllowMultiple = true)]
    [System.Runtime.InteropServices.ComVisible(true)]
    sealed class ServerInitializerSchema : Attribute
    {
        private bool stubToken;
        private Boolean m_ErrorToken;
        private Boolean m_FacadeToken;
        private String m_AuthenticationToken;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool PrintToken()
        {
            return this.stubToken;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InvokeToken(Boolean e)
        {
            this.stubToken = e;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Boolean ReflectToken()
        {
            return this.m_ErrorToken;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CountToken(Boolean e)
        {
            this.m_ErrorToken = e;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public String ResolveToken()
        {
            return this.m_AuthenticationToken;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CancelToken(String e)
        {
            this.m_AuthenticationToken = e;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Boolean RateToken()
        {
            return this.m_FacadeToken;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InsertToken(Boolean e)
        {
            this.m_FacadeToken = e;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ServerInitializerSchema()
        {
            if (FilterToken.DisableToken(Convert.ToBase64String(typeof(ServerInitializerSchema).Assembly.GetName().GetPublicKeyToken()), "Lm") != "6DXPQMY2IYfNyLwD8TE+cLok0rSPm6sNEbOHK/Bl5gc=")
            {
                while (true)
                {
                    FilterToken.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal static bool RunProducer()
        {
            return true;
        }

        internal static bool QueryProducer()
        {
            return false;
        }
    }
}
