using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Ixtelin.GameManagerServiceLib
{
    public static class CimExtractorUtil
    {
        /// <summary>
        /// Extracts the CIM object(s) from the given data stored in the provided string builder
        /// </summary>
        /// <param name="outputXmlBuffer"></param>
        /// <returns></returns>
        public static List<Dictionary<string, Prop>> ExtractorCimProperties(StringBuilder outputXmlBuffer)
        {
            // A null buffer returns null, which differs from an empty list.
            if (outputXmlBuffer == null)
                return null;
            // For <CIM><X><Name><TYPE>string</TYPE><VALUE>abc</VALUE></Name></X></CIM>, this gives
            // one dictionary {"Name": Prop("string", "abc")}.
            var result = new List<Dictionary<string, Prop>>();
            // parse the child elements from the root <CIM> element
            foreach (XElement inst in XDocument.Parse(outputXmlBuffer.ToString()).Root.Elements())
            {
                // parse each of the properties (child elements) of each instance
                Dictionary<string, Prop> singleResult = new Dictionary<string, Prop>();
                foreach (XElement prop in inst.Elements())
                {
                    // for each of the properties, get the type attribute and the property content (which shows up as value elemet, interesting)
                    Prop someResult = new Prop(prop.Element("TYPE").Value, prop.Element("VALUE").Value);
                    singleResult.Add(prop.Name.LocalName, someResult);
                }
                result.Add(singleResult);

            }

            return result;
        }

        /// <summary>
        /// Returns the first instance's dictionary itself, not a copy. An empty sequence gives a
        /// new empty dictionary.
        /// </summary>
        public static Dictionary<string, Prop> RawPropsToDicProp(IEnumerable<Dictionary<string, Prop>> rawProps)
        {
            var result = new Dictionary<string, Prop>();
            foreach(var instance in rawProps)
            {
                result = instance;
                break;
            }
            return result;
        }
    }

    public class CimInstance
    {
        public CimInstance()
        {
            this.CimInstanceProperties = new Dictionary<string, Prop>();
            this.CimSystemProperties = new CimSystemProperty();

        }

        public Dictionary<string, Prop> CimInstanceProperties { get; internal set; }
        public CimSystemProperty CimSystemProperties { get; internal set; }
    }

    public class CimSystemProperty
    {
        public string ClassName { get; internal set; }
    }
}
