// Part of the agsXMPP stand-in: the Jid, Element and IQ types.
using System.Linq;
using System.Xml.Linq;

namespace agsXMPP
{
    public class Jid
    {
        /// <summary>
        /// The text is kept exactly as given, with no parsing or checks, whereas agsXMPP's Jid
        /// splits it into User, Server and Resource parts.
        /// </summary>
        readonly string jid;

        public Jid(string jid)
        {
            this.jid = jid;
        }

        public override string ToString()
        {
            return jid;
        }
    }
}

namespace agsXMPP.Xml.Dom
{
    public class Element
    {
        protected internal readonly XElement x;

        public Element(string tagName, string text = null, string ns = null)
        {
            x = new XElement(XName.Get(tagName, ns ?? ""), text);
        }

        internal Element(XElement x)
        {
            this.x = x;
        }

        public string TagName { get { return x.Name.LocalName; } }
        public string Namespace { get { return x.Name.NamespaceName; } }
        public string Value { get { return x.Value; } set { x.Value = value; } }

        public string GetAttribute(string name)
        {
            return (string)x.Attribute(name);
        }

        public void SetAttribute(string name, string value)
        {
            x.SetAttributeValue(name, value);
        }

        public override string ToString()
        {
            return x.ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace agsXMPP.protocol.client
{
    using agsXMPP.Xml.Dom;

    public enum IqType
    {
        get,
        set,
        result,
        error,
    }

    public delegate void IqHandler(object sender, IQ iq);

    public class IQ : Element
    {
        public IQ(IqType type, Jid from, Jid to) : base("iq")
        {
            Type = type;
            From = from;
            To = to;
        }

        internal IQ(XElement x) : base(new XElement("iq", x.Attributes(), x.Elements()))
        {
        }

        public IqType Type
        {
            get { return (IqType)System.Enum.Parse(typeof(IqType), GetAttribute("type")); }
            set { SetAttribute("type", value.ToString()); }
        }

        public string Id { get { return GetAttribute("id"); } set { SetAttribute("id", value); } }
        public Jid From { get { return GetAttribute("from") == null ? null : new Jid(GetAttribute("from")); } set { SetAttribute("from", value?.ToString()); } }
        public Jid To { get { return GetAttribute("to") == null ? null : new Jid(GetAttribute("to")); } set { SetAttribute("to", value?.ToString()); } }

        /// <summary>
        /// The IQ's payload: its first child element, or null.
        /// </summary>
        public Element Query
        {
            get { XElement child = x.Elements().FirstOrDefault(); return child == null ? null : new Element(child); }
            set { x.RemoveNodes(); if (value != null) x.Add(new XElement(value.x)); }
        }
    }
}
