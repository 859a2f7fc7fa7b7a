using System.Collections.Generic;
using System.Xml.Linq;

namespace SharedMemory
{
    /// <summary>
    /// The program's one registry of memory locations. Each location holds one word and the
    /// parameters decoded from it.
    /// </summary>
    public class SharedMemoryMap
    {
        private readonly List<MemoryLocation> locations = new List<MemoryLocation>();

        /// <summary>
        /// Creates an empty location (Memory 0, no setter, no parameters) and registers it in the
        /// map. The owner only names who asked for it and is not kept.
        /// </summary>
        public MemoryLocation AddNew_MemoryLocation(object owner)
        {
            MemoryLocation location = new MemoryLocation();
            locations.Add(location);
            return location;
        }

        /// <summary>
        /// Builds a parameter from its ICD parameter element, bound to the location, and adds it
        /// to location.Parameters. A malformed element throws and nothing is added.
        /// </summary>
        public MemoryParameter AddNew_MemoryParameter(MemoryLocation location, XElement parameter)
        {
            MemoryParameter memoryParameter = new MemoryParameter(location, parameter);
            location.Parameters.Add(memoryParameter);
            return memoryParameter;
        }
    }
}
