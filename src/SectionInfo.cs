/*
 * Holds a section's id and title, both empty by default, and its items.
 */
using System.Json;
using System.Collections.ObjectModel;

namespace garteBex
{
    public class SectionInfo
    {
        public string id = "";
        public string title = "";
        public Collection<ItemInfo> items = new Collection<ItemInfo>();
    }

}
