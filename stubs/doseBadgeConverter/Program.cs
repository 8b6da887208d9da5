// Stand-in for doseBadgeConverter.exe, the outside program that turns a doseBadge download into
// the DATAPACKET XML that DBLink reads. That program is not to be had; this one takes a download
// that is already a DATAPACKET document and writes it to the output path, as
// "doseBadgeConverter.exe "download" "output.xml"". It prints two lines, as the caller reads two.
using System;
using System.IO;
using System.Xml;

namespace doseBadgeConverter
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: doseBadgeConverter download output.xml");
                Console.WriteLine("nothing converted");
                return 2;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(args[0]);
                if (doc.DocumentElement == null || doc.DocumentElement.Name != "DATAPACKET")
                {
                    throw new XmlException("not a DATAPACKET document");
                }
                doc.Save(args[1]);
                Console.WriteLine("converted " + doc.DocumentElement.GetElementsByTagName("ROW").Count + " rows");
                Console.WriteLine(args[1]);
                return 0;
            }
            catch (Exception e)
            {
                if (e is XmlException || e is IOException || e is UnauthorizedAccessException)
                {
                    Console.WriteLine("cannot convert " + args[0]);
                    Console.WriteLine(e.Message);
                    return 1;
                }
                throw;
            }
        }
    }
}
