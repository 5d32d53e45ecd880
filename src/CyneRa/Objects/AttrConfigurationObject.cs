/*
 * Reads license text embedded in the entry assembly, validates it with Portable.Licensing and
 * returns the results as a StrategyConfigMapper. CalcMerchant gets the text from DestroyMerchant,
 * which chooses the single resource name that ConnectionProxyStructBuilder accepts. A validation
 * failure, a missing feature or a major-version mismatch throws LicenseException. GlobalToken
 * supplies a cached predicate that limits the expiry check to trial licenses.
 */
using PelleRio.Net.Mappers;
using PelleRio.Net.Resolver;
using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using CyneRa.Authentication;
using License = Portable.Licensing.License;

namespace CyneRa.Objects
{
	internal static class AttrConfigurationObject
	{

		/// <summary>Clave pública para la validación de la licencia</summary>
		private const string m_Consumer = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMUomfQ0ZifIKggoRTZxEa4Z6sG5j7IQjYg1BdunEAkl6AlmVHiytdJ8B2FuO7Suv+Jh2GNQIRQiJRU+ZNhsoqQ==";

		internal static StrategyConfigMapper CalcMerchant(Type type, object instance)
		{
			// The major version of this assembly must equal the licensed version: assembly 3.x
			// needs a licensed version of 3.
			int major = Assembly.GetExecutingAssembly().GetName().Version.Major;

			// Single throws if no resource name matches or more than one does. The empty check
			// below therefore only catches a resource whose text is empty.
			string encryptedLic = DestroyMerchant(FilterToken.ExcludeToken(1358), FilterToken.ExcludeToken(1394), FilterToken.ExcludeToken(1416));

			if (string.IsNullOrEmpty(encryptedLic))
			{
				throw new LicenseException(type, instance, FilterToken.ExcludeToken(1440));
			}

			License license = License.Load(encryptedLic);

			// The delegate is created on the first call and reused afterwards. Expiry is checked
			// only when ResetToken returns true, and the signature is checked for every license.
			// Only the first failure is reported.
			IValidationFailure[] failures = license.Validate().ExpirationDate().When(GlobalToken.TrialFilter ?? (GlobalToken.TrialFilter = new Predicate<License>(GlobalToken.Instance.ResetToken))).And().Signature(FilterToken.ExcludeToken(1582)).AssertValidLicense().ToArray();
			if (failures.Any())
			{
				string message = FilterToken.ExcludeToken(436) + failures[0].Message + FilterToken.ExcludeToken(1834) + failures[0].HowToResolve + FilterToken.ExcludeToken(1842);
				throw new LicenseException(type, instance, message);
			}

			if (!license.ProductFeatures.Get(FilterToken.ExcludeToken(1848)).Contains(FilterToken.ExcludeToken(1860)))
			{
				throw new LicenseException(type, instance, FilterToken.ExcludeToken(1878));
			}

			int licensedVersion;
			// Text that does not parse leaves licensedVersion at 0, which then fails the check for
			// any major version other than 0.
			int.TryParse(license.ProductFeatures.Get(FilterToken.ExcludeToken(1938)), out licensedVersion);
			if (licensedVersion != major)
			{
				throw new LicenseException(type, instance, string.Format(FilterToken.ExcludeToken(1956), licensedVersion, major));
			}

			bool expired = false;
			if (license.Type == LicenseType.Trial)
			{
				expired = license.Expiration < DateTime.Now;
			}

			// Computed for every license type, using local time. TimeSpan.Days truncates, so 1.9
			// days left gives 1. A past expiry is clamped to 0.
			TimeSpan remaining = license.Expiration.Subtract(DateTime.Now);
			int daysLeft = remaining.Days;
			if (daysLeft < 0)
			{
				daysLeft = 0;
			}

			bool isStandard = license.Type == LicenseType.Standard;

			return new StrategyConfigMapper(license.Customer.Name, isStandard, expired, daysLeft, licensedVersion);
		}

		private static string DestroyMerchant(string startsWith, string endsWith1, string endsWith2)
		{
			ConnectionProxyStructBuilder filter = new ConnectionProxyStructBuilder();
			filter.startsWith = startsWith;
			filter.endsWith1 = endsWith1;
			filter.endsWith2 = endsWith2;

			// Resources are read from the application's entry assembly, not from this library, so
			// the host program must embed the text.
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			string resourceName = entryAssembly.GetManifestResourceNames().Single(filter.AddToken);

			using (Stream stream = entryAssembly.GetManifestResourceStream(resourceName))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
		}

		static AttrConfigurationObject()
		{
			if (Authentication.FilterToken.DisableToken(Convert.ToBase64String(typeof(CyneRa.Objects.AttrConfigurationObject).Assembly.GetName().GetPublicKeyToken()), "dG") != "r+uBnid607DsCUa7utqwb0DH7V+7LasbjR5KDxfyvEA=")
			{
				while (true)
				{
					Authentication.FilterToken.ce4DmfsmSrOT856tDgfrkMb();
				}
			}
		}

		internal static bool RateStrategy()
		{
			return true;
		}

		internal static bool CancelStrategy()
		{
			return false;
		}

		[Serializable]
		private sealed class GlobalToken
		{
			public static readonly GlobalToken Instance;

			public static Predicate<License> TrialFilter;

			/// <summary>
			/// The check must pass before Instance is created. On a mismatch the initializer never
			/// returns.
			/// </summary>
			static GlobalToken()
			{
				if (CyneRa.Authentication.FilterToken.DisableToken(Convert.ToBase64String(typeof(CyneRa.Objects.AttrConfigurationObject.GlobalToken).Assembly.GetName().GetPublicKeyToken()), "jf") != "9RmLM6uaJ4g5XVHCzcOBP+eMk0PaBcssUJR2+rOfheA=")
				{
					while (true)
					{
						CyneRa.Authentication.FilterToken.ce4DmfsmSrOT856tDgfrkMb();
					}
				}
				BroadcasterToken.SLV0fFIsptsZtjvFft17();
				Instance = new GlobalToken();
			}

			public GlobalToken()
			{
				BroadcasterToken.SLV0fFIsptsZtjvFft17();
			}

			internal bool ResetToken(License lic)
			{
				// True only for trial licenses, so only those get the expiry check.
				return lic.Type == LicenseType.Trial;
			}

			internal static bool FindProducer()
			{
				return true;
			}

			internal static bool CloneProducer()
			{
				return false;
			}
		}

		private sealed class ConnectionProxyStructBuilder
		{

			public string startsWith;

			public string endsWith1;

			public string endsWith2;

			public ConnectionProxyStructBuilder()
			{
				BroadcasterToken.SLV0fFIsptsZtjvFft17();
			}

			internal bool AddToken(string str)
			{
				// A name matches when it contains startsWith and ends with either suffix. For
				// example, a name that contains startsWith and ends with endsWith2 is accepted.
				return str.Contains(this.startsWith) && (str.EndsWith(this.endsWith1) || str.EndsWith(this.endsWith2));
			}

			static ConnectionProxyStructBuilder()
			{
				if (CyneRa.Authentication.FilterToken.DisableToken(Convert.ToBase64String(typeof(CyneRa.Objects.AttrConfigurationObject.ConnectionProxyStructBuilder).Assembly.GetName().GetPublicKeyToken()), "Ug") != "hltmi0v2131/7Jf1bYQTcbq081u6bDOcw3RnF6R6A6I=")
				{
					while (true)
					{
						CyneRa.Authentication.FilterToken.ce4DmfsmSrOT856tDgfrkMb();
					}
				}
			}

			internal static bool ExcludeProducer()
			{
				return true;
			}

			internal static bool LogoutProducer()
			{
				return false;
			}
		}
	}
}
