using Intel.Deployment.Bootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Log = System.Log;
using IO = System.IO;

namespace Intel.Deployment.Bootstrapper
{
    /// <summary>
    /// Defines a set of (one resource file to a) destination path mappings for a specified input path.
    /// </summary>
    class ExtractionMapping
    {
        public ExtractionMapping(string id)
        {
            Id = id;
            ResourceId = string.Empty;
            MupOSFolderRegex = string.Empty;
            MupMappings = new List<MupMapping>();
            Destination = string.Empty;
            Condition = string.Empty;
            SourceType = ExtractSource.Unsupported;
            SourceFile = null;
            ExtractedFileMappings = new List<ExtractedFileMapping>();
        }
        public string Id { get; set; }
        public string ResourceId { get; set; }
        public string MupOSFolderRegex { get; set; }
        public List<MupMapping> MupMappings { get; set; }
        public string Destination { get; set; }
        public string Condition { get; set; }

        public ExtractSource SourceType { get; set; }
        public string SourceFile { get; set; }

        public List<ExtractedFileMapping> ExtractedFileMappings { get; set; }

        /// <summary>
        /// Retrieves the ExtractionMappings from the current BootstrapperApplication data.
        /// </summary>
        /// <param name="mupMappings">
        /// If specified and not null, the mup mappings whose OS folder matches the ExtractionMapping's MupOSFolderRegex
        /// (or all of them, if no regex is given) are added to the ExtractionMapping's MupMappings.
        /// </param>
        /// <returns/>
        public static List<ExtractionMapping> GetAll(string bundleContentsDir, List<MupMapping> mupMappings, IO.Folder destination = null)
        {
            List<ExtractionMapping> result = new List<ExtractionMapping>();

            foreach (string extractionMapping in BA.Current.Bundle.GetStringIndexedList("ExtractionMapping"))
            {
                // Fields, separated by ';': Id;ResourceId;Destination;MupOSFolderRegex;Condition.
                // Only Id is required; missing fields stay empty.
                string[] elements = extractionMapping.Split(';');

                // Perform checking for malformed extraction mapping data.
                if (elements.Length == 0 || _String.IsNullOrWhiteSpace(elements[0]))
                    throw new Exception("Incorrectly formed extraction mapping, Id not specified: " + extractionMapping);

                // Values are trimmed, so whitespace around the ';' separators is ignored.
                ExtractionMapping map = new ExtractionMapping(elements[0].Trim());

                if (elements.Length > 1)
                    map.ResourceId = elements[1].Trim();

                if (elements.Length > 2)
                    map.Destination = elements[2].Trim();

                if (elements.Length > 3)
                    map.MupOSFolderRegex = elements[3].Trim();

                if (elements.Length > 4)
                    map.Condition = elements[4].Trim();

                // In the case of an empty condition..
                if (_String.IsNullOrWhiteSpace(map.Condition))
                    map.Condition = "1";

                // Determine type of extraction source, set as appropriate.
                PopulateExtractionSourceInfo(map, bundleContentsDir);

                if (destination != null)
                {
                    // An empty destination means the root destination folder; otherwise the value
                    // is relative to it.
                    if (_String.IsNullOrWhiteSpace(map.Destination))
                        map.Destination = destination.FullName;
                    else map.Destination = IO.Path.Combine(destination.FullName, map.Destination);
                }

                if (mupMappings != null)
                {
                    // Without a regex every MUP mapping applies; with one, only those whose
                    // OSFolder matches, ignoring case.
                    if (_String.IsNullOrWhiteSpace(map.MupOSFolderRegex))
                        map.MupMappings.AddRange(mupMappings);
                    else foreach (MupMapping mupMapping in mupMappings)
                    {
                        if (Regex.IsMatch(mupMapping.OSFolder, map.MupOSFolderRegex, RegexOptions.IgnoreCase))
                            map.MupMappings.Add(mupMapping);
                    }
                }

                result.Add(map);
            }

            return result;
        }

        /// <summary>
        /// Sets the mapping's <see cref="SourceFile"/> and <see cref="SourceType"/> based on the package or UX payload it identifies.
        /// </summary>
        private static void PopulateExtractionSourceInfo(ExtractionMapping mapping, string bundleContentsDir)
        {
            mapping.SourceFile = null;
            mapping.SourceType = ExtractSource.Unsupported;

            // XPathDocuments are faster if the XML isn't going to be modified.
            string attachedContainerDir = IO.Path.Combine(bundleContentsDir, "AttachedContainer");
            string uxDir = IO.Path.Combine(bundleContentsDir, "UX");
            // The manifest is loaded again for every mapping.
            XPathNavigator nav = new XPathDocument(IO.Path.Combine(uxDir, "manifest.xml")).CreateNavigator();
            
            // Validate this package's extract-ability
            // Iterates through the document by navigating through it, skipping Bundle and Chain elements,
            // and selecting the first Payload element that matches Id.
             XPathNavigator package, payload;
            
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(nav.NameTable);
            nsmgr.AddNamespace("wix", "http://schemas.microsoft.com/wix/2008/Burn");
            package = nav.SelectSingleNode(string.Format("/wix:BurnManifest/wix:Chain/wix:*[@Id='{0}']", mapping.Id), nsmgr);
            payload = nav.SelectSingleNode(string.Format("/wix:BurnManifest/wix:UX/wix:Payload[@Id='{0}']", mapping.Id), nsmgr);
                
                
            // Explicitly check that the packages are ExePackage or MsiPackage (reject MspPackage, MsuPackage)
            // Explicitly check that if ExePackage, Protocol does not exist, or  Protocol has value "none" (reject some ExePackages)
            if (package != null)
                switch (package.LocalName)
                {
                    // Only an ExePackage without a Protocol, or with Protocol "none", is accepted.
                    case "ExePackage":
                        XPathNavigator protocol = package.SelectSingleNode("@Protocol");
                        if (protocol == null || protocol.Value == "none")
                            mapping.SourceType = ExtractSource.ExePackage;
                        break;
                    case "MsiPackage":
                        mapping.SourceType = ExtractSource.MsiPackage;
                        break;
                }

            // The Chain package is matched first; the UX payload is used only when no supported
            // package matched.
            if (payload != null && mapping.SourceType == ExtractSource.Unsupported)
                mapping.SourceType = ExtractSource.UXPayload;

            if (mapping.SourceType == ExtractSource.Unsupported)
                throw new Exception("The extraction mapping must identify an MsiPackage or a non-protocolled ExePackage.");

            try
            {
                // If it's not a UX payload, we'll need to retrieve the associated payload for the specified package element.
                if (mapping.SourceType != ExtractSource.UXPayload)
                    payload = nav.SelectSingleNode(
                        string.Format("/wix:BurnManifest/wix:Payload[@Id='{0}']", package?.SelectSingleNode("wix:PayloadRef/@Id", nsmgr)?.Value), nsmgr);

                // Requires embedded packaging, plus the attached container for packages, because
                // only AttachedContainer and UX are unbound.
                if (payload == null ||
                    payload.SelectSingleNode("@Packaging", nsmgr)?.Value != "embedded" ||
                    mapping.SourceType != ExtractSource.UXPayload && payload.SelectSingleNode("@Container", nsmgr)?.Value != "WixAttachedContainer")
                    // Validate payload data.
                    throw new Exception("Only embedded packages are supported for extract functionality.");

                // A missing FilePath causes a NullReferenceException, which is turned into the
                // general error below.
                mapping.SourceFile = payload.SelectSingleNode("@FilePath", nsmgr).Value;
                if (mapping.SourceType != ExtractSource.UXPayload)
                    mapping.SourceFile = IO.Path.Combine(attachedContainerDir, mapping.SourceFile);
                else mapping.SourceFile = IO.Path.Combine(uxDir, mapping.SourceFile);

            }
            catch (NullReferenceException)
            {
                // This should never happen if packaging is done properly.
                throw new Exception("An error occurred while retrieving the package payload information.");
            }
        }
    }
}
