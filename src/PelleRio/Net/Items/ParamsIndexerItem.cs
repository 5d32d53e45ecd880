/*
 * Finds a license as an embedded resource, checks it with Portable.Licensing and turns it into a
 * CodeComparatorSerializer. LogoutPool gets the text through LoginPool, which searches the entry
 * assembly first and then the other loaded assemblies. It then checks the signature, and the
 * expiry date when the license is a trial. Next it checks for a required feature value and a
 * version that must equal the running assembly's major version. Every failed step throws
 * LicenseException with the given type and instance. The type initializer does the same
 * public-key-token comparison as the one in CodeComparatorSerializer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using CyneRa.Definitions;
using CyneRa.Serialization;
using Portable.Licensing;
using Portable.Licensing.Validation;
namespace PelleRio.Net.Items
{
    static class ParamsIndexerItem
    {
        const System.String _Singleton = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";
        internal static CyneRa.Serialization.CodeComparatorSerializer LogoutPool(System.Type type, System.Object instance)
        {
            // Only the major part takes part in the match below, so an assembly at 3.x matches a
            // license version of "3".
            System.Int32 assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major;
            System.String licenseText = LoginPool(ExceptionPoolDef.VisitTag(2114),
                ExceptionPoolDef.VisitTag(2150), ExceptionPoolDef.VisitTag(2172));
            // A missing resource and an empty one both end up here.
            if (System.String.IsNullOrEmpty(licenseText))
                throw new System.ComponentModel.LicenseException(type, instance, ExceptionPoolDef.VisitTag(2196));
            Portable.Licensing.License license = Portable.Licensing.License.Load(licenseText);
            // ExpirationDate is guarded by the When clause, so it applies only to trial licenses.
            // The signature check after And applies to every license type.
            Portable.Licensing.Validation.IValidationFailure[] failures = license.Validate()
                .ExpirationDate()
                .When(lic => lic.Type == Portable.Licensing.LicenseType.Trial)
                .And()
                .Signature(ExceptionPoolDef.VisitTag(2338))
                .AssertValidLicense()
                .ToArray();
            // Only the first failure's Message and HowToResolve are put in the exception text; any
            // later failures are dropped.
            if (System.Linq.Enumerable.Any(failures))
            {
                System.String message = $"{ExceptionPoolDef.VisitTag(236)}{failures[0].Message}{ExceptionPoolDef.VisitTag(2590)}{failures[0].HowToResolve}{ExceptionPoolDef.VisitTag(2598)}";
                throw new System.ComponentModel.LicenseException(type, instance, message);
            }
            if (!license.ProductFeatures.Get(ExceptionPoolDef.VisitTag(2604)).Contains(ExceptionPoolDef.VisitTag(2616)))
                throw new System.ComponentModel.LicenseException(type, instance, ExceptionPoolDef.VisitTag(2634));
            System.Int32 licensedVersion;
            // When the feature is missing or not numeric, TryParse leaves licensedVersion at 0.
            // That fails the next check unless the assembly's major version is also 0.
            System.Int32.TryParse(license.ProductFeatures.Get(ExceptionPoolDef.VisitTag(2694)), out licensedVersion);
            if (licensedVersion != assemblyVersion)
            {
                System.String message = $"{ExceptionPoolDef.VisitTag(2712)}{licensedVersion}{ExceptionPoolDef.VisitTag(2786)}{assemblyVersion}{ExceptionPoolDef.VisitTag(2842)}";
                throw new System.ComponentModel.LicenseException(type, instance, message);
            }
            // For non-trial licenses this is always false and the expiry date is not compared.
            System.Boolean isTrialExpired = license.Type == Portable.Licensing.LicenseType.Trial
                ? license.Expiration < System.DateTime.Now
                : false;
            System.TimeSpan remaining = license.Expiration - System.DateTime.Now;
            // TimeSpan.Days truncates toward zero, so 2 days 20 hours gives 2. Negative spans are
            // clamped to 0 on the next lines.
            System.Int32 daysLeft = remaining.Days;
            if (daysLeft < 0)
                daysLeft = 0;
            System.Boolean isStandard = license.Type == Portable.Licensing.LicenseType.Standard;
            return new CyneRa.Serialization.CodeComparatorSerializer(license.Customer.Name, isStandard, isTrialExpired, daysLeft, licensedVersion);
        }

        /// <summary>
        /// A resource matches when its name contains startsWith and ends with either suffix.
        /// SingleOrDefault throws when one assembly holds more than one match.
        /// </summary>
        static System.String LoginPool(System.String startsWith, System.String endsWith1, System.String endsWith2)
        {
            System.String resourceName = null;
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                resourceName = System.Linq.Enumerable.SingleOrDefault(assembly.GetManifestResourceNames(),
                    name => name.Contains(startsWith) && (name.EndsWith(endsWith1) || name.EndsWith(endsWith2)));
            }
            // Runs when there is no entry assembly, or when it has no match. Dynamic assemblies
            // are skipped, and the first assembly with a match wins.
            if (resourceName == null)
            {
                System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                for (System.Int32 index = 0; index < assemblies.Length; index++)
                {
                    System.Reflection.Assembly candidate = assemblies[index];
                    if (candidate.IsDynamic)
                        continue;
                    assembly = candidate;
                    resourceName = System.Linq.Enumerable.SingleOrDefault(assembly.GetManifestResourceNames(),
                        name => name.Contains(startsWith) && (name.EndsWith(endsWith1) || name.EndsWith(endsWith2)));
                    if (resourceName != null)
                        break;
                }
            }
            if (resourceName == null)
                return null;
            // assembly still refers to the assembly where the match was found, so the stream comes
            // from that same assembly.
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        static ParamsIndexerItem()
        {
            // The same blocking check as in the other types, but with its own key and expected
            // value.
            if (ExceptionPoolDef.ManageTag(Convert.ToBase64String((typeof(ParamsIndexerItem)).Assembly.GetName().GetPublicKeyToken()), "oI") != "xo5YnF06Yopmzr2bvI0EId/qJpq5RxefTx13Kof1lsw=")
            {
                while (true)
                {
                    ExceptionPoolDef.ce4DmfsmSrOT856tDgfrkMb();
                }
            }
        }

        internal static bool DefineInitializer()
        {
            return true;
        }

        internal static bool CollectInitializer()
        {
            return false;
        }
    }
}
