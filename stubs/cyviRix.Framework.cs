// Stand-in for the server framework (cyviRix.Framework), which is not part of this project: contexts,
// exceptions, XML transforms and the logger, as the service tasks call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using log4net;
using Neo.Core;

namespace cyviRix.Framework.Interfaces
{
    public interface IContext
    {
    }

    public interface IDBContext : IContext
    {
        ObjectContext GetObjectContext(string name);
        ObjectContext GetObjectContext(string name, bool noCache);
    }
}

namespace cyviRix.Framework.Context
{
    /// <summary>
    /// The database of the server. Made with no argument, it takes the connection string from the
    /// environment variable PQRS_DB, or the local database pqrs when that is unset.
    /// </summary>
    public class DBContext : cyviRix.Framework.Interfaces.IDBContext
    {
        private readonly string connectionString;

        public DBContext() : this(Environment.GetEnvironmentVariable("PQRS_DB"))
        {
        }

        public DBContext(string connectionString)
        {
            this.connectionString = string.IsNullOrEmpty(connectionString) ? "Server=localhost;Database=pqrs;User ID=pqrs;Password=pqrs" : connectionString;
        }

        public ObjectContext GetObjectContext(string name)
        {
            return new ObjectContext(this.connectionString);
        }

        public ObjectContext GetObjectContext(string name, bool noCache)
        {
            return this.GetObjectContext(name);
        }
    }
}

namespace cyviRix.Framework.Exceptions
{
    public class DeveloperException : Exception
    {
        public DeveloperException(string message) : base(message)
        {
        }
    }

    public static class ErrorMessage
    {
        /// <summary>The exception's message and those of its inner exceptions, a line each.</summary>
        public static string FullErrorMessage(Exception e)
        {
            List<string> messages = new List<string>();
            for (; e != null; e = e.InnerException)
                messages.Add(e.Message);
            return string.Join(Environment.NewLine, messages);
        }

        public static string FullExceptionAndStack(Exception e)
        {
            return FullErrorMessage(e) + Environment.NewLine + e.StackTrace;
        }
    }
}

namespace cyviRix.Framework.Xml
{
    public static class XmlTransform
    {
        public static string Transform(string xml, string xslt)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            using (XmlReader stylesheet = XmlReader.Create(new StringReader(xslt)))
                transform.Load(stylesheet);
            using (XmlReader input = XmlReader.Create(new StringReader(xml)))
            using (StringWriter output = new StringWriter())
            {
                transform.Transform(input, null, output);
                return output.ToString();
            }
        }

        /// <summary>The XML indented and HTML-encoded in a page.</summary>
        public static string RenderXmlToHtml(string xml)
        {
            return "<html><body><pre>" + HttpUtility.HtmlEncode(XDocument.Parse(xml).ToString()) + "</pre></body></html>";
        }
    }
}

namespace cyviRix.Framework.Util
{
    public static class Logging
    {
        public static readonly ILog MyLogger = LogManager.GetLogger(typeof(Logging));
    }
}

namespace Framework.Activation
{
    public static class TypeResolver
    {
        /// <summary>An instance of the type that the name gives, or null when there is no such type.</summary>
        public static object CreateInstance(string assemblyQualifiedName)
        {
            Type type = Type.GetType(assemblyQualifiedName, false);
            return type == null ? null : Activator.CreateInstance(type);
        }
    }
}
