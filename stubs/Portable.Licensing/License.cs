// Stand-in for the Portable.Licensing package, which no registry here serves: only the members the
// licence check calls. A licence is an XML document (Type, Expiration, Customer/Name,
// ProductFeatures/Feature[@name], Signature); the signature is ECDSA P-256 with SHA-256 over the
// document without its Signature element, checked against the public key the caller gives.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial,
        Standard
    }

    public sealed class Customer
    {
        internal Customer(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class LicenseAttributes
    {
        private readonly XElement m_Element;

        internal LicenseAttributes(XElement element)
        {
            m_Element = element;
        }

        /// <summary>
        /// The value of the feature with this name, or null when the licence has none.
        /// </summary>
        public string Get(string name)
        {
            return m_Element?.Elements("Feature").FirstOrDefault(e => (string)e.Attribute("name") == name)?.Value;
        }
    }

    public sealed class License
    {
        private readonly XElement m_Root;

        private License(XElement root)
        {
            m_Root = root;
        }

        public LicenseType Type => Enum.Parse<LicenseType>((string)m_Root.Element("Type") ?? nameof(LicenseType.Trial));

        public DateTime Expiration => DateTime.Parse((string)m_Root.Element("Expiration") ?? DateTime.MinValue.ToString("o"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public Customer Customer => new Customer((string)m_Root.Element("Customer")?.Element("Name"));

        public LicenseAttributes ProductFeatures => new LicenseAttributes(m_Root.Element("ProductFeatures"));

        internal string Signature => (string)m_Root.Element("Signature");

        /// <summary>
        /// The bytes the signature covers: the document without its Signature element.
        /// </summary>
        internal byte[] SignedData()
        {
            var copy = new XElement(m_Root);
            copy.Element("Signature")?.Remove();
            return Encoding.UTF8.GetBytes(copy.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Parses the licence text; text that is no XML throws an XmlException.
        /// </summary>
        public static License Load(string xmlData)
        {
            return new License(XElement.Parse(xmlData));
        }

        public ValidationChain Validate()
        {
            return new ValidationChain(this);
        }
    }
}
