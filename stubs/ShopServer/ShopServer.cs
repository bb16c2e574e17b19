// Stand-in for the online shop's server, which these machines lack: answers the SOAP calls of Sync2 on
// an HttpListener and holds the shop's data in memory. Not the real shop server.
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Teldevia.BusPro.SyncData;

namespace ShopServer
{
	public class ShopServer
	{
		private const string const_SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private readonly HttpListener m_Listener = new HttpListener();
		private readonly Thread m_Thread;

		public ShopService Service { get; private set; }

		public ShopServer(string sPrefix, string sUsername, string sPassword, string sOrdersFile)
		{
			Service = new ShopService(sUsername, sPassword, sOrdersFile);
			m_Listener.Prefixes.Add(sPrefix);
			m_Thread = new Thread(run) { IsBackground = true };
		}

		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("ShopServer.exe <prefix such as http://127.0.0.1:8080/> <user> <password> [orders.xml]");
				return;
			}
			ShopServer server = new ShopServer(args[0], args[1], args[2], args.Length > 3 ? args[3] : null);
			server.Start();
			Console.WriteLine("ShopServer hört auf " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			m_Listener.Start();
			m_Thread.Start();
		}

		public void Stop()
		{
			m_Listener.Close();
		}

		private void run()
		{
			while (m_Listener.IsListening)
			{
				HttpListenerContext context;
				try { context = m_Listener.GetContext(); }
				catch (Exception) { return; }
				handle(context);
			}
		}

		// The element in the SOAP Body names the method of ShopService; its children are the parameters
		private void handle(HttpListenerContext context)
		{
			string sResponse;
			try
			{
				XmlDocument xmlRequest = new XmlDocument();
				xmlRequest.Load(context.Request.InputStream);
				XmlNamespaceManager nsm = new XmlNamespaceManager(xmlRequest.NameTable);
				nsm.AddNamespace("soap", const_SoapNamespace);
				XmlElement xmlCall = (XmlElement)xmlRequest.SelectSingleNode("/soap:Envelope/soap:Body/*", nsm);
				MethodInfo method = typeof(ShopService).GetMethod(xmlCall.LocalName);
				if (method == null)
					throw new InvalidOperationException("Unbekannte Methode " + xmlCall.LocalName);

				ParameterInfo[] arrParams = method.GetParameters();
				object[] arrValues = new object[arrParams.Length];
				for (int i = 0; i < arrParams.Length; i++)
				{
					XmlNode xmlParam = xmlCall.SelectSingleNode("*[local-name()='" + arrParams[i].Name + "']");
					if (xmlParam != null)
						arrValues[i] = serializer(arrParams[i].ParameterType, arrParams[i].Name).Deserialize(new XmlNodeReader(xmlParam));
				}

				object oResult;
				try { oResult = method.Invoke(Service, arrValues); }
				catch (TargetInvocationException ex) { throw ex.InnerException; }

				StringBuilder sb = new StringBuilder("<" + method.Name + "Response xmlns=\"" + Sync2.const_Namespace + "\">");
				if (method.ReturnType != typeof(void))
				{
					XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
					using (XmlWriter xmlWriter = XmlWriter.Create(sb, settings))
						serializer(method.ReturnType, method.Name + "Result").Serialize(xmlWriter, oResult);
				}
				sb.Append("</" + method.Name + "Response>");
				sResponse = sb.ToString();
				context.Response.StatusCode = 200;
			}
			catch (Exception ex)
			{
				sResponse = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message) + "</faultstring><detail /></soap:Fault>";
				context.Response.StatusCode = 500;
			}

			byte[] arrResponse = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + const_SoapNamespace
				+ "\"><soap:Body>" + sResponse + "</soap:Body></soap:Envelope>");
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = arrResponse.Length;
			context.Response.OutputStream.Write(arrResponse, 0, arrResponse.Length);
			context.Response.Close();
		}

		private static XmlSerializer serializer(Type type, string sElement)
		{
			return new XmlSerializer(type, null, new Type[0], new XmlRootAttribute(sElement) { Namespace = Sync2.const_Namespace }, Sync2.const_Namespace);
		}
	}
}
