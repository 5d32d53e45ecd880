// Stand-in for the validation part of the Portable.Licensing package (see License.cs): the chain the
// licence check builds, each step a real check of the loaded licence.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }

        string HowToResolve { get; }
    }

    internal sealed class ValidationFailure : IValidationFailure
    {
        internal ValidationFailure(string message, string howToResolve)
        {
            Message = message;
            HowToResolve = howToResolve;
        }

        public string Message { get; }

        public string HowToResolve { get; }
    }

    public sealed class ValidationChain
    {
        private readonly License m_License;
        private readonly List<Func<License, IValidationFailure>> m_Checks = new List<Func<License, IValidationFailure>>();

        internal ValidationChain(License license)
        {
            m_License = license;
        }

        public ValidationChain ExpirationDate()
        {
            m_Checks.Add(license => license.Expiration.ToUniversalTime() < DateTime.UtcNow
                ? new ValidationFailure("Licensing for this product has expired.", "Renew the licence.")
                : null);
            return this;
        }

        /// <summary>
        /// Runs the check added last only for a licence that fits the predicate.
        /// </summary>
        public ValidationChain When(Func<License, bool> predicate)
        {
            var check = m_Checks[m_Checks.Count - 1];
            m_Checks[m_Checks.Count - 1] = license => predicate(license) ? check(license) : null;
            return this;
        }

        public ValidationChain And()
        {
            return this;
        }

        public ValidationChain Signature(string publicKey)
        {
            m_Checks.Add(license => VerifySignature(license, publicKey)
                ? null
                : new ValidationFailure("The licence signature is not valid.", "Use the licence file as it was issued."));
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            var failures = new List<IValidationFailure>();
            foreach (var check in m_Checks)
            {
                var failure = check(m_License);
                if (failure != null)
                    failures.Add(failure);
            }
            return failures;
        }

        private static bool VerifySignature(License license, string publicKey)
        {
            if (string.IsNullOrEmpty(license.Signature))
                return false;
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                    return ecdsa.VerifyData(license.SignedData(), Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
