using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace MILAVIK
{
    public class XML
    {
        private string m_filename;
        private XmlDocument xmlDoc;

        public XML()
        {
            xmlDoc = new XmlDocument();
        }
        ~XML()
        {
            xmlDoc = null;
        }
        /// <summary>
        /// 根据文件名打开一个XML对象
        /// </summary>
        /// <param name="file"></param>
        public void OpenXMLFile(string file)
        {
            // Only stores the path. Nothing is read until LoadXMLFile, and CloseXMLFile saves back
            // to the same path.
            m_filename = file;
        }

        public void LoadXMLFile()
        {
            xmlDoc.Load(m_filename);
        }

        /// <summary>
        /// Parses into a new document and leaves this object's document unchanged.
        /// </summary>
        public XmlDocument LoadXMLString(String xmlString)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(xmlString);
            return xdoc;
        }

        public XmlElement CreateRoot(String root)
        {
            XmlDeclaration xdec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root1 = xmlDoc.CreateElement(root);
            // The declaration goes before the current root element, so CreateRoot must run on an
            // empty document. A second root would make AppendChild throw.
            xmlDoc.InsertBefore(xdec, xmlDoc.DocumentElement);
            xmlDoc.AppendChild(root1);
            return root1;
        }
        /// <summary>
        /// 在指定的父节点上创建一个带属性的子节点，返回子节点，name为新节点的节点命
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="AttribPair"></param>
        /// <returns></returns>
        public XmlElement CreateElement(XmlElement parent, String name,params String[] AttribPair)
        {
            XmlElement CurrNode = xmlDoc.CreateElement(name);
            foreach (String attrStr in AttribPair)
            {
                // Each attribute string must hold '='. Without one, IndexOf gives -1 and Substring
                // throws.
                String key = attrStr.Substring(0, attrStr.IndexOf("="));
                String value = attrStr.Substring(attrStr.IndexOf("=") + 1, attrStr.Length - attrStr.IndexOf("=") - 1);
                CurrNode.SetAttribute(key, value);

            }
            parent.AppendChild(CurrNode);
            return CurrNode;
        }
        /// <summary>
        /// 在指定的父节点上创建一个子节点
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void CreateSubElement(XmlElement parentNode, String name, String value)
        {
            // A parentNode not yet in the document becomes the first child of the document root
            // before adding to it, so the root must exist first. One in the document keeps its place.
            if (parentNode.ParentNode == null) xmlDoc.DocumentElement.PrependChild(parentNode);
            XmlElement xe1 = xmlDoc.CreateElement(name);
            XmlText xt = xmlDoc.CreateTextNode(value);
            parentNode.AppendChild(xe1);
            xe1.AppendChild(xt);
        }
        /// <summary>
        /// 获取当前XML对象的string
        /// </summary>
        /// <returns></returns>
        public string GetXMLAsString()
        {
            return xmlDoc.OuterXml;
        }
        public void CloseXMLFile()
        {
            xmlDoc.Save(m_filename);
        }
        /// <summary>
        /// 将以"="格式的数据转化成以split为分隔符的XML数据
        /// </summary>
        /// <param name="Namespace"></param>
        /// <param name="srcStr"></param>
        /// <param name="split"></param>
        /// <returns></returns>
        public static string KeyPairDataToXML(string Namespace,string srcStr,string split)
        {
            // Values are escaped. Keys and Namespace are element names and are inserted as given, so
            // keys that are not valid names give malformed XML.
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            sb.Append("<XMLTABLE xmlns=\"http://schemas.microsoft.com/vsto/samples\">");
            List<String> strlines = STRING.StringToStringList(srcStr,split);
            foreach (string line in strlines)
            {
                sb.Append("<" + Namespace + ">");
                // Within a record, fields are split on ',' and each must be key=value.
                List<String> items = STRING.StringToStringList(line,",");
                foreach (string item in items)
                {
                    if (item.Length == 0) continue;
                    // A field without '=' makes Substring throw here.
                    String key = item.Substring(0, item.IndexOf("="));
                    String value = item.Substring(item.IndexOf("=") + 1, item.Length - (item.IndexOf("=") + 1));
                    sb.Append("<" + key + ">" + System.Security.SecurityElement.Escape(value) + "</"+key+">");
                }
                sb.Append("</" + Namespace + ">");
            }
            sb.Append("</XMLTABLE>");
            return sb.ToString();
            
        }
    }

}
