// A stand-in for the card payment gateway, which can't be had here. It answers the payment
// request that SecurePayment sends: Gateway PORT MERCHANT PASSWORD serves
// POST /xmlapi/payment on 127.0.0.1:PORT until stopped.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Gateway
{
    class Program
    {
        static string[] fields = { "MessageInfo/messageID", "MessageInfo/messageTimestamp", "MerchantInfo/merchantID", "MerchantInfo/password", "Payment/TxnList/Txn/amount", "Payment/TxnList/Txn/purchaseOrderNo", "Payment/TxnList/Txn/CreditCardInfo/cardNumber", "Payment/TxnList/Txn/CreditCardInfo/expiryDate", "Payment/TxnList/Txn/CreditCardInfo/cvv" };
        static int txnCount = 0;

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/xmlapi/payment/");
            listener.Start();
            Console.WriteLine("Gateway listening on port " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                String request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(Answer(request, args[1], args[2]).ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        static XElement Answer(String request, String merchant, String password)
        {
            String[] values = new String[fields.Length];
            long amount = 0;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(request);
                for (int i = 0; i < fields.Length; i++) values[i] = doc.SelectSingleNode("SecurePayMessage/" + fields[i]).InnerText;
                amount = long.Parse(values[4]);
                DateTime.ParseExact(values[1].Remove(20), "yyyyddMMHHmmssfff'000'", CultureInfo.InvariantCulture);
                int.Parse(values[1].Substring(20));
            }
            catch (Exception)
            {
                return Status("517", "Message format error");
            }
            if (values[2] != merchant) return Status("504", "Invalid merchant ID");
            if (values[3] != password) return Status("550", "Invalid password");

            DateTime now = DateTime.Now;
            DateTime expiry;
            XElement txn;
            if (!Luhn(values[6]))
                txn = Txn("No", "101", "Invalid Credit Card Number", "");
            else if (!DateTime.TryParseExact(values[7], "MM/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) || expiry < new DateTime(now.Year, now.Month, 1))
                txn = Txn("No", "54", "Expired Card", "");
            else if (amount % 100 != 0)
                txn = Txn("No", (amount % 100).ToString("00"), "Declined", "");
            else
                txn = Txn("Yes", "00", "Approved", (++txnCount).ToString("000000"));

            XElement message = Status("000", "Normal");
            message.Add(new XElement("Payment", new XElement("TxnList", txn)));
            return message;
        }

        static XElement Status(String code, String description)
        {
            return new XElement("SecurePayMessage", new XElement("Status", new XElement("statusCode", code), new XElement("statusDescription", description)));
        }

        static XElement Txn(String approved, String responseCode, String responseText, String txnID)
        {
            return new XElement("Txn", new XElement("approved", approved), new XElement("responseCode", responseCode), new XElement("responseText", responseText), new XElement("txnID", txnID));
        }

        /// <summary>
        /// True when the card number is all digits and its last digit is the Luhn check digit.
        /// </summary>
        static bool Luhn(String card)
        {
            int sum = 0;
            for (int i = 0; i < card.Length; i++)
            {
                int digit = card[card.Length - 1 - i] - '0';
                if (digit < 0 || digit > 9) return false;
                if (i % 2 == 1) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return card.Length > 1 && sum % 10 == 0;
        }
    }
}
