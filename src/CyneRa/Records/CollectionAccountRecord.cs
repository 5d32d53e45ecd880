/*
 * Finds a license embedded as a manifest resource, validates it with Portable.Licensing, and
 * returns its details as a ConnectionErrorImporter, throwing LicenseException otherwise. SetError
 * drives the flow: SortError uses a PolicyLicense matcher to find and read the resource. The
 * license is then checked for its signature, trial expiry, a required product feature, and a
 * version equal to the running assembly's major version. PropertyModel supplies the predicate that
 * limits the expiry check to trial licenses.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using PelleRio.Net.Writers;
using CyneRa.Collections;
using CyneRa.Importers;
using Portable.Licensing;
using Portable.Licensing.Validation;

namespace CyneRa.Records;
#pragma warning disable SA1629

internal static class CollectionAccountRecord
{
    private const string m_List = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";

#pragma warning disable HAA0601

    /// <summary>
    /// Every check throws LicenseException with the given type and instance, so the first failing
    /// check ends the call; reaching the return means all checks passed.
    /// </summary>
    internal static ConnectionErrorImporter SetError(Type type, object instance)
    {
        int currentVersion = Assembly.GetExecutingAssembly().GetName().Version!.Major;

        string? licenseText = SortError(
            RegExceptionCollection.CustomizeModel(2114),
            RegExceptionCollection.CustomizeModel(2150),
            RegExceptionCollection.CustomizeModel(2172));

        if (string.IsNullOrEmpty(licenseText))
        {
            throw new LicenseException(type, instance, RegExceptionCollection.CustomizeModel(2196));
        }

        License license = License.Load(licenseText);

        // Expiration is enforced only when the predicate says the license is a trial, while the
        // signature is always verified; the ??= builds that delegate once and reuses it on later
        // calls.
        IValidationFailure[] failures = license.Validate().ExpirationDate()
            .When(PropertyModel.TrialFilter ??= new Predicate<License>(PropertyModel.Instance.EnableModel)).And()
            .Signature(RegExceptionCollection.CustomizeModel(2338))
            .AssertValidLicense().ToArray();

        if (failures.Any())
        {
            string message = $"{RegExceptionCollection.CustomizeModel(236)}{failures[0].Message}{RegExceptionCollection.CustomizeModel(2590)}{failures[0].HowToResolve}{RegExceptionCollection.CustomizeModel(2598)}";
            throw new LicenseException(type, instance, message);
        }

        if (!license.ProductFeatures.Get(RegExceptionCollection.CustomizeModel(2604)).Contains(RegExceptionCollection.CustomizeModel(2616)))
        {
            throw new LicenseException(type, instance, RegExceptionCollection.CustomizeModel(2634));
        }

        int licensedVersion;
        // A missing or non-numeric value leaves licensedVersion at 0, so the check below then
        // fails unless the major version is also 0; with major version 5, a value of "5" passes
        // and "6" throws.
        int.TryParse(license.ProductFeatures.Get(RegExceptionCollection.CustomizeModel(2694)), out licensedVersion);

        if (licensedVersion != currentVersion)
        {
            throw new LicenseException(
                type,
                instance,
                $"{RegExceptionCollection.CustomizeModel(2712)}{licensedVersion}{RegExceptionCollection.CustomizeModel(2786)}{currentVersion}{RegExceptionCollection.CustomizeModel(2842)}");
        }

        bool isTrialExpired = license.Type == LicenseType.Trial && license.Expiration < DateTime.Now;
        // Days truncates toward zero: 2.7 days left gives 2, and an expiry 1.3 days ago gives -1,
        // which the clamp turns into 0.
        int remainingDays = (license.Expiration - DateTime.Now).Days;
        if (remainingDays < 0)
        {
            remainingDays = 0;
        }

        bool isStandard = license.Type == LicenseType.Standard;

        return new ConnectionErrorImporter(license.Customer.Name, isStandard, isTrialExpired, remainingDays, licensedVersion);
    }

    /// <summary>
    /// Returns the full text of the first manifest resource whose name passes the matcher, or null
    /// when none does. The entry assembly is searched first, then each loaded non-dynamic assembly
    /// in order; SingleOrDefault throws if one assembly has two matching names.
    /// </summary>
    private static string? SortError(string prefix, string suffix, string alternateSuffix)
    {
        var matcher = new PolicyLicense();
        matcher.startsWith = prefix;
        matcher.endsWith1 = suffix;
        matcher.endsWith2 = alternateSuffix;

        string? resourceName = null;
        Assembly? assembly = Assembly.GetEntryAssembly();

        if (assembly != null)
        {
            resourceName = assembly.GetManifestResourceNames().SingleOrDefault(new Func<string, bool>(matcher.ConcatModel));
        }

        if (resourceName == null)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < assemblies.Length; index++)
            {
                Assembly candidate = assemblies[index];
                if (candidate.IsDynamic)
                {
                    continue;
                }

                // assembly is overwritten on each pass so that, after a match, it names the
                // assembly that owns resourceName, which the stream read below depends on.
                assembly = candidate;
                if (matcher.filter == null)
                {
                    matcher.filter = new Func<string, bool>(matcher.ViewModel);
                }

                resourceName = assembly.GetManifestResourceNames().SingleOrDefault(matcher.filter);
                if (resourceName != null)
                {
                    break;
                }
            }
        }

        if (resourceName == null)
        {
            return null;
        }

        using Stream? stream = assembly!.GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream!);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Blocks type initialization forever when the transformed public key token does not equal the
    /// expected text.
    /// </summary>
    static CollectionAccountRecord()
    {
        var pubKey = Convert.ToBase64String(typeof(CollectionAccountRecord).Assembly.GetName().GetPublicKeyToken());
        if (RegExceptionCollection.PatchModel(pubKey, "xI") != "Ijjh3SIcrUs813tfbepycvomyOGn5oXEao8K17t/6x8=")
        {
            while (true)
            {
                RegExceptionCollection.HaltTampered();
            }
        }
    }

    internal static bool DefineClient()
    {
        return true;
    }

    internal static bool ComputeClient()
    {
        return false;
    }
#pragma warning restore HAA0601

    /// <summary>
    /// Singleton whose EnableModel method serves as the trial predicate in SetError; TrialFilter
    /// caches the delegate built from it.
    /// </summary>
    [Serializable]
    private sealed class PropertyModel
    {
        public static readonly PropertyModel Instance;
        public static Predicate<License>? TrialFilter;

        static PropertyModel()
        {
            var pubKey = Convert.ToBase64String(typeof(PropertyModel).Assembly.GetName().GetPublicKeyToken());
            if (RegExceptionCollection.PatchModel(pubKey, "eB8") != "TSFHfH62qR9ZrR7rrvjPNu0pwOHmjAxTf3PLlrG0/38=")
            {
                while (true)
                {
                    RegExceptionCollection.HaltTampered();
                }
            }

            TokenRoleWriter.EnsureInitialized();
            Instance = new PropertyModel();
        }

        public PropertyModel()
        {
            TokenRoleWriter.EnsureInitialized();
        }

        internal bool EnableModel(License lic)
        {
            return lic.Type == LicenseType.Trial;
        }

        internal static bool SelectManager()
        {
            return true;
        }

        internal static bool InstantiateManager()
        {
            return false;
        }
    }

    /// <summary>
    /// Holds the name prefix and the two suffixes that SortError tests resource names against. All
    /// three must be set before ConcatModel or ViewModel is called, since both dereference them
    /// without null checks.
    /// </summary>
    private sealed class PolicyLicense
    {
        public string? startsWith;

        public string? endsWith1;

        public string? endsWith2;
        public Func<string, bool>? filter;

        public PolicyLicense()
        {
            TokenRoleWriter.EnsureInitialized();
        }

        static PolicyLicense()
        {
            var pubKey = Convert.ToBase64String(typeof(PolicyLicense).Assembly.GetName().GetPublicKeyToken());
            if (RegExceptionCollection.PatchModel(pubKey, "BB9") != "KMn0Em93zkre1eePuE/KTQQZdUoEirO5kxbOqjhwi4A=")
            {
                while (true)
                {
                    RegExceptionCollection.HaltTampered();
                }
            }
        }

        internal bool ConcatModel(string str)
        {
            // A name matches when it contains startsWith anywhere, not only at its start, and ends
            // with endsWith1 or endsWith2; for prefix "A" and suffixes ".x" and ".y", "B.A.y"
            // matches and "A.z" does not.
            return str.Contains(startsWith!) && (str.EndsWith(endsWith1!) || str.EndsWith(endsWith2!));
        }

        internal bool ViewModel(string str)
        {
            return str.Contains(startsWith!) && (str.EndsWith(endsWith1!) || str.EndsWith(endsWith2!));
        }

        internal static bool ResetManager()
        {
            return true;
        }

        internal static bool RestartManager()
        {
            return false;
        }
    }
}
