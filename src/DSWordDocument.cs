/*
 * Binds the base document to a Word document by supplying the WordDoc wrapper that the base
 * members read through, built from a live document or a file name, or passed in ready-made.
 */
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;

namespace GarneRa
{
    public class DSWordDocument : DSDocument
    {
        public DSWordDocument(OfficeApp app, object doc) : base(app)
        {
            Document wdoc = doc as Document;
        
            officeDoc = new WordDoc(app, wdoc);
        }

        public DSWordDocument(OfficeApp app, string strFullName) : base(app)
        {
            officeDoc = new WordDoc(app, strFullName);
        }

        public DSWordDocument(OfficeApp app, WordDoc wordDoc) : base(app)
        {
            officeDoc = wordDoc;
        }

    }

}
