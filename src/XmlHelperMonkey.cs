/*
 * Parses an XML configuration file into tConfiguration objects, then turns those same objects into
 * inventory and execution reports written as XML to the console or to a file. LoadConfigFile walks
 * the children of the root NASDUP element and hands each Configuration element to
 * _readConfiguration, which fills one tConfiguration from its attributes and child elements. An
 * unexpected element anywhere aborts the load with UnknownXMLTagException. The two writers only
 * read state that tConfiguration.Inventory, Execute or Park set earlier, so they must run after
 * those calls. Both build an XmlDocument in memory and finish in _writeToDestination.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using System.Reflection;
using System.Resources;

using Torritix_PV_Util_Helper;
using System.Xml.XPath;
using Microsoft.Win32;

namespace LorbeTec
{
    public class XmlHelperMonkey
    {
        /// <summary>
        /// Public so tConfiguration logs to the same file; the %programfiles% token is passed to
        /// Logger as written and is not expanded here.
        /// </summary>
        public static string kLogFile = @"%programfiles%\dell\PowerVault\Appliances\Logs\torritix_pv_utils_nasdup.log";
        public static string kProductName = @"Torritix PV Utilities Appliance NAS DUP";

        // Ideally thsi should be dynamically read from the Name in the
        // AssemblyInfo for the Assembly.
        private static string _CONFIG_FILENAME = "NAS_DUP_Config.xml";


        // Xml DOC write static variables
        private static string _tagSVMInventory = "SVMInventory";
        private static string _tagSVMExecution = "SVMExecution";
        
        private static string _tagLang = "lang";
        private static string _valueLangEN = "en";
        
        private static string _tagStatus = "SPStatus";
        private static string _tagResult = "result";
        private static string _tagMessage = "Message";
        private static string _tagID = "id";


        private static string _tagDevice = "Device";
        private static string _tagComponentID = "componentID";

        private static string _tagApplication = "Application";
        private static string _tagComponentType = "componentType";
        private static string _tagDisplay = "display";
        private static string _tagVersion = "version";
        
        
        
        // Xml DOC write static variables
        private static string _tagNASDUP = "NASDUP";
        /// <summary>
        /// Joined with _tagNASDUP to form the XPath "/NASDUP", which selects only a root element of
        /// that name.
        /// </summary>
        private static string _separator = "/";

        private static string _tagConfiguration = "Configuration";
        private static string _tagName = "name";
        private static string _tagOrder = "order"; // decrecated

        private static string _tagComponent = "Component";

        private static string _tagIDriveComponentID = "iDriveComponentID";
        private static string _tagRebootRequired = "rebootRequired";

        /// <summary>
        /// Written as the componentType attribute of every Application element in both reports.
        /// </summary>
        private static string _app = "APAC";

        private static string _tagSupportedPlatform = "SupportedPlatform";
        private static string _tagSupportedOS = "SupportedOperatingSystem";
        private static string _tagExcludes = "ExcludesConfiguration";
        private static string _tagMandatory = "mandatory";

        /// <summary>
        /// Uses the default file name, which as a relative path is resolved against the process's
        /// current working directory.
        /// </summary>
        public static void LoadConfigFile(ref ArrayList configurations)
        {
            LoadConfigFile(_CONFIG_FILENAME, ref configurations);
        }
        /// <summary>
        /// Appends to configurations without clearing it, so calling twice with the same file
        /// doubles the list. filename must not be null, since .Length is read first; an empty name
        /// falls back to the default file.
        /// </summary>
        public static void LoadConfigFile(string filename, ref ArrayList configurations)
        {
            if (filename.Length == 0)
            {
                Logger.Write(kLogFile, "Filename passed in was empty. Trying default name");
                filename = _CONFIG_FILENAME; // this is not i18n!

                // The missing-file case is only logged; loading continues, and XmlReader.Create
                // then throws FileNotFoundException for the path.
                if (!File.Exists(filename))
                    Logger.WriteFormat(kLogFile, "Config File {0} could not be found. Please use -config option", filename);
            }
            Logger.WriteFormat(kLogFile, "Loading config file from path {0}", Path.GetFullPath(filename));
            // Access each Configuration node and add it to the ArrayList
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs are skipped, and with no resolver no external resource is fetched while the
            // file is read.
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            XPathDocument document;
            // The reader is disposed as soon as XPathDocument has loaded the whole file into
            // memory; every later navigator works on that in-memory copy.
            using (XmlReader reader = XmlReader.Create(filename, readerSettings))
            {
                document = new XPathDocument(reader);
            }
            XPathNavigator navigator = document.CreateNavigator();
            // XPath name matching is case-sensitive, so a root element spelled differently matches
            // nothing. The loop body then never runs and the list is left unchanged without an
            // error, while the child names below are compared ignoring case.
            XPathExpression expression = navigator.Compile(_separator + _tagNASDUP);
            XPathNodeIterator iterator = navigator.Select(expression);
            
            while (iterator.MoveNext())
            {
                XPathNodeIterator childIterator = iterator.Current.SelectChildren(XPathNodeType.Element);
                while (childIterator.MoveNext())
                {
                    // Every direct child of the root must be a Configuration element; any other
                    // element throws, and configurations that were already added stay in the list.
                    if (childIterator.Current.Name.Equals(_tagConfiguration, StringComparison.OrdinalIgnoreCase))
                    {
                        // childIterator is positioned on the Configuration element, so
                        // _readConfiguration reads its attributes and children through
                        // iterator.Current.
                        configurations.Add(_readConfiguration(navigator, childIterator));
                    }
                    else throw new UnknownXMLTagException(childIterator.Current.Name);
                }
            }

        }

        /// <summary>
        /// GetAttribute returns an empty string for a missing attribute, so an absent name,
        /// iDriveComponentID, rebootRequired, mandatory or version becomes an empty string. The
        /// constructor then parses an empty rebootRequired or mandatory as false. Values are
        /// trimmed, so rebootRequired=" true " still gives true.
        /// </summary>
        private static tConfiguration _readConfiguration(XPathNavigator navigator, XPathNodeIterator iterator)
        {
            tConfiguration config = new tConfiguration(iterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim(),
                                                        iterator.Current.GetAttribute(_tagIDriveComponentID, navigator.NamespaceURI).Trim(),
                                                        iterator.Current.GetAttribute(_tagRebootRequired, navigator.NamespaceURI).Trim(),
                                                        iterator.Current.GetAttribute(_tagMandatory, navigator.NamespaceURI).Trim(),
                                                        iterator.Current.GetAttribute(_tagVersion, navigator.NamespaceURI).Trim() );
            // Children are read in document order, and each list keeps that order; the component
            // list in particular is the order in which Execute later runs the install scripts.
            XPathNodeIterator childIterator = iterator.Current.SelectChildren(XPathNodeType.Element);
            while (childIterator.MoveNext())
            {
                if (childIterator.Current.Name.Equals(_tagComponent, StringComparison.OrdinalIgnoreCase))
                {   
                    config.AddComponent(childIterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim());
                }
                else if (childIterator.Current.Name.Equals(_tagSupportedPlatform, StringComparison.OrdinalIgnoreCase))
                {
                    config.AddSupportedPlatform(childIterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim());
                }
                else if (childIterator.Current.Name.Equals(_tagSupportedOS, StringComparison.OrdinalIgnoreCase))
                {
                    config.AddSupportedOperatingSystem(childIterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim());
                }
                else if (childIterator.Current.Name.Equals(_tagExcludes, StringComparison.OrdinalIgnoreCase))
                {
                    config.AddExcludedConfiguration(childIterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim());
                }
                else if (childIterator.Current.Name.Equals(_tagDevice, StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated Device element overwrites DisplayName, so the last one inside the
                    // Configuration wins.
                    config.DisplayName = childIterator.Current.GetAttribute(_tagName, navigator.NamespaceURI).Trim();
                }
                else throw new UnknownXMLTagException(childIterator.Current.Name);
            }

            return config;
        }
        // Writes an XML unicode file of whatever inventory it can determine locally to the shell and optionally to a supplied path
	    // See http://msdn.microsoft.com/en-us/library/system.xml.xmldocument.aspx
	    public static void WriteXmlInventoryOutput(bool stdout, string filename, ArrayList configurations)
	    {
            // Builds SVMInventory lang="en" holding one Device per distinct IDriveID. Each Device
            // carries a single Application with componentType, the installed version and the
            // display name.
            XmlDocument doc = new XmlDocument();
            XmlElement svmInventory = doc.CreateElement(_tagSVMInventory);
            
            // SVMInventory attributes
            Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref svmInventory, _tagLang, _valueLangEN);

            // Tracks IDriveIDs already written, so the first supported configuration with a given
            // ID wins. For example, A (ID 10, supported), B (ID 10, supported) and C (ID 20,
            // unsupported) yield one Device for 10 from A and none for 20. Contains compares the
            // strings case-sensitively.
            ArrayList deviceNameList = new ArrayList();

            foreach (tConfiguration activeConfig in configurations)
            {
                if (activeConfig.Supported)
                {
                    if (!deviceNameList.Contains(activeConfig.IDriveID))
                    {
                        XmlElement device = doc.CreateElement(_tagDevice);
                        Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref device, _tagComponentID, activeConfig.IDriveID);

                        XmlElement app = doc.CreateElement(_tagApplication);
                        Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagComponentType, _app);
                        // CurrentlyInstalledVersion is empty unless Inventory matched an installed
                        // entry by name, so a package that is not yet installed reports
                        // version="".
                        Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagVersion, activeConfig.CurrentlyInstalledVersion);
                        Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagDisplay, activeConfig.DisplayName);

                        device.AppendChild(app);
                        svmInventory.AppendChild(device);
                        deviceNameList.Add(activeConfig.IDriveID);
                    }
                }
            }
            
            // When no configuration is supported, the output is an empty SVMInventory element with
            // only its lang attribute.
            doc.AppendChild(svmInventory);

            _writeToDestination(stdout, filename, ref doc);

        }


        public static void WriteXmlExecutionOutput(bool stdout, string filename, ArrayList configurations)
        {
            // Only the first configuration in list order that is supported and actually ran is
            // reported; any later one that also ran is ignored.
            tConfiguration activeConfig = null;
            foreach (tConfiguration config in configurations)
            {
                if (config.Supported && config.ExecutionPerformed)
                {
                    activeConfig = config;
                    break;
                }
            }
            // No output is produced in this case, so an existing file at filename is left
            // untouched and nothing goes to the console.
            if (activeConfig == null)
            {
                Logger.Write(kLogFile, "Xml Writer could not determine which DUP configuration executed. Exiting gracefully");
                return;
            }
            
            XmlDocument doc = new XmlDocument();

            XmlElement svmExecute = doc.CreateElement(_tagSVMExecution);
            Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref svmExecute, _tagLang, _valueLangEN);

            // A pass nests SPStatus under Device/Application, using the package's target Version
            // and Name; a failure puts SPStatus directly under the root with no device details.
            if (activeConfig.ExecutionPassed)
            {
                XmlElement device = doc.CreateElement(_tagDevice);
                Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref device, _tagComponentID, activeConfig.IDriveID);
                Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref device, _tagDisplay, activeConfig.DisplayName);

                XmlElement app = doc.CreateElement(_tagApplication);
                Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagComponentType, _app);
                Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagVersion, activeConfig.Version);
                Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref app, _tagDisplay, activeConfig.Name);

                XmlElement status = _createStatus(doc, activeConfig);

                app.AppendChild(status);
                device.AppendChild(app);
                svmExecute.AppendChild(device);
            }
            else
            {
                XmlElement status = _createStatus(doc, activeConfig);
                svmExecute.AppendChild(status);
            }
           
            XmlElement xmlReboot = doc.CreateElement(_tagRebootRequired);
            // Written as element text 1 or 0 on both pass and failure, taken from the
            // configuration's rebootRequired attribute and not from any result of the run.
            xmlReboot.InnerText = (activeConfig.Reboot ? 1 : 0).ToString();

            svmExecute.AppendChild(xmlReboot);
            doc.AppendChild(svmExecute);
            
            _writeToDestination(stdout, filename, ref doc);
        }

        /// <summary>
        /// Bool.ToString gives "True" or "False", lowered here to "true" or "false" for the result
        /// attribute. The Message id and text come from the fields that _fillOutPassReport set.
        /// </summary>
        private static XmlElement _createStatus(XmlDocument doc, tConfiguration activeConfig)
        {
            XmlElement status = doc.CreateElement(_tagStatus);
            Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref status, _tagResult, activeConfig.ExecutionPassed.ToString().ToLowerInvariant());

            XmlElement message = doc.CreateElement(_tagMessage);
            Torritix_PV_Util_Helper.XmlHelperMonkey.AddAttribute(doc, ref message, _tagID, activeConfig.ExecutionErrorID.ToString());
            message.InnerText = activeConfig.ExecutionError;

            status.AppendChild(message);

            return status;
        }
        /// <summary>
        /// Reads doc.FirstChild, so the document must already have a node; both writers append
        /// their root element before calling.
        /// </summary>
        private static void _writeToDestination(bool stdout, string filename, ref XmlDocument doc)
        {
            // Lets add unicode support
            if (doc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
            {
                ((XmlDeclaration)doc.FirstChild).Encoding = "UTF-8";
            }
            else
            {
                // Inserted before the root so the declaration is the first node of OuterXml. It
                // only labels the text; the bytes actually written depend on the writer below,
                // which for StreamWriter's default encoding is UTF-8.
                doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "UTF-8", null), doc.DocumentElement);
            }

            // Console output skips the file completely, and filename is not used.
            if (stdout)
            {
                Console.WriteLine(doc.OuterXml);
                return;
            }
            // A null or empty filename makes the StreamWriter constructor throw; File.Exists
            // simply returns false for those.
            if (File.Exists(filename))
                File.Delete(filename);

            using (TextWriter tw = new StreamWriter(filename))
            {
                // OuterXml is one unindented line that includes the declaration.
                tw.Write(doc.OuterXml);
            }
        }
    }// XmlHelperMonkey



}//namespace TorritixPVUtilsNASDUP
