/*
 * Reads an SDR text file from one of two fixed paths and scans its lines for two marker strings.
 * From each matching line it takes the third space-separated word as the country code or the
 * company id. It then writes those values, along with the path that was opened, into a small file
 * with a [Default] section. Main runs open, scan, write and close in that order, and it scans and
 * writes only when a reader was opened. The methods share the reader and the three values through
 * static fields, and each value keeps its default when nothing sets it.
 */
using System;
using System.IO;


namespace info
{
    class Program
    {
        private static string outputFile = @"C:\Torritix\torritix.cae";
        private static string outputFileDir = @"C:\Torritix";
        /// <summary>
        /// Tried first; the alternate path is read only when opening this one throws.
        /// </summary>
        private static string sdrFile = @"C:\torritix.sdr";
        private static string sdrFileAlternate = @"C:\Torritix\CAE\torritix.sdr";
        private static StreamReader sdrReader = null;

        private static string hwDestLine = "HW destination"; //hw destination line contains the required country information
        private static string custRefLine = "IS cust_ref"; // cust_ref line contains the required comnpany id information
        
        //default values
        private static string countryCode = "ctna"; // default country code.If there is a match with sdr info, these values change
        private static string companyId = "na"; // default company id. If there is a match with sdr info, these values change
        private static string sdrLocation = "na";

        static void Main(string[] args)
        {
            try 
	        {
                if (OpenSDR())
                {
                    RetrieveInfo();
                    WriteCAEFile();
                    CloseSDR();
                }
	        }
	        catch (Exception e)
	        {
                Console.WriteLine("Main:Exception:" + e.Message);
	        }
        }

        private static void RetrieveInfo()
        {
            string currentLine = null;

            // The line is split on single spaces, so a run of spaces yields empty entries that
            // shift word positions.
            char[] delimeters = " ".ToCharArray();

            // Each matching line overwrites the earlier value, so the last match in the file wins,
            // and a line containing both markers counts only as a country line.
            while ((currentLine = sdrReader.ReadLine()) != null)
            {
                if (currentLine.IndexOf(hwDestLine) >= 0)
                {
                    string[] currentWords = currentLine.Split(delimeters);

                    try
                    {
                        // "HW destination xx" splits into three words, and index 2 gives "xx"; a
                        // line with fewer than three words throws, is caught, and leaves the value
                        // unchanged.
                        countryCode = currentWords[2];
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("RetrieveInfo:Exception:" + e.Message);
                    }

                    Console.WriteLine("RetrieveInfo:Information: Country Code is " + countryCode);
                }
                else if (currentLine.IndexOf(custRefLine) >= 0)
                {
                    string[] currentWords = currentLine.Split(delimeters);

                    try
                    {
                        companyId = currentWords[2];
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("RetrieveInfo:Exception:" + e.Message);
                    }

                    Console.WriteLine("RetrieveInfo:Information: Company Id is " + companyId);
                }
            }
        }

        private static void WriteCAEFile()
        {
            if (!Directory.Exists(outputFileDir)) //if the Torritix folder do not exist, create one
                Directory.CreateDirectory(outputFileDir);
            // StreamWriter does not create missing folders, hence the directory check above;
            // passing false overwrites any existing file.
            StreamWriter fileWriter = new StreamWriter(outputFile, false);
            fileWriter.WriteLine("[Default]");
            fileWriter.WriteLine("destCountry=" + countryCode);
            fileWriter.WriteLine("companyID=" + companyId);
            fileWriter.WriteLine("sdrLocation=" + sdrLocation);

            fileWriter.Close();
        }

        private static bool OpenSDR()
        {
            try
            {
                sdrReader = new StreamReader(sdrFile);
                // Records which path actually opened; if both attempts fail, this keeps its
                // default.
                sdrLocation = sdrFile;
            }
            catch (Exception e)
            {
                Console.WriteLine("OpenSDR:Exception:" + e.Message);
                try
                {
                    sdrReader = new StreamReader(sdrFileAlternate);
                    sdrLocation = sdrFileAlternate;
                }
                catch (Exception e1)
                {
                    Console.WriteLine("OpenSDR:Exception:" + e1.Message);
                }
            }

            // The return value tells Main whether either path opened.
            if (sdrReader != null)
                return true;
            else
                return false;
        }

        private static void CloseSDR()
        {
            if(sdrReader != null)
                sdrReader.Close();
        }
    }
}
