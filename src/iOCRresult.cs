/*
 * Plain classes that Newtonsoft.Json fills from a recognition reply by matching property names to
 * JSON keys. ExcelControl reads only error_code, error_msg and the word of each item in data.ret.
 */
using System.Collections.Generic;

namespace BigAssistant
{
    public class Probability
    {
        public double average { get; set; }
        public double min { get; set; }
        public double variance { get; set; }
    }

    public class Location
    {
        public double height { get; set; }
        public double left { get; set; }
        public double top { get; set; }
        public double width { get; set; }
    }
    
    public class RetItem
    {
        public Probability probability { get; set; }
        public Location location { get; set; }
        public string word_name { get; set; }
        public string word { get; set; }
    }

    public class Data
    {
        /// <summary>
        /// Items keep the order of the reply. DataUpdate relies on each names item being followed
        /// directly by its scores item.
        /// </summary>
        public List<RetItem> ret { get; set; }
        public string templateSign { get; set; }
        public string templateName { get; set; }
        public double scores { get; set; }
        public string isStructured { get; set; }
        public string logId { get; set; }
        public double clockwiseAngle { get; set; }
    }

    public class IOCRresult
    {
        public Data data { get; set; }
        public int error_code { get; set; }
        public string error_msg { get; set; }
    }
}
