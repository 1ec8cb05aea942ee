/*
 * Loads the packet filter definitions stored as subkeys of a registry key into a list, one Filter
 * per subkey. As with the actions, each Filter reads its values with defaults and writes them back
 * in normalized form, so the key needs write access. ToString gives a one-line summary of the
 * fields.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace PacketTranslator
{
    public class Filter
    {
        public string Name = string.Empty;
        public ProtocolType ProtocolType = ProtocolType.Tcp;
        public int SourcePortRangeStart;
        public int SourcePortRangeEnd;
        public string SourceAddress = string.Empty;
        public int DestinationPortRangeStart;
        public int DestinationPortRangeEnd;
        public string DestinationAddress = string.Empty;

        public Filter(RegistryKey filter)
        {
            Name = filter.Name.Replace(@"HKEY_LOCAL_MACHINE\SOFTWARE\valdaNo\Packet Translator\Filters\", string.Empty);
            // The protocol is stored as an enum name and parsed ignoring case, defaulting to Tcp.
            // A stored "tcp" becomes ProtocolType.Tcp and is written back as "Tcp". A name that is
            // not a member of the enum makes Enum.Parse throw, which aborts the whole Filters
            // load.
            ProtocolType = (ProtocolType)System.Enum.Parse(typeof(ProtocolType), (string)filter.GetValue("ProtocolType", "Tcp"), true);
            // Port bounds and addresses default to 0 and an empty string when missing. The ints
            // must be stored as DWords, or the cast throws.
            SourcePortRangeStart = (int)filter.GetValue("SourcePortRangeStart", 0);
            SourcePortRangeEnd = (int)filter.GetValue("SourcePortRangeEnd", 0);
            SourceAddress = (string)filter.GetValue("SourceAddress", string.Empty);
            DestinationPortRangeStart = (int)filter.GetValue("DestinationPortRangeStart", 0);
            DestinationPortRangeEnd = (int)filter.GetValue("DestinationPortRangeEnd", 0);            
            DestinationAddress = (string)filter.GetValue("DestinationAddress", string.Empty);

            filter.SetValue("ProtocolType", ProtocolType.ToString(), RegistryValueKind.String);
            filter.SetValue("SourcePortRangeStart", SourcePortRangeStart, RegistryValueKind.DWord);
            filter.SetValue("SourcePortRangeEnd", SourcePortRangeEnd, RegistryValueKind.DWord);
            filter.SetValue("SourceAddress", SourceAddress, RegistryValueKind.String);
            filter.SetValue("DestinationPortRangeStart", DestinationPortRangeStart, RegistryValueKind.DWord);
            filter.SetValue("DestinationPortRangeEnd", DestinationPortRangeEnd, RegistryValueKind.DWord);
            filter.SetValue("DestinationAddress", DestinationAddress, RegistryValueKind.String);
        }

        /// <summary>
        /// Formats every field into one line of name-value pairs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Name: {0}, ProtocolType: {1}, SourcePortRangeStart: {2}, SourceAddress: {3}, DestinationPortRangeStart: {4}, DestinationAddress: {5}, DestinationPortRangeEnd: {6}, SourcePortRangeEnd: {7}",
                    Name, ProtocolType, SourcePortRangeStart, SourceAddress, DestinationPortRangeStart, DestinationAddress, DestinationPortRangeEnd, SourcePortRangeEnd);
        }
    }

    public class Filters : List<Filter>
    {
        /// <summary>
        /// As with Actions, each subkey is opened writable so Filter can write its defaults back, and
        /// closed once it is read.
        /// </summary>
        public Filters(RegistryKey filters, bool tracing = true)
        {       
            // A failure in any Filter ends the loop and the constructor, leaving no partial list
            // for the caller.
            string[] filterNames = filters.GetSubKeyNames();

            foreach (string name in filterNames)
            {
                if (tracing) Trace.Tracing.Default.LogString(Gurock.SmartInspect.Level.Verbose, "PacketTranslator::Filters:Filter found", name);
              
                Filter filter;
                using (RegistryKey key = filters.OpenSubKey(name, true))
                    filter = new Filter(key);

                if (tracing) Trace.Tracing.Default.LogObject(Gurock.SmartInspect.Level.Message, "PacketTranslator::Filters:Filter", filter);

                Add(filter);
            }        
        }
    }
}
