using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Intel.Deployment.Bootstrapper
{
    public static partial class ExtractableBAEngine
    {
        /// <summary>
        /// A UX payload is one file: it is copied whole into the mapping's destination.
        /// </summary>
        private static void ExtractFromUXPayloads(List<ExtractionMapping> extractionMappings, bool mupExtract)
        {
            ExtractFromPayloadFiles(extractionMappings, mupExtract);
        }

        /// <summary>
        /// An exe package is copied as it is, the way its payload was unbound from the bundle.
        /// </summary>
        private static void ExtractFromExePackages(List<ExtractionMapping> extractionMappings, bool mupExtract)
        {
            ExtractFromPayloadFiles(extractionMappings, mupExtract);
        }

        /// <summary>
        /// Maps each payload file into the mapping's destination, or with MUP extraction into the
        /// destination of each of its MUP mappings, then copies them as the MSI half does.
        /// </summary>
        private static void ExtractFromPayloadFiles(List<ExtractionMapping> extractionMappings, bool mupExtract)
        {
            foreach (ExtractionMapping extractionMapping in extractionMappings)
            {
                IEnumerable<string> destinations = mupExtract
                    ? extractionMapping.MupMappings.Select(mupMapping => mupMapping.Destination)
                    : new[] { extractionMapping.Destination };

                foreach (string destination in destinations)
                {
                    extractionMapping.ExtractedFileMappings.Add(new ExtractedFileMapping
                    {
                        Source = extractionMapping.SourceFile,
                        Destination = _Path.Combine(destination, Path.GetFileName(extractionMapping.SourceFile))
                    });
                }
            }

            CopyFilesToDestination(extractionMappings);
        }
    }
}
