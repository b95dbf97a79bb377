// Stand-in for the support framework's Translations: the UI strings of the running program, read from
// the translations file that ships beside it (Translations.xml, English):
//   <Translations><String Key="FDK_Title">Feedback</String>...</Translations>
// TranslationsDoc gives them to XAML bindings as <LOCALIZATION><FDK_Title>Feedback</FDK_Title>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace IXVEVO.SupportFramework.Localization
{
    public class Translations
    {
        private static Translations _instance;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static Translations Instance
        {
            get { return _instance ?? (_instance = new Translations()); }
        }

        public Translations()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations.xml"))
        {
        }

        private Translations(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("String"))
            {
                _strings[node.GetAttribute("Key")] = node.InnerText;
            }
        }

        /// <summary>
        /// The strings as elements named by their keys under LOCALIZATION, for XPath bindings.
        /// </summary>
        public XmlDocument TranslationsDoc
        {
            get
            {
                var doc = new XmlDocument();
                XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("LOCALIZATION"));
                foreach (KeyValuePair<string, string> text in _strings)
                {
                    root.AppendChild(doc.CreateElement(text.Key)).InnerText = text.Value;
                }
                return doc;
            }
        }

        /// <summary>
        /// The text for the key; a key the file lacks comes back as itself.
        /// </summary>
        public string GetTranslationFromKey(string key)
        {
            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
