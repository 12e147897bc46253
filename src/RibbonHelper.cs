/*
 * Serves as the Office ribbon callback object: it supplies the ribbon XML, button images and
 * visibility answers, and passes clicks on to the OfficeApp held by the DocManager or to that
 * app's active DSDocument. GetCustomUI loads an embedded XML resource and rewrites each %number%
 * placeholder through LookupResourceID, using a HelperObj that exists only while that call runs.
 * Office hands an IRibbonUI to RibbonLoaded, and until then the Invalidate methods do nothing.
 * After actions that can change the active document's state, handlers invalidate the dependent
 * buttons so Office asks GetButtonVisibility again. A per-user registry flag, read once in the
 * constructor, hides the Open and Save As buttons when set.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using Microsoft.Office.Core;
using stdole;
using System.Drawing;
using Interop.DSUtilityLib;
using System.Text.RegularExpressions;

namespace GarneRa
{
    /// <summary>
    /// Exposed to COM because Office reaches the IRibbonExtensibility methods and the XML-named
    /// callbacks through COM.
    /// </summary>
    [ComVisible(true)]
    public class RibbonHelper : IRibbonExtensibility
    {
        /// <summary>
        /// Null until Office calls RibbonLoaded, so InvalidateButtons and InvalidateMenus check it
        /// before use.
        /// </summary>
        IRibbonUI dsRibbon;
        /// <summary>
        /// When true, GetButtonVisibility hides the Open and SaveAs buttons.
        /// </summary>
        bool bDocuShareSubmenu;
        /// <summary>
        /// Set only inside GetCustomUI and cleared in its finally block, so LookupResourceID sees a
        /// helper only during that Regex replacement.
        /// </summary>
        HelperObj dsHelper;
        DocManager docMgr;

        /// <summary>
        /// The registry is read only here, so a change to the flag takes effect when a new
        /// RibbonHelper is built.
        /// </summary>
        public RibbonHelper(DocManager mgr)
        {
            docMgr = mgr;
            var key = Microsoft.Win32.Registry.CurrentUser;
            var subkey = key.OpenSubKey("Software\\DocuShare Client\\DsClient\\OfficeAddIn");
            if (null != subkey)
            {
                // Convert.ToBoolean treats a numeric registry value as true when nonzero, while a
                // string value must read True or False or the conversion throws; a missing value
                // gives the false default.
                bDocuShareSubmenu = Convert.ToBoolean(subkey.GetValue("UseDocuShareSubmenu", false));
                subkey.Close();
            }
            else
            {
                bDocuShareSubmenu = false;
            }
        }

        /// <summary>
        /// Invalidates the three controls whose visibility depends on the active DSDocument, which
        /// makes Office call GetButtonVisibility for them again.
        /// </summary>
        public void InvalidateButtons()
        {
            if (null != dsRibbon)
            {
                dsRibbon.InvalidateControl("UnCheckOut");
                dsRibbon.InvalidateControl("Route");
                dsRibbon.InvalidateControl("VersionHistory");
            }
        }

        public void InvalidateMenus()
        {
            if (null != dsRibbon)
            {
                dsRibbon.InvalidateControl("DocuShareMenu1");
                dsRibbon.InvalidateControl("DocuShareMenu2");
                dsRibbon.InvalidateControl("DocuShareMenu3");
            }
        }

        /// <summary>
        /// Any exception, such as a missing resource making ribbonString null or an oversized
        /// placeholder number overflowing int.Parse, is caught and yields an empty string.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            String strCustomUI;

            try
            {
                // Setup a helper to get resources.
                if (null == dsHelper)
                {
                    dsHelper = new HelperObjClass();
                }
                
                // Load the Ribbon XML from an embedded resource.
                string ribbonString = GetResourceText("GarneRa.OfficeButtonMenu.xml");

                // Replace any placeholders with the appopriate resource string based on the ID.
                Regex regEx = new Regex("%[0-9]+%");
                // Each match is passed to LookupResourceID and replaced with its result, e.g.
                // "%9040%" becomes the helper's string for ID 9040.
                strCustomUI = regEx.Replace(ribbonString, LookupResourceID);
            }
            catch (Exception)
            {
                strCustomUI = "";
            }
            finally
            {
                // Drops the helper whether or not the load succeeded, so later LookupResourceID
                // calls take the fallback branch.
                dsHelper = null;
            }

            return strCustomUI;
        }

        /// <summary>
        /// Maps the five known image names to embedded bitmaps; any other name returns null.
        /// </summary>
        public IPictureDisp GetImage(string imageName)
        {
            Image image;

            if (string.Equals(imageName, "CheckIn"))
            {
                image = Properties.Resources.action_checkin;
            }
            else if (string.Equals(imageName, "UnCheckOut"))
            {
                image = Properties.Resources.action_checkout_undo;
            }
            else if (string.Equals(imageName, "CheckOut"))
            {
                image = Properties.Resources.action_checkout;
            }
            else if (string.Equals(imageName, "Route"))
            {
                image = Properties.Resources.action_route;
            }
            else if (string.Equals(imageName, "History"))
            {
                image = Properties.Resources.action_versionhistory;
            }
            else
            {
                return null;
            }

            return RibbonHelper.ConvertImage.Convert(image);
        }

        /// <summary>
        /// Office calls this once when the ribbon loads, and the stored reference is what the
        /// Invalidate methods use.
        /// </summary>
        public void RibbonLoaded(IRibbonUI ribbon)
        {
            dsRibbon = ribbon;
        }

        /// <summary>
        /// Buttons not matched below are visible. For example, with the registry flag set, Open and
        /// SaveAs return false, and UnCheckOut shows only when an active DSDocument exists and is
        /// in offline mode.
        /// </summary>
        public bool GetButtonVisibility(IRibbonControl control)
        {
            OfficeApp app = docMgr.App;
            DSDocument ds = null;

            if (null != app)
            {
                ds = app.ActiveDSDocument;
            }

            string strName = control.Id;
            if (string.Equals(strName, "Open"))
            {
                return !bDocuShareSubmenu;
            }
            else if (string.Equals(strName, "SaveAs"))
            {
                return !bDocuShareSubmenu;
            }
            else if (string.Equals(strName, "OpenOffline") || string.Equals(strName, "SaveAsNewVersion"))
            {
                // Both buttons depend on the app supporting offline work, and are hidden when no
                // app is available.
                return (null != app) && app.SupportsOffline();
            }
            else if (string.Equals(strName, "UnCheckOut"))
            {
                return (null != ds) && ds.OfflineMode;
            }
            else if (string.Equals(strName, "Route") || string.Equals(strName, "VersionHistory"))
            {
                return (null != ds);
            }

            return true;
        }
       
        /// <summary>
        /// Does nothing when the active app has no DSDocument.
        /// </summary>
        public void OnDocMgmtInfo(IRibbonControl control)
        {
            DSDocument dsDoc = docMgr.App.ActiveDSDocument;

            if (null != dsDoc)
            {
                dsDoc.OnDocMgmtInfo();
            }
        }

        public void OnOpen(IRibbonControl control)
        {
            OfficeApp app = docMgr.App;
            app.OnOpenOnline();

            // Opening can change the active document, so the document-dependent buttons are
            // refreshed.
            InvalidateButtons();
        }

        public void OnOpenOffline(IRibbonControl control)
        {
            OfficeApp app = docMgr.App;
            app.OnOpenOffline();

            InvalidateButtons();
        }

        public void OnRoute(IRibbonControl control)
        {
            DSDocument dsDoc = docMgr.App.ActiveDSDocument;

            if (null != dsDoc)
            {
                dsDoc.OnRoute();
            }
        }

        public void OnSaveAs(IRibbonControl control)
        {
            OfficeApp app = docMgr.App;
            OfficeDoc doc = app.ActiveDoc;

            // Only a zero result leads to a refresh of the buttons; other results leave the ribbon
            // as it is.
            if (0 == doc.SaveAs())
            {
                InvalidateButtons();
            }
        }

        public void OnSaveAsNewVersion(IRibbonControl control)
        {
            OfficeApp app = docMgr.App;

            app.SaveAsNewVersion();
        }

        public void OnUnCheckOut(IRibbonControl control)
        {
            DSDocument dsDoc = docMgr.App.ActiveDSDocument;

            if (null != dsDoc)
            {
                // Undoing the check-out changes the document's offline state, which UnCheckOut
                // visibility depends on, so the buttons are invalidated afterwards.
                dsDoc.OnUnCheckOut();

                InvalidateButtons();
            }
        }

        public void OnViewVersionHistory(IRibbonControl control)
        {
            DSDocument dsDoc = docMgr.App.ActiveDSDocument;

            if (null != dsDoc)
            {
                dsDoc.OnViewVersionHistory();
            }
        }


        /// <summary>
        /// Reads the contents of an embedded text file and returns a string with contents.
        /// </summary>
        /// <param name="resourceName">Fully qualified name of the resource name to load.  For example: MyApp.OfficeButtonMenu.xml</param>
        /// <returns>String with the contents of the embedded text file.</returns>
        static string GetResourceText(string resourceName)
        {
            // The resource name is compared against every manifest name ignoring case; null is
            // returned when none matches.
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Callback function used by the Regex replacement to lookup localized text using a DocuShare Resource ID.
        /// </summary>
        /// <param name="m">Match expression from Regex object.</param>
        /// <returns>String with DocuShare translated text.</returns>
        private string LookupResourceID(Match m)
        {
            // Stays empty in the fallback branch for IDs other than 9038 and 9040, so their
            // placeholders are removed from the XML.
            string returnString = "";

            // Strip the percent signs from the variable: %1001%
            string tempStr = m.Value.Substring(1, m.Value.Length - 2);

            // Parse out the resource string ID to lookup...
            int iResourceID = int.Parse(tempStr);

            // If it is in visual studio there will be no dsHelper, just return some test text.
            if (null == dsHelper)
            {
                // For example "%9038%" gives Substring(1, 4) = "9038", which maps to "Open" here.
                switch (iResourceID)
                {
                    case 9038:
                        returnString = "Open";
                        break;
                    case 9040:
                        returnString = "Save As";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Lookup the resource using the DSHelper object.
                returnString = dsHelper.GetResourceString("SDK", iResourceID);
            }

            return returnString;
        }

        /// <summary>
        /// AxHost.GetIPictureDispFromPicture is protected static, so this nested subclass exists
        /// only to reach it; the private constructor keeps it from being instantiated.
        /// </summary>
        sealed class ConvertImage : System.Windows.Forms.AxHost
        {
            private ConvertImage() : base(null)
            {
            }

            public static IPictureDisp Convert(Image image)
            {
                // Converts a managed Image into the OLE IPictureDisp form that ribbon getImage
                // callbacks return.
                return (IPictureDisp)System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
            }
        }
    }
}
