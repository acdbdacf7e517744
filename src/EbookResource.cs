/*
 * Holds a page index and lesson id as plain string fields.
 */
using System.Json;
using System.Xml.XPath;

namespace garteBex
{
    public class EbookResource
    {
        public string pageindex, lessonid;
    }
}
