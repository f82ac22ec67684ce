/*
 * Builds OS-specific copy targets from the bundle's indexed MupMapping variables. GetAll reads
 * MupMapping, MupMapping_0, MupMapping_1 and so on, parses each value with FromMupMappingVariable,
 * and roots the result under the destination's production folder. Each value has six ';'-separated
 * fields: OS type, architecture, version, product type and two folder parts. For example,
 * "NT;x64;6.1;1;win7;x64" gives OSNT true, version 6.1 and folder win7-x64. Any malformed value
 * stops the whole read with an exception that quotes it.
 */
using Intel.Tools.DeviceManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.Deployment.Bootstrapper
{
    internal class MupMapping
    {
        public bool OSNT { get; set; }
        public string OSArchitecture { get; set; }
        public System.Version OSVersion { get; set; }
        public OSProductType OSProductType { get; set; }
        public string OSFolder { get; set; }
        public string Destination { get; set; }

        public static List<MupMapping> GetAll(System.IO.Folder destination)
        {
            List<MupMapping> mupMappings = new List<MupMapping>();
            List<string> variableValues = BA.Current.Bundle.GetStringIndexedList("MupMapping");
            foreach (var variableValue in variableValues)
            {
                MupMapping mupMapping = MupMapping.FromMupMappingVariable(variableValue);
                // Destination starts out holding only the OS folder; here it becomes
                // destination/production/OS folder.
                mupMapping.Destination = System.IO.Path.Combine(destination.FullName, "production", mupMapping.Destination);
                mupMappings.Add(mupMapping);
            }
            return mupMappings;
        }

        public static MupMapping FromMupMappingVariable(string variableValue)
        {
            MupMapping mupMapping;
            try
            {
                mupMapping = new MupMapping();
                string[] fields = (
                    from field in variableValue.Split(';')
                    select field.Trim()).ToArray();

                // Any field count other than six throws, whether there are more fields or fewer.
                if (fields.Length != 6) {
                    throw new System.Exception("Too few arguments.");
                }

                string osType = fields[0];
                string osArchitecture = fields[1];
                string osVersion = fields[2];
                string productType = fields[3];
                if (string.IsNullOrEmpty(osArchitecture) || string.IsNullOrEmpty(osVersion))
                {
                    throw new System.Exception("The OS information is missing.");
                }
                mupMapping.OSNT = string.Equals(osType, "NT", System.StringComparison.InvariantCultureIgnoreCase);
                mupMapping.OSArchitecture = osArchitecture;
                mupMapping.OSVersion = new System.Version(osVersion);
                mupMapping.OSProductType = MupMapping.GetProductType(productType);
                mupMapping.OSFolder = string.Format("{0}-{1}", fields[4] ?? string.Empty, fields[5] ?? string.Empty);
                mupMapping.Destination = mupMapping.OSFolder;
                // For example, "x" and "" join to "x-" (2 characters) and throw, while "x" and "y"
                // give "x-y" and pass.
                if (mupMapping.Destination.Length < 3)
                {
                    throw new System.Exception("The destination folder arguments are missing.");
                }
            }
            catch (System.Exception ex)
            {
                // Each failure, including a version that does not parse, is rethrown with the raw
                // value in the message and the original exception as the inner one.
                throw new System.Exception(string.Format("Incorrectly formed MUP mapping: '{0}'", variableValue), ex);
            }
            return mupMapping;
        }

        private static OSProductType GetProductType(string value)
        {
            OSProductType productType = default(OSProductType);
            if (!System.String.IsNullOrWhiteSpace(value))
            {
                int number;
                // Numeric text is cast directly, even to numbers with no named member. Other text
                // is parsed as a name ignoring case; an unknown name is logged and leaves the
                // default zero value.
                if (int.TryParse(value, out number))
                {
                    productType = (OSProductType)number;
                }
                else
                {
                    try
                    {
                        productType = (OSProductType)System.Enum.Parse(typeof(OSProductType), value, true);
                    }
                    catch (System.Exception ex)
                    {
                        Log.WriteException(ex);
                    }
                }
            }
            return productType;
        }
    }
}
