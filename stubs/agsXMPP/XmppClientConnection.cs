// Stand-in for the agsXMPP library (not served by any package registry): a small working XMPP
// client under the library's names, with what the probe service and its controller call. It speaks
// XMPP over plain TCP to a real server: stream, SASL PLAIN, resource binding, presence, and IQ
// stanzas in and out.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    public delegate void ObjectHandler(object sender);
    public delegate void ErrorHandler(object sender, Exception ex);
    public delegate void XmppElementHandler(object sender, Element e);

    public enum XmppConnectionState
    {
        Disconnected,
        Connecting,
        Authenticating,
        SessionStarted,
    }

    public class XmppClientConnection
    {
        static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";
        static readonly XNamespace Session = "urn:ietf:params:xml:ns:xmpp-session";

        TcpClient tcpClient;
        Stream stream;
        readonly object sendLock = new object();

        public string Server { get; set; }
        public int Port { get; set; } = 5222;
        public string Username { get; set; }
        public string Password { get; set; }
        public string Resource { get; set; } = "agsXMPP";
        public string Status { get; set; }
        public Jid MyJID { get; private set; }
        public XmppConnectionState XmppConnectionState { get; private set; }

        public event ObjectHandler OnLogin;
        public event IqHandler OnIq;
        public event ErrorHandler OnError;
        public event XmppElementHandler OnAuthError;
        public event ObjectHandler OnClose;

        /// <summary>
        /// Connects and logs in on a background thread; OnLogin, OnIq, OnAuthError, OnError and
        /// OnClose are raised from that thread.
        /// </summary>
        public void Open()
        {
            XmppConnectionState = XmppConnectionState.Connecting;
            new Thread(Run) { IsBackground = true, Name = "XMPP " + Username }.Start();
        }

        public void Close()
        {
            try
            {
                if (stream != null)
                    Write("</stream:stream>");
            }
            catch (Exception)
            {
            }
            Disconnect();
        }

        public void Send(Element e)
        {
            Write(e.ToString());
        }

        public void SendMyPresence()
        {
            var presence = new XElement("presence");
            if (!string.IsNullOrEmpty(Status))
                presence.Add(new XElement("status", Status));
            Write(presence.ToString(SaveOptions.DisableFormatting));
        }

        void Write(string xml)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);
            lock (sendLock)
            {
                if (stream == null)
                    throw new InvalidOperationException("Not connected");
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        XmlReader OpenStream()
        {
            Write("<?xml version='1.0'?><stream:stream to='" + Server + "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            reader.MoveToContent();
            if (reader.LocalName != "stream")
                throw new IOException("Not an XMPP stream: " + reader.Name);
            return reader;
        }

        /// <summary>
        /// The next top-level element of the stream, or null when the server closed it. Nothing
        /// past the element's end is read, since the server may wait for an answer first.
        /// </summary>
        static XElement NextStanza(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == 1)
                    return ReadElement(reader);
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == 0)
                    return null;
            }
            return null;
        }

        static XElement ReadElement(XmlReader reader)
        {
            var element = new XElement(XName.Get(reader.LocalName, reader.NamespaceURI));
            bool empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Prefix != "xmlns" && reader.Name != "xmlns")
                    element.SetAttributeValue(XName.Get(reader.LocalName, reader.NamespaceURI), reader.Value);
            }
            if (empty)
                return element;
            while (reader.Read() && reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element)
                    element.Add(ReadElement(reader));
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace)
                    element.Add(new XText(reader.Value));
            }
            return element;
        }

        void Run()
        {
            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(Server, Port);
                stream = tcpClient.GetStream();

                XmppConnectionState = XmppConnectionState.Authenticating;
                XmlReader reader = OpenStream();
                // The advertised mechanisms are read and ignored: PLAIN is always sent and TLS is
                // never negotiated, whereas agsXMPP chooses among the offered SASL mechanisms and
                // uses StartTLS when the server offers it.
                NextStanza(reader); // features: mechanisms
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
                Write(new XElement(Sasl + "auth", new XAttribute("mechanism", "PLAIN"), credentials).ToString(SaveOptions.DisableFormatting));
                XElement answer = NextStanza(reader);
                if (answer == null || answer.Name != Sasl + "success")
                {
                    OnAuthError?.Invoke(this, answer == null ? new Element("failure") : new Element(answer));
                    Disconnect();
                    return;
                }

                reader = OpenStream();
                XElement features = NextStanza(reader);
                Write(new XElement("iq", new XAttribute("type", "set"), new XAttribute("id", "bind_1"),
                    new XElement(Bind + "bind", new XElement(Bind + "resource", Resource))).ToString(SaveOptions.DisableFormatting));
                XElement bound = NextStanza(reader);
                MyJID = new Jid((string)bound.Element(Bind + "bind")?.Element(Bind + "jid") ?? Username + "@" + Server + "/" + Resource);
                if (features != null && features.Element(Session + "session") != null)
                {
                    Write(new XElement("iq", new XAttribute("type", "set"), new XAttribute("id", "sess_1"),
                        new XElement(Session + "session")).ToString(SaveOptions.DisableFormatting));
                    NextStanza(reader);
                }
                // Nothing is sent after login here, whereas agsXMPP by default fetches the roster
                // and sends presence (its AutoRoster and AutoPresence settings); in this stub,
                // presence goes out only through SendMyPresence.
                XmppConnectionState = XmppConnectionState.SessionStarted;
                OnLogin?.Invoke(this);

                XElement stanza;
                while ((stanza = NextStanza(reader)) != null)
                {
                    // Only IQ stanzas reach a handler; messages and presence are read and dropped,
                    // where agsXMPP raises OnMessage and OnPresence for them.
                    if (stanza.Name.LocalName == "iq")
                        OnIq?.Invoke(this, new IQ(stanza));
                }
            }
            catch (Exception ex)
            {
                if (XmppConnectionState != XmppConnectionState.Disconnected)
                    OnError?.Invoke(this, ex);
            }
            if (XmppConnectionState != XmppConnectionState.Disconnected)
            {
                Disconnect();
                OnClose?.Invoke(this);
            }
        }

        void Disconnect()
        {
            XmppConnectionState = XmppConnectionState.Disconnected;
            lock (sendLock)
            {
                stream = null;
                tcpClient?.Close();
            }
        }
    }
}
