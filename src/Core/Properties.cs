using System;
using System.Configuration;

namespace Impexpdata.Core
{
    public class Properties
    {
        public static string SqlConnectionString = ConfigurationManager.ConnectionStrings["SqlServer"].ToString();
        public static string AppPath = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar;

        public static string CSVDelimiter = ConfigurationManager.AppSettings["CSVDelimiter"];
        public static string CSVComment = ConfigurationManager.AppSettings["CSVComment"];
    }
}
