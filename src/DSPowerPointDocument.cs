/*
 * Binds the base document to a PowerPoint presentation by supplying the PowerPointDoc wrapper that
 * the base members read through, built from a live presentation or from a file name.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace GarneRa
{
    public class DSPowerPointDocument : DSDocument
    {
        public DSPowerPointDocument(OfficeApp app, object doc) : base(app)
        {
            Presentation pres = doc as Presentation;
        
            officeDoc = new PowerPointDoc(app, pres);
        }

        public DSPowerPointDocument(OfficeApp app, string strFullName) : base(app)
        {
            officeDoc = new PowerPointDoc(app, strFullName);
        }

    }

}
