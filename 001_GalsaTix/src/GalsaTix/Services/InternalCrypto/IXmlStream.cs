/*
 * Declares a single way to obtain an XmlReader through CreateReader.
 */
using System.Xml;

namespace GalsaTix.Services.InternalCrypto
{
    internal interface IXmlStream
    {
        XmlReader CreateReader();
    }
}
