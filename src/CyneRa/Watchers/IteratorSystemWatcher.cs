/*
 * Finds license text embedded as a manifest resource, loads it with Portable.Licensing and checks
 * it, turning each failed check into a LicenseException for the given type and instance.
 * InvokeMapping first asks ResetMapping for the resource text. It then validates expiration and
 * signature, requires a product feature value, and requires the licensed version to equal the
 * executing assembly's major version. On success it packs the customer name, license type flags
 * and remaining days into a Callback.
 */
namespace CyneRa.Watchers
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using global::PelleRio.Net.Items;
	using CyneRa.Maps;
	using JetBrains.Annotations;
	using Portable.Licensing;
	using Portable.Licensing.Validation;
	using License = Portable.Licensing.License;


	internal static class IteratorSystemWatcher
	{
		private const string _Repository = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";
		internal static Callback InvokeMapping([NotNull] Type type, [NotNull] object instance)
		{
			// Only the major part is compared, so builds 3.2 and 3.9 both accept a license whose
			// version feature is 3.
			var productVersion = Assembly.GetExecutingAssembly().GetName().Version.Major;

			var key = ResetMapping(ItemCollectionItem.ComputeCustomer(1416), ItemCollectionItem.ComputeCustomer(1452), ItemCollectionItem.ComputeCustomer(1474));
			if (string.IsNullOrEmpty(key))
				throw new LicenseException(type, instance, ItemCollectionItem.ComputeCustomer(1498));

			var lic = License.Load(key);

			// Expiration is validated only for trial licenses. The signature check applies to
			// every license.
			var validationFailures = lic.Validate().ExpirationDate().When(bundle => bundle.Type == LicenseType.Trial).And()
				.Signature(ItemCollectionItem.ComputeCustomer(1640)).AssertValidLicense().ToArray();

			if (validationFailures.Any())
			{
				// Only the first failure is reported, with its message and resolution hint joined
				// between fixed text pieces.
				var message = $"{ItemCollectionItem.ComputeCustomer(494)}{validationFailures[0].Message}{ItemCollectionItem.ComputeCustomer(1892)}" +
							  $"{validationFailures[0].HowToResolve}{ItemCollectionItem.ComputeCustomer(1900)}";

				throw new LicenseException(type, instance, message);
			}

			if (!lic.ProductFeatures.Get(ItemCollectionItem.ComputeCustomer(1906)).Contains(ItemCollectionItem.ComputeCustomer(1918)))
				throw new LicenseException(type, instance, ItemCollectionItem.ComputeCustomer(1936));

			// The TryParse result is ignored, so a missing or non-numeric value leaves
			// licensedVersion at 0, and the check below then fails unless the major version is
			// also 0.
			int.TryParse(lic.ProductFeatures.Get(ItemCollectionItem.ComputeCustomer(1996)), out var licensedVersion);

			if (licensedVersion != productVersion)
				throw new LicenseException(type, instance, string.Format(ItemCollectionItem.ComputeCustomer(2014), licensedVersion, productVersion));

			var isExpiredTrial = lic.Type == LicenseType.Trial && lic.Expiration < DateTime.Now;

			var expiration = lic.Expiration - DateTime.Now;
			// TimeSpan.Days truncates toward zero, so 2 days 20 hours gives 2. A past expiration
			// is clamped to 0 below.
			var expiringBy = expiration.Days;
			if (expiringBy < 0)
				expiringBy = 0;

			var isStandard = lic.Type == LicenseType.Standard;
			return new Callback(lic.Customer.Name, isStandard, isExpiredTrial, expiringBy, licensedVersion);
		}

		private static string ResetMapping(string namePart, string suffix1, string suffix2)
		{
			// A resource name matches when it contains namePart and ends with either suffix.
			Func<string, bool> matches = str => str.Contains(namePart) && (str.EndsWith(suffix1) || str.EndsWith(suffix2));

			string resource = null;
			// The entry assembly is searched first. It can be null, for example when the process
			// is started from unmanaged code.
			var resultAssembly = Assembly.GetEntryAssembly();

			if (resultAssembly != null)
				resource = resultAssembly.GetManifestResourceNames().SingleOrDefault(matches);

			if (resource == null)
			{
				var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();

				for (var loop = 0; loop < allAssemblies.Length; loop++)
				{
					// Dynamic assemblies are skipped because they do not support manifest resource
					// queries.
					if (allAssemblies[loop].IsDynamic)
						continue;

					resultAssembly = allAssemblies[loop];
					resource = resultAssembly.GetManifestResourceNames().SingleOrDefault(matches);

					if (resource != null)
						break;
				}
			}

			// A null result makes InvokeMapping throw its missing-license exception.
			if (resource == null)
				return null;

			using (var stream = resultAssembly.GetManifestResourceStream(resource))
			using (var reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}
	}
}
