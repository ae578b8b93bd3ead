/*
 * Checks an XML event log for Oracle exceptions and reports, through console text and exit code,
 * whether one is newer than the last one already reported. The last matching entry's timestamp is
 * compared against a time kept in a second XML file. If no such file exists, it is first created
 * holding the current time. When the error is newer, that file is updated so the same error alerts
 * only once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace check_AresLog
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // An empty string means no matching entry was found, which the check before the
            // timestamp handling relies on.
            string dataRecord = "";
            CultureInfo enUS;
            DateTime dt,dt2;
            string ErrorLine = null;

            try
            {                
                if (args.Length == 2) 
                {
                    if (File.Exists(args[0]))
                    {
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.Load(args[0]);

                        XmlNodeList ErrorLogs;
                        ErrorLogs = xdoc.SelectNodes("/EventLogs/EventLog");
                        
                        // Every entry is scanned and each match overwrites the previous one, so
                        // the last match in document order wins, not necessarily the one with the
                        // latest timestamp.
                        foreach (XmlNode Log in ErrorLogs)
                        {                                        
                            if(Log.SelectSingleNode("Message").InnerText.IndexOf("Oracle.DataAccess.Client.OracleException") != -1)
                            {
                                ErrorLine = Log.SelectSingleNode("Message").InnerText;
                                dataRecord = Log.SelectSingleNode("DateTime").InnerText;                            
                            }
                        }                      

                        if (dataRecord != "") 
                        {      
                            // The "T" separator becomes a space, and everything from the first "."
                            // on (fractional seconds and anything after them) is dropped. A value
                            // with no "." makes Remove throw, which ends in the CRITICAL catch
                            // below.
                            dataRecord = dataRecord.Replace("T", " ");
                            dataRecord = dataRecord.Remove(dataRecord.IndexOf("."));                                         
                            enUS = CultureInfo.CreateSpecificCulture("en-US");
                            dt = DateTime.Parse(dataRecord, enUS);
                            // The current time is the baseline when no state file exists, so a
                            // first run records now and only later errors raise an alert.
                            dt2 = System.DateTime.Now;                                                 
                            if (File.Exists(args[1]))
                            {                          
                                XmlDocument xLastError = new XmlDocument();
                                xLastError.Load(args[1]);
                                dt2 = DateTime.Parse(xLastError.SelectSingleNode("/LastError/DateTime").InnerText, enUS);
                            } else {              
                                XmlDocument newXlastError = new XmlDocument();
                                XmlDeclaration xmldecl;
                                xmldecl = newXlastError.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, null);
                                newXlastError.AppendChild(xmldecl);
                                XmlElement root = newXlastError.CreateElement("", "LastError", "");
                                newXlastError.AppendChild(root);                          
                                XmlElement Node = newXlastError.CreateElement("DateTime");
                                // This is a 12-hour clock with an AM/PM designator, which the
                                // en-US parse above reads back.
                                Node.InnerText = dt2.ToString("yyyy-MM-dd hh:mm:ss tt", enUS);
                                root.AppendChild(Node);                              
                                newXlastError.Save(args[1]);                                
                            }

                            // Only a strictly newer error alerts, and storing its time stops the
                            // same error from alerting again on the next run.
                            if (dt > dt2) {
                                XmlDocument newError = new XmlDocument();
                                newError.Load(args[1]);
                                newError.SelectSingleNode("/LastError/DateTime").InnerText = dt.ToString("yyyy-MM-dd hh:mm:ss tt", enUS);
                                newError.Save(args[1]);
                                // The first 19 characters of the message are skipped in the
                                // output.
                                Console.Write("CRITICAL: OracleException " + ErrorLine.Substring(19));                            
                                Environment.Exit(2);
                            }
                        } 
                        
                    }

                    Console.Write("OK: No OracleException error message found");

                }
                else
                {
                    Console.WriteLine("Incorrect Arguments.");
                    Console.WriteLine("Usage: check_AresLog <Ares Log full name> <Ares TMP file>");
                    // Exit code 3 marks a usage error, while 2 marks a critical result.
                    Environment.Exit(3);
                }
            }
            catch(Exception e)
            {
                // Any exception, such as a missing node, a bad timestamp or an unreadable file, is
                // reported as critical.
                Console.WriteLine("CRITICAL: " + e.Message );
                Environment.Exit(2);
            }
        }       
    }
}
