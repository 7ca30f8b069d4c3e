/*
 * Reads the localizable resources of one BAML stream into a dictionary when constructed, writes
 * them out as an XML file, and later reads such a file back to produce an updated BAML stream. The
 * constructor runs a BamlLocalizer with a reflection-based resolver that has no extra assemblies.
 * LocalizeFromFile rewinds the same stream the constructor read, so that stream must stay open and
 * seekable between the two calls. Errors from extraction, from the localizer's ErrorNotify event
 * and from single entries are appended to a text log, which GetInfo returns, instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup.Localizer;


namespace DorleLix
{
    class BamlManager
    {
        BamlLocalizationDictionary FBamlDictionary;
        Stream FBamlStream;

        /// <summary>
        /// FBamlKey and FAsmName together name the XML root element in SaveToFile.
        /// </summary>
        string FBamlKey = "";
        string FAsmName = "";
        string info = "";

        /// <summary>
        /// These converters are taken from sample values and turn the attribute strings written by
        /// SaveToFile back into a LocalizationCategory and bools, for example "Text" and "True".
        /// </summary>
        private static TypeConverter CategoryConverter = TypeDescriptor.GetConverter(LocalizationCategory.Text);
        private static TypeConverter BoolTypeConverter = TypeDescriptor.GetConverter(true);

        public BamlManager(Stream baml_stream, string BamlKey, string AsmName)
        {
            this.FBamlKey = BamlKey;
            this.FAsmName = AsmName;
            this.FBamlStream = baml_stream;
            // The dictionary is created before the try, so if extraction throws, SaveToFile still
            // has an empty dictionary to iterate and writes only the root element.
            FBamlDictionary = new BamlLocalizationDictionary();
            try
            {
                BamlLocalizabilityByReflection localizabilityResolver = new BamlLocalizabilityByReflection(new Assembly[] { });
                BamlLocalizer localizer = new BamlLocalizer(baml_stream, localizabilityResolver);
                // The handler is attached before ExtractResources so that errors reported during
                // extraction reach the log.
                localizer.ErrorNotify += new BamlLocalizerErrorNotifyEventHandler(localizer_ErrorNotify);
                FBamlDictionary = localizer.ExtractResources();
            }
            catch (Exception e)
            {
                // The constructor still returns normally, so callers must check GetInfo to learn
                // that the dictionary stayed empty.
                info += "Bad input BAML stream :"+ BamlKey + e.ToString();
                return;
            }
        }

        /// <summary>
        /// Replacing the dictionary changes what SaveToFile writes; LocalizeFromFile ignores it and
        /// builds its own dictionary from the file.
        /// </summary>
        public BamlLocalizationDictionary BamlDictionary
        {
            set { FBamlDictionary = value; }
            get { return FBamlDictionary; }
        }

        void localizer_ErrorNotify(object sender, BamlLocalizerErrorNotifyEventArgs e)
        {
            info += e.Error;
        }

        public string GetInfo()
        {
            return info;
        }

        public void SaveToFile(string FileName)
        {
            //create directory in case directory does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));

            // create xml document and its root element
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            // Example: AsmName "bin/App.dll" and BamlKey "views/main.baml" give the root element
            // "App.views.main.baml".
            XmlElement root = doc.CreateElement(Path.GetFileNameWithoutExtension(FAsmName) + "." + FBamlKey.Replace('/', '.'));
            doc.AppendChild(root);

            // Each entry becomes a key element with one value child; an entry that fails is logged
            // and skipped so the remaining entries are still written.
            foreach (System.Collections.DictionaryEntry Item in FBamlDictionary)
            {
                try
                {
                    BamlLocalizableResourceKey key = (BamlLocalizableResourceKey)Item.Key;
                    
                    // key element
                    XmlElement key_element = doc.CreateElement("key");
                    key_element.SetAttribute("uid", key.Uid);
                    key_element.SetAttribute("property_name", key.PropertyName);
                    key_element.SetAttribute("class_name", key.ClassName);
                    key_element.SetAttribute("assembly_name", key.AssemblyName);

                    // value element
                    BamlLocalizableResource resource = (BamlLocalizableResource)Item.Value;
                    XmlElement resource_element = doc.CreateElement("value");
                    // Category is written as its enum name and the two bools as "True" or "False",
                    // the forms the converters parse in LocalizeFromFile.
                    resource_element.SetAttribute("category", resource.Category.ToString());
                    resource_element.SetAttribute("comments", resource.Comments);
                    resource_element.SetAttribute("modifiable", resource.Modifiable.ToString());
                    resource_element.SetAttribute("readable", resource.Readable.ToString());
                    resource_element.SetAttribute("content", resource.Content);
                    key_element.AppendChild(resource_element);

                    // append key/value
                    root.AppendChild(key_element);
                }
                catch (Exception e)
                {
                    info += "Error! Skip baml resource \"" + Item.Key.ToString() + "\" " + e.ToString() + "\n";
                }
            }

            doc.Save(FileName);
        }

        public MemoryStream LocalizeFromFile(string FileName)
        {
            // load xml document from file
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the file does not fetch external DTDs or entities it
            // refers to.
            doc.XmlResolver = null;
            doc.Load(FileName);
            BamlLocalizationDictionary tmp_baml_dictionary = new BamlLocalizationDictionary();
            // parse xml
            foreach (XmlElement key_element in doc.DocumentElement)
            {
                // create key
                BamlLocalizableResourceKey key = new BamlLocalizableResourceKey(
                    key_element.GetAttribute("uid"),
                    key_element.GetAttribute("class_name"),
                    key_element.GetAttribute("property_name"));

                // create value
                XmlAttributeCollection attributes = key_element.FirstChild.Attributes;
                // A value element must carry exactly the five attributes SaveToFile writes; any
                // other count logs the key and skips it. The key's assembly_name attribute is not
                // read back.
                if (attributes.Count != 5)
                {
                    // error in xml document
                    info += "\n" + "Invalid format of xml_baml file. (" + key_element.ToString() + ")";
                }
                else
                {
                    BamlLocalizableResource value = new BamlLocalizableResource(
                        attributes.GetNamedItem("content").Value,
                        attributes.GetNamedItem("comments").Value,
                        (LocalizationCategory)CategoryConverter.ConvertFrom(attributes.GetNamedItem("category").Value),
                        (Boolean)BoolTypeConverter.ConvertFrom(attributes.GetNamedItem("modifiable").Value),
                        (Boolean)BoolTypeConverter.ConvertFrom(attributes.GetNamedItem("readable").Value)
                        );
                    try
                    {
                        // An entry that Add rejects is logged and left out, and the remaining
                        // entries still load.
                        tmp_baml_dictionary.Add(key, value);
                    }
                    catch (Exception e)
                    {
                        info += "\n" + e.ToString();
                    }
                }
            }

            // update baml file
            FBamlStream.Seek(0, SeekOrigin.Begin);
            // A fresh localizer reads the original BAML from the start, since the constructor's
            // extraction moved the stream position.
            BamlLocalizer localizer = new BamlLocalizer(FBamlStream,
                new BamlLocalizabilityByReflection(new Assembly[] { }));
            MemoryStream MemStream = new MemoryStream();
            // The original BAML, with the values from the file applied, is written into the memory
            // stream, which is then rewound so the caller can read it from the beginning.
            localizer.UpdateBaml(MemStream, tmp_baml_dictionary);
            MemStream.Seek(0, SeekOrigin.Begin);
            return MemStream;
        }
    }

}
