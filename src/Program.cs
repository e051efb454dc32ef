/*
 * Sends one card payment to a payment gateway's XML API from command-line values and writes the
 * outcome as key=value lines to a result file. Main turns the arguments into a dictionary using
 * the parameter table, fills the embedded XML template with them, and POSTs it to a test or live
 * address or to a supplied URL. It then parses the status and transaction fields from the reply.
 * Every failure goes through ReportError, which overwrites the same result file with an ErrorID
 * and Message and ends the process, so callers always read one file format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace SecurePayment
{
    class Program
    {
        /// <summary>
        /// Each row holds four strings: the argument key, a one-letter flag, a default value and a
        /// description. The whole table is passed with the arguments to getParameters.
        /// </summary>
        private static string[,] parameters = new string[,]
        {
        { "path", "o", ".\\", "path" },
        { "output", "o", "sp-response.txt", "output filename" },
        { "ref"     , "m", "", "Satin ID" },
        { "merchant", "m", "", "Satin ID" },
        { "card"    , "m", "", "Satin ID" },
        { "expiry"  , "m", "", "Satin ID" },
        { "cvv"     , "m", "", "Satin ID" },
        { "amount"  , "m", "0", "in cents" },
        { "mode"    , "o", "normal", "normal/test" },
        { "password"    , "m", "", " output file" },
        { "url"     , "o", "", "gateway address" }
        };
        /// <summary>
        /// Main overwrites the timestamp, password, messageID, merchantID, purchaseOrderNo, card
        /// number, expiry, cvv and amount. timeoutValue, apiVersion, RequestType, txnType,
        /// txnSource and the TxnList count and Txn ID are sent exactly as written here.
        /// </summary>
        static string xml = @"<?xml version = ""1.0"" encoding=""UTF-8""?>
<SecurePayMessage>
  <MessageInfo>
      <messageID>8af793f9af34bea0cf40f5fb5c630c</messageID>
      <messageTimestamp>20041803161306527000+660</messageTimestamp>
      <timeoutValue>60</timeoutValue>
      <apiVersion>xml-4.2</apiVersion>
  </MessageInfo>
  <MerchantInfo>
      <merchantID>ABC0001</merchantID>
      <password>abc1234!!</password>
  </MerchantInfo>
  <RequestType>Payment</RequestType>
  <Payment>
      <TxnList count = ""1"" >
      <Txn ID=""1"">
          <txnType>0</txnType>
          <txnSource>23</txnSource>
          <amount>1000</amount>
          <purchaseOrderNo>test</purchaseOrderNo>
          <CreditCardInfo>
              <cardNumber>4444333322221111</cardNumber>
              <expiryDate>09/15</expiryDate>
              <cvv>123</cvv>
          </CreditCardInfo>
       </Txn>
      </TxnList>
  </Payment>
</SecurePayMessage>";
        /// <summary>
        /// Set once at the start of Main and read later by ReportError for the output file name, so
        /// ReportError must not run before Main assigns it.
        /// </summary>
        static Dictionary<String, String> c = null;
        static int Main(string[] args)
        {
            c = Library.G.getParameters(args, parameters);
            String p = Library.G.getExecutablePath();
            if (c.ContainsKey("path")) p = c["path"];
            // Starts from the executable's folder, lets a path argument replace it, and makes sure
            // it ends with a backslash.
            if (!p.EndsWith("\\")) p = p + "\\";

            // create the log before reporting any errors
            Library.G log = new Library.G("securepay", "securepay.txt", c["path"]);
            if (c["mode"] == "test") log.write_header(c["password"], c);

            // If an error key is present, it is logged and reported as code 3 before any XML is
            // built.
            if (c.ContainsKey("error"))
            {
                log.WriteLog(c["error"]);
                ReportError(3, c["error"]);
                return 0;
            }

            XmlDocument doc = new XmlDocument();
            XmlNode node = null;

            // LOAD THE XML FILE
            doc.LoadXml(xml);

            String mode = "normal";

            // BUILD THE OUTBOUND XML FILE
            node = doc.SelectSingleNode("SecurePayMessage/MessageInfo/messageTimestamp");
            // As in the template: day before month, a 24-hour hour, milliseconds padded with 000 and
            // the offset from UTC in signed minutes such as +660.
            DateTime now = DateTime.Now;
            // The "+000;-000" format has a positive and a negative section, so an offset of 660
            // minutes becomes +660 and -300 becomes -300.
            node.InnerText = now.ToString("yyyyddMMHHmmssfff'000'") + TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes.ToString("+000;-000");

            node = doc.SelectSingleNode("SecurePayMessage/MerchantInfo/password");
            node.InnerText = c["password"];

            // The value is lowercased here, so TEST also selects the test gateway below, while the
            // header check above only matches lowercase test.
            mode = c["mode"].ToLower();

            // messageID
            node = doc.SelectSingleNode("SecurePayMessage/MessageInfo/messageID");
            // The same ref value also fills purchaseOrderNo below.
            node.InnerText = c["ref"];

            // purchaseOrderNo
            node = doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/purchaseOrderNo");
            node.InnerText = c["ref"];

            // merchantID
            node = doc.SelectSingleNode("SecurePayMessage/MerchantInfo/merchantID");
            node.InnerText = c["merchant"];

            // card
            node = doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/CreditCardInfo/cardNumber");
            node.InnerText = c["card"];

            // expiry
            node = doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/CreditCardInfo/expiryDate");
            node.InnerText = c["expiry"];

            // cvv
            node = doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/CreditCardInfo/cvv");
            node.InnerText = c["cvv"];

            // amount
            node = doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/amount");
            node.InnerText = c["amount"];

            // making the web call
            string url = "";

            // TEST SERVER
            if (mode == "test")
                url = "https://test.securepay.com.au/xmlapi/payment";
            else
                url = "https://api.securepay.com.au/xmlapi/payment";
            // A non-empty url argument replaces whichever gateway address was chosen by mode.
            if (c["url"] != "") url = c["url"];

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            req.Method = "POST";
            req.ContentType = "text/xml";
            req.KeepAlive = false;


            Stream o = null;

            req.Timeout = 1200000; //Timeout connection to the gateway after 20 minutes, as it can take several minutes to respond.

            try
            {
                o = req.GetRequestStream();
            }
            catch (System.Exception ex) { ReportError(4, "Error Getting Request Stream " + ex.Message); }

            // OuterXml includes the XML declaration, so the whole document is sent as UTF-8 bytes.
            byte[] body = Encoding.UTF8.GetBytes(doc.OuterXml);
            o.Write(body, 0, body.Length);
            o.Close();

            HttpWebResponse res = null;

            try
            {
                res = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                // An HTTP error status still carries a response, so its body is read and parsed
                // like a success. Only a failure with no response at all is reported as code 5.
                res = (HttpWebResponse)ex.Response;
                if (res == null) ReportError(5, "Error Getting Request Response " + ex.Message);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message);
                ReportError(5, "Error Getting Request Response " + ex.Message);
                return -1;
            }

            Stream Answer = res.GetResponseStream();
            StreamReader reader = new StreamReader(Answer, Encoding.GetEncoding("utf-8"));

            String text = "";
            text = reader.ReadToEnd();
            reader.Close();
            res.Close();

            doc = new XmlDocument();
            int statusCode = 0;
            String statusDescription = null;

            try
            {
                // If the reply is not XML, the raw text becomes the error message under code 7.
                doc.LoadXml(text);
            }
            catch { ReportError(7, text); }

            try
            {

                node = doc.SelectSingleNode("SecurePayMessage/Status/statusCode");
                if (node == null) ReportError(8, "No statusCode " + text);
                // A code outside the short range, or one that is not numeric, throws and ends up
                // as code 9 with the raw reply logged.
                statusCode = short.Parse(node.InnerText);

                node = doc.SelectSingleNode("SecurePayMessage/Status/statusDescription");
                if (node != null) statusDescription = node.InnerText;

                if (statusCode != 0) // something wrong with securepay API call
                {
                    // A non-zero gateway status replaces the result file with the gateway's own
                    // code and description. A missing description becomes an empty Message.
                    ReportError(statusCode, statusDescription);
                }

            }
            catch (Exception ex)
            {
                log.WriteLog("Error: " + ex.Message);
                log.WriteLog(text);
                ReportError(9, "Could not decipher response check log");
                return -1;
            }

            // Opened with append set to false, so any earlier result file is overwritten.
            StreamWriter f = new StreamWriter(c["output"], false);

            f.WriteLine("ErrorID=" + statusCode.ToString());
            f.WriteLine("Message=" + statusDescription);
            f.WriteLine("approved=" + doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/approved").InnerText);
            f.WriteLine("responseText=" + doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/responseText").InnerText);
            // A reply without txnID still gives a complete file, with txnID=0.
            try { f.WriteLine("txnID=" + doc.SelectSingleNode("SecurePayMessage/Payment/TxnList/Txn/txnID").InnerText); }
            catch { f.WriteLine("txnID=0"); }

            f.Close();
            return 0;
        }

        /// <summary>
        /// This function will write the error to the output file and exit.
        /// </summary>
        /// <param name="id">error code</param>
        /// <param name="Message">error message</param>
        private static void ReportError(int id, string Message)
        {
            StreamWriter f = new StreamWriter(c["output"], false);

            f.WriteLine("ErrorID=" + id.ToString());
            f.WriteLine("Message=" + Message);

            f.Close();
            // Every error exits the process with code -1, whatever its id, so the id is only
            // visible in the output file.
            Environment.Exit(-1);
        }
    }
}
