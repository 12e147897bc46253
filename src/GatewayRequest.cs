using System;
using System.Xml;
using System.IO;
using Interop.DSServerMap;
using Interop.DSITEMENUMLib;

namespace GarneRa
{
    /// <summary>
    /// Wraps one XML POST to the server through the gateway of a File item; Init must succeed
    /// before Submit is called.
    /// </summary>
    internal class GatewayRequest
    {
        private Server server;
		private IGatewayHandler gateway;

        public GatewayRequest(Server svr)
        {
            this.server = svr;
            this.gateway = null;
		}

		/// <summary>
		/// Returns false if the server cannot create a File item or the item gives no gateway;
		/// Submit would then fail on a null gateway.
		/// </summary>
		public bool Init()
		{
			ItemObj item = server.CreateObject(@"File") as ItemObj;
			if (item == null)
				return false;
			gateway = item.OpenGateway();
			if (gateway == null)
				return false;
			return true;
		}

        public XmlReader Submit(string strURL, string strContent)
        {
            // InitiatePost takes the content and frame count by reference, so both are boxed into
            // locals first.
            object objContent = strContent;
            int iFrames = 0;
            object oFrames = iFrames;

            // The reply is written to a new temp file, which this method deletes once read.
            string strTempFileName =
                Path.GetTempFileName();

			//
			// Do some operations on the IGateway via the Item's methods.
			//
			gateway.SetMode(
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_MODE_USETX_ALWAYS |
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_MODE_FAILONERR
						   ,
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_READBUFFER |
                               (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_WRITEBUFFER |
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_TRANSLATE_XMLHEADER |
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_TRANSLATE_DELETECRLF |
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_TRANSLATE_XMLBODY |
						   (int)DSGATEWAY_FLAGS.DSGATEWAY_OPTION_TRANSLATE_WRITECRLF
						   );

			DSMOVERS mover = DSMOVERS.DSM_HTTP_UTF8_XMLPOST;
            // Only a DS_START_INITIATED status waits for completion; a DS_START_COMPLETE status is
            // read at once, and any other status is a failure.
            int nStatus = gateway.InitiatePost((int)mover, ref objContent, ref oFrames, strURL, null, null, strTempFileName); 
            if (nStatus == (int)DSSTARTSTATUS.DS_START_INITIATED)
			{
				nStatus = gateway.AwaitCompletion();
			}
			if (nStatus != (int)DSSTARTSTATUS.DS_START_COMPLETE)
			{
				File.Delete(strTempFileName);
				return null;
			}

            // The reply is read whole, so the temp file can go at once.
            StringReader reader = new StringReader(File.ReadAllText(strTempFileName));
            File.Delete(strTempFileName);

            return XmlReader.Create(reader);
        }
    }
}
