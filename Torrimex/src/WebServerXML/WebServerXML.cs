using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WebServerXML
{
	/// <remarks/>
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class WebServer {
		/// <remarks/>
		public WebServerMIMEs MIMEs;

		/// <remarks/>
		public WebServerVirtualDirs VirtualDirs;

		/// <remarks/>
		public WebServerDefaultPages DefaultPages;

		/// <remarks/>
		public WebServerCommon Common;

		/// <remarks/>
		public WebServerLogs Logs;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool DirectoryListing = false;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool Active = false;
	}

	/// <remarks/>
	public class WebServerMIMEs {
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("MIME")]
		public WebServerMIMEsMIME[] MIME;
	}

	/// <remarks/>
	public class WebServerMIMEsMIME {
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Extention;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool Compression = false;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Type;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool Default = false;
	}

	/// <remarks/>
	public class WebServerLogs {
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Path;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Rotation;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Fields;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool KeepLog = false;
	}

	/// <remarks/>
	public class WebServerCommon {
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public int Port;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Root;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string HostName;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public int MaxThreads;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(false)]
		public bool RequireAuth = false;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Password;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute("Admin")]
		public string UserName = "Admin";
	}

	/// <remarks/>
	public class WebServerDefaultPagesDefaultPage {
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string FileName;
	}

	/// <remarks/>
	public class WebServerDefaultPages {
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("DefaultPage")]
		public WebServerDefaultPagesDefaultPage[] DefaultPage;
	}

	/// <remarks/>
	public class WebServerVirtualDirsVirtualDir {
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string VirtualPath;

		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string ActualPath;
	}

	/// <remarks/>
	public class WebServerVirtualDirs {
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("VirtualDir")]
		public WebServerVirtualDirsVirtualDir[] VirtualDir;
	}
}
